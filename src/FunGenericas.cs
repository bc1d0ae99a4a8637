using System.IO;
using System.Xml;
using nfsetipos;

namespace plugins.Funcoes
{
    /// <summary>
    /// Funções genéricas do plugin: configurador do integrador e cifra dos campos.
    /// </summary>
    public static class FunGenericas
    {
        /// <summary>
        /// Arquivo de configuração do integrador: um elemento prestador (atributo cnpj) com as tags de cada prestador.
        /// </summary>
        private const string ARQUIVOCONFIGURADOR = "integrador_nfse.xml";

        /// <summary>
        /// Carrega uma tag do prestador no arquivo de configuração do integrador
        /// </summary>
        /// <param name="cnpj">CNPJ do prestador</param>
        /// <param name="tag">Nome da tag</param>
        /// <returns>Conteúdo da tag, ou "" quando não encontrada</returns>
        public static string CarregaTagIntegrador_nfse(string cnpj, string tag)
        {
            if (!File.Exists(ARQUIVOCONFIGURADOR)) return "";
            XmlDocument doc = new XmlDocument();
            doc.Load(ARQUIVOCONFIGURADOR);
            foreach (XmlElement prestador in doc.GetElementsByTagName("prestador"))
            {
                if (!prestador.GetAttribute("cnpj").Equals(cnpj)) continue;
                XmlNodeList no = prestador.GetElementsByTagName(tag);
                if (no.Count > 0) return no[0].InnerText.Trim();
            }
            return "";
        }

        /// <summary>
        /// Busca a chave de cifra do prestador no configurador
        /// </summary>
        public static string BuscaChaveConfigurador(string cnpj)
        {
            return CarregaTagIntegrador_nfse(cnpj, "chave");
        }

        /// <summary>
        /// Busca a chave de cifra do prestador do lote no configurador
        /// </summary>
        public static string BuscaChaveConfigurador(BeltaroEnviarLoteRpsEnvio envio)
        {
            return BuscaChaveConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);
        }

        /// <summary>
        /// Cifra um campo
        /// </summary>
        public static void Crip(string chave, ref string campo)
        {
            campo = plugin_sybetor.CriptografaAES.Cifra_Mensagem(chave, campo);
        }

        /// <summary>
        /// Decifra um campo
        /// </summary>
        public static void Descrip(string chave, ref string campo)
        {
            campo = plugin_sybetor.Descrip_Campo(chave, campo);
        }
    }
}
