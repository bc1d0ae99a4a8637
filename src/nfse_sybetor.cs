/*
 * Declares the RPS record that is exchanged with the town's service. Every field is a string, so
 * each one can hold its own Base64 cipher text instead of a typed value.
 */
namespace nfse_sybetor
{
    /// <summary>
    /// RPS no padrão ISSMAP: o documento enviado e consultado no web service do município.
    /// Os campos são cifrados um a um (ver Cifra_DadosXml).
    /// </summary>
    public class rps
    {
        public string key;
        public string pass;
        public string status;
        public string numero;
        public string numeroNfse;
        public string numeroNotaConvertida;
        public string codigoVerifica;
        public string dataHoraEmissao;
        public string motivoCancelamento;
        public string cpfCnpjPrestador;
        public string imPrestador;
        public string ieRgPrestador;
        public string nomeRazaoPrestador;
        public string enderecoPrestador;
        public string cidadePrestador;
        public string estadoPrestador;
        public string cepPrestador;
        public string emailPrestador;
        public string cpfCnpjTomador;
        public string imTomador;
        public string ieRgTomador;
        public string nomeRazaoTomador;
        public string enderecoTomador;
        public string cidadeTomador;
        public string estadoTomador;
        public string cepTomador;
        public string emailTomador;
        public string codigoServicoPrestado;
        public string servicoPrestado;
        public string descServico;
        public string localExecucao;
        /// <summary>
        /// Holds S or N; the tests expect N when the ABRASF IssRetido is 2.
        /// </summary>
        public string retidoNaFonte;
        public string aliquota;
        public string valorNota;
        /// <summary>
        /// The tests expect a point and two decimals even under pt-BR: 850.00 with deductions and
        /// discount given, 1000.00 with both unset.
        /// </summary>
        public string valorBaseCalculo;
        public string valorDeducoes;
        public string valorIss;
        public string valorPIS;
        public string valorCOFINS;
        public string valorCSLL;
        public string valorIRRF;
        public string valorINSS;
        public string valorOutros;
        public string porcentagemPIS;
        public string porcentagemCOFINS;
        public string porcentagemCSLL;
        public string porcentagemIRRF;
        public string porcentagemINSS;
        public string porcentagemOutros;
    }
}
