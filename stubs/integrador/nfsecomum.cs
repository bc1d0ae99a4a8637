// Stand-in for the NFS-e integrator's common library (nfsecomum): the interface through which the
// integrator calls a plug-in, its log, its answer for an operation a town does not offer and its
// XML schema validation. Only what plugin_sybetor uses; the integrator itself is not rebuilt here.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using nfsetipos;

namespace nfsecomum
{
    /// <summary>
    /// Operações que o integrador chama em cada plugin de município.
    /// </summary>
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    /// <summary>
    /// Log do integrador, na pasta de trabalho.
    /// </summary>
    public static class Log
    {
        private static readonly object arquivo = new object();

        public static void WriteLine(string linha)
        {
            lock (arquivo) File.AppendAllText("integrador_nfse.log", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }

    public static class Rotinas
    {
        /// <summary>
        /// Resposta ABRASF de uma operação que o web service do município não oferece.
        /// </summary>
        /// <param name="operacao">Nome ABRASF da operação, ex. CancelarNfse</param>
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<ListaMensagemRetorno>" +
                "<MensagemRetorno>" +
                "<Codigo>NaoImplementada</Codigo>" +
                "<Mensagem>Operação " + operacao + " não implementada no web service do município.</Mensagem>" +
                "</MensagemRetorno>" +
                "</ListaMensagemRetorno>" +
                "</" + operacao + "Resposta>";
        }
    }

    public static class ValidadorXml
    {
        /// <summary>
        /// Valida o documento com o schema e registra no log cada erro.
        /// </summary>
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
        {
            doc.Schemas.Add(ns, arquivoXsd);
            doc.Validate((sender, e) => Log.WriteLine("Validação " + arquivoXsd + ": " + e.Message));
        }
    }
}
