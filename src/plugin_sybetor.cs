/*
 * Connects the integrator's NFSe operations to a municipal web service that takes plain XML whose
 * fields are each AES-encrypted. Sending converts the first RPS of a lot into an rps object and
 * encrypts its fields. It validates the result against nfse_sybetor.xsd and POSTs it to a URL
 * ending in the city code found from the IBGE code. The returned protocol packs city code,
 * tomador, series and number. The two queries unpack that protocol, or read the same data from
 * text files under lotes, then GET the note and rebuild a CompNfse from the decrypted reply.
 */
using System;
using System.IO;
using System.Collections;
using System.Net;
using System.Net.Security;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using nfsecomum;
using nfsetipos;
using nfse_sybetor;

namespace plugins
{
    /// <summary>
    /// Plugin de NFSe para o padrão ISSMAP.
    /// </summary>
    public class plugin_sybetor : IPluginSolucao
    {
        /// <summary>
        /// Row of the pipe-delimited municipality table. The static members keep every row in the
        /// shared municipios list, so the file is read once per process.
        /// </summary>
        class Municipio
        {
            public string uf;
            public string nome;
            public string codigoIBGE;
            public string codigoISSMAP;

            /// <summary>
            /// Reads Municipios_sybetor.txt from the current working directory into the shared
            /// list, one Municipio per line, in the order name|state|IBGE code|service code. It
            /// returns at once when the list is already built, so calling it before every send only
            /// costs a read the first time. A missing file throws FileNotFoundException to the
            /// caller.
            /// </summary>
            static public void Carrega()
            {
                if (municipios != null) return;
                StreamReader sr = new StreamReader("Municipios_sybetor.txt");
                municipios = new ArrayList();
                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    String[] campos = line.Split('|');
                    // A blank line splits into a single field and is skipped here.
                    if (campos.Length < 2) continue;
                    Municipio m = new Municipio();
                    m.nome = campos[0].Trim();
                    m.uf = campos[1].Trim();
                    m.codigoIBGE = campos[2].Trim();
                    // The service code is trimmed and upper-cased because it is appended as is to
                    // the send URL and to the query URLs.
                    m.codigoISSMAP = campos[3].Trim().ToUpper();
                    municipios.Add(m);
                }
                sr.Close();
            }

            /// <summary>
            /// Linear search for the row whose IBGE code equals the argument exactly, with no
            /// trimming of the argument, so callers trim first. It returns the service code of the
            /// first match. It returns an empty string both when nothing matches and when the
            /// lookup throws. An empty result makes the send URL end in enviar/ with no city code
            /// after it.
            /// </summary>
            static public string Pesquisa(string psCodIbge)
            {
                // Loads the table lazily, so the lookup works even when Carrega was not called
                // first.
                if (municipios == null) Carrega();
                try
                {
                    foreach (Municipio m in municipios)
                    {
                        if (m.codigoIBGE.Equals(psCodIbge))
                        {
                            return m.codigoISSMAP;
                        }
                    }
                    return "";
                }
                catch
                {
                    Log.WriteLine("ERRO na Pesquisa() de municipios: Código IBGE: " + psCodIbge);
                    return "";
                }
            }

            /// <summary>
            /// Null until Carrega runs. Shared by every instance of the plugin and by both static
            /// methods.
            /// </summary>
            static ArrayList municipios = null;
        }

        /// <summary>
        /// Symmetric cipher helpers for Base64 text using a 128-bit key in ECB mode. The key
        /// arrives as Base64 and must decode to exactly 16 bytes. Descrip_Campo uses the decrypting
        /// side to recover values the service returns encrypted.
        /// </summary>
        public static class CriptografaAES
        {
            /// <summary>
            /// Função de Criptografar dados
            /// </summary>
            /// <param name="chave">Chave de acesso</param>
            /// <param name="texto">String com os dados</param>
            /// <returns>Retorna os dados criptografados</returns>
            public static string Cifra_Mensagem(string chave, string texto)
            {

                // Encodes the text as UTF-8, encrypts it through a CryptoStream writing into
                // memory and returns the ciphertext as Base64. With the default PKCS7 padding, 20
                // bytes of text become 32 bytes of ciphertext and then 44 Base64 characters. Null
                // or empty text gives an empty string without touching the key. A malformed key or
                // any other failure is logged and also gives an empty string, so an empty result
                // covers both cases.
                try
                {
                    if (!String.IsNullOrEmpty(texto))
                    {
                        byte[] keyBytes = Convert.FromBase64String(chave);
                        byte[] mensagem = (new UTF8Encoding()).GetBytes(texto);
                        Rijndael RijndaelCipher = new RijndaelManaged();
                        // KeySize is set before Key, and the bytes decoded from Base64 must be
                        // exactly 16 long or the assignment throws and the catch below returns an
                        // empty string.
                        RijndaelCipher.KeySize = 128;
                        RijndaelCipher.Key = keyBytes;
                        // Key size and mode match those set in Descifra_Mensagem, so text produced
                        // here can be decrypted there with the same key.
                        RijndaelCipher.Mode = CipherMode.ECB;
                        MemoryStream ms = new MemoryStream();
                        CryptoStream encStream = new CryptoStream(ms, RijndaelCipher.CreateEncryptor(keyBytes, bIV), CryptoStreamMode.Write);
                        encStream.Write(mensagem, 0, mensagem.Length);
                        // FlushFinalBlock pads and writes the last partial block. Without it the
                        // tail of the message would be missing from the memory stream.
                        encStream.FlushFinalBlock();

                        return Convert.ToBase64String(ms.ToArray());
                    }
                    else
                    {
                        return "";
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine("Erro ao criptografar(" + texto + "):" + ex);
                }
                return "";
            }

            /// <summary>
            /// Função para descriptografar dados
            /// </summary>
            /// <param name="chave">Chave de acesso</param>
            /// <param name="texto">String com os dados a descriptografar</param>
            /// <returns>Retorna os dados descriptografados</returns>
            public static string Descifra_Mensagem(string chave, string texto)
            {
                // Inverse of Cifra_Mensagem. It Base64-decodes key and ciphertext, runs them
                // through a decrypting CryptoStream and reads the result as UTF-8. Null or empty
                // input returns null, unlike the empty string the encrypting side returns. A bad
                // key, text that is not Base64, or a length or padding mismatch is logged and
                // returns an empty string.
                try
                {
                    if (!String.IsNullOrEmpty(texto))
                    {
                        byte[] keyBytes = Convert.FromBase64String(chave);
                        byte[] mensagem = Convert.FromBase64String(texto);

                        Rijndael RijndaelCipher = new RijndaelManaged();
                        // The key is not assigned to the object here. It is handed straight to
                        // CreateDecryptor below, which is where a wrong key length raises.
                        RijndaelCipher.KeySize = 128;
                        RijndaelCipher.Mode = CipherMode.ECB;
                        MemoryStream ms = new MemoryStream();

                        CryptoStream encStream = new CryptoStream(ms, RijndaelCipher.CreateDecryptor(keyBytes, bIV), CryptoStreamMode.Write);
                        encStream.Write(mensagem, 0, mensagem.Length);
                        // Removes the padding from the last block. A ciphertext whose length is
                        // not a multiple of 16 bytes, or whose padding does not check out, throws
                        // here and ends in the catch.
                        encStream.FlushFinalBlock();

                        UTF8Encoding textConverter = new UTF8Encoding();
                        return textConverter.GetString(ms.ToArray());
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine("Erro ao descriptografar (" + texto + "):" + ex);
                }
                return "";
            }
            /// <summary>
            /// Vetor de inicialização
            /// </summary>
            private static byte[] bIV = new byte[] { 0x50, 0x08, 0xF1, 0xDD, 0xDE, 0x3C, 0xF2, 0x18, 0x44, 0x74, 0x19, 0x2C, 0x53, 0x49, 0xAB, 0xBC };
        }

        /// <summary>
        /// Reported by Versao and embedded in VERSAO, which each public operation writes to the log
        /// on entry.
        /// </summary>
        private const string VERSAONOVA = "8";
        private const string VERSAO = "v" + VERSAONOVA + " 09/12/2024";
        private const string NAMESPACE = "";
        private const string CABECALHO = "";

        private string protocolo;

        /// <summary>
        /// Carrega o número da versão para exibir na caixa de diálogo Sobre...
        /// </summary>
        /// <param name="versao">Versão</param>
        public void Versao(ref string versao)
        {
            // Hands back only the short version number through the ref parameter. The longer
            // VERSAO text is used just for log lines.
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Carrega as URLs de produção e homologação deste município
        /// </summary>
        /// <param name="producao">URL de produção</param>
        /// <param name="homologacao">URL de homologação</param>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            // Both base URLs end in a segment, novo/ or teste/. BeltaroEnviarLoteRps keeps that
            // segment and appends enviar/ plus the city code. The two query methods remove it
            // before appending consulta/.
            producao = "https://www.issmap.com.br/ws/rps/novo/";
            homologacao = "https://www.issmap.com.br/ws/rps/teste/";
        }

        /// <summary>
        /// Método de validação do certificado.
        /// </summary>
        /// <param name="sender">Tem que existir, mas não será usado</param>
        /// <param name="certificate">Certificado do servidor</param>
        /// <param name="chain">Tem que existir o parâmetro, mas não será usado</param>
        /// <param name="sslPolicyErrors">Erros da validação SSL</param>
        /// <returns>True se não houver erros de validação</returns>
        static bool ValidaCertificado(Object sender, X509Certificate certificate,
             X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Installed on each request by Transmite as the server certificate check. It logs the
            // subject and accepts the connection only when the platform reported no SSL policy
            // errors. A name mismatch or an untrusted chain therefore aborts the request with an
            // exception from the request or response call.
            Log.WriteLine("Validando certificado: " + certificate.GetName());

            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Envio de lote de RPS
        /// </summary>
        /// <param name="envio"></param>
        /// <param name="url">URL de acesso</param>
        /// <param name="certificado"></param>
        /// <param name="resposta">Resposta no formato EnviarLoteRpsResposta</param>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // Send flow: load the city table and convert the first RPS. Then serialize and log it
            // with the password masked, encrypt the fields, serialize again, validate, POST to the
            // city-specific URL and translate the reply. Transmite runs before the try block, so
            // connection, certificate and HTTP status errors reach the caller as exceptions
            // instead of an E99 reply.
            Log.WriteLine("plugin_sybetor BeltaroEnviarLoteRps " + VERSAO);
            string xmlResposta;
            XmlDocument cStrXmlRespostaXml;
            // Called early so the later lookup finds the table loaded. A missing
            // Municipios_sybetor.txt stops the send here with an exception.
            Municipio.Carrega();

            /***************************************************
             * Converte para o padrão do WebService da prefeitura
             ***************************************************/
            rps envioPlugin = ConverteEnviarLoteRpsEnvioOrigem(envio.EnviarLoteRpsEnvio, envio);

            /***************************************************
             * Serializa o XML
             ***************************************************/
            Stream fs = new MemoryStream(512000);
            // Serializes the still-plain rps only for the log. The 512000 given to MemoryStream is
            // just the starting capacity. fs.Length afterwards is the number of bytes actually
            // written, and that number sizes XmlGerado.
            XmlSerializer xml = new XmlSerializer(typeof(rps));
            xml.Serialize(fs, envioPlugin);
            // Rewinds before reading. Otherwise Read would start at the end of the written data
            // and return nothing.
            fs.Seek(0, SeekOrigin.Begin);
            byte[] XmlGerado = new byte[fs.Length];
            fs.Read(XmlGerado, 0, (int)fs.Length);
            string XmlSerializado = System.Text.Encoding.UTF8.GetString(XmlGerado);

            // OcultaSenha masks the pass element, so the plain password does not appear in this
            // log entry.
            Log.WriteLine("ENVIO convertido\r\n" + OcultaSenha(XmlSerializado));

            /***************************************************
             * Cifra os dados do XML 
             ***************************************************/
            Cifra_DadosXml(ref envioPlugin, envio);
            // Cifra_DadosXml replaced the field values through the ref parameter. This second
            // serialization, the one actually transmitted, therefore carries the encrypted values.
            fs = new MemoryStream(512000);
            xml = new XmlSerializer(typeof(rps));
            xml.Serialize(fs, envioPlugin);
            fs.Seek(0, SeekOrigin.Begin);
            XmlGerado = new byte[fs.Length];
            fs.Read(XmlGerado, 0, (int)fs.Length);
            XmlSerializado = System.Text.Encoding.UTF8.GetString(XmlGerado);

            Log.WriteLine("ENVIO convertido CRIPTOGRAFADO\r\n" + XmlSerializado);

            // The encrypted text is loaded into a document only to be checked against the schema.
            // The string itself is what gets sent.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(XmlSerializado);
            // Checks the encrypted request against nfse_sybetor.xsd before anything goes over the
            // network.
            ValidadorXml.ValidaXML("", "nfse_sybetor.xsd", doc);

            /***************************************************
             * Carrega o Código da Cidade no ISSMAP ao invés do IBGE
             ***************************************************/
            // Busca o código no ISSMAP a partir da pesquisa do código do IBGE
            string codIssMap = Municipio.Pesquisa(envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio.ToString().Trim());

            // Key of the flat file under lotes that the later queries read: prestador CPF/CNPJ,
            // series and number of the first RPS, joined by dots. For example, prestador
            // 11111111000111, series A and number 15 give 11111111000111.A.15. Only ListaRps[0] is
            // used, matching the conversion.
            string chave_nfse = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
            string tomador = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item;
            // Appended to the base URL, which still ends in novo/ or teste/. With city code ABC
            // the request goes to that base plus enviar/ABC.
            url = url + "enviar/" + codIssMap;

            Log.WriteLine("URL_ALTERADO:" + url);
            // The body is the encrypted XML. The reply comes back as text and is parsed inside the
            // try below.
            xmlResposta = Transmite(url, certificado, "POST", XmlSerializado);
            Log.WriteLine("RESPOSTA\r\n" + xmlResposta);
            cStrXmlRespostaXml = new XmlDocument();
            XmlNodeList ndResposta = null;
            XmlNodeList ndCodigoVerifica = null;
            String codigoVerificacao = "";
            try
            {
                cStrXmlRespostaXml.LoadXml(xmlResposta);
                // Both tags are found by local name in any namespace. resposta holds the service's
                // status code, and codigoVerifica holds the encrypted verification code.
                ndResposta = cStrXmlRespostaXml.GetElementsByTagName("resposta", "*");
                ndCodigoVerifica = cStrXmlRespostaXml.GetElementsByTagName("codigoVerifica", "*");
                if (ndCodigoVerifica != null && ndCodigoVerifica.Count > 0)
                {
                    // The verification code is decrypted with the same configurator key used for
                    // the request. Descrip_Campo gives plain text, or an empty string if
                    // decryption fails.
                    string chave = Funcoes.FunGenericas.BuscaChaveConfigurador(envio);
                    codigoVerificacao = ndCodigoVerifica[0].InnerText;
                    codigoVerificacao = Descrip_Campo(chave, codigoVerificacao);
                }

                // Records city code, tomador and verification code under chave_nfse whatever the
                // status, for example ABC.22222222222.XYZ123 in lotes\11111111000111.A.15.
                // GravaArquivo leaves an existing file alone, so resending the same RPS keeps the
                // first record. MontaCompNfse later takes the third dotted field as the
                // verification code.
                GravaArquivo(codIssMap + "." + tomador + "." + codigoVerificacao, chave_nfse);

                // Status 100 is treated as accepted, and any other status found becomes an error
                // list. When the reply has no resposta tag, neither branch runs and the ref
                // parameter keeps the value the caller passed in.
                if (ndResposta != null && ndResposta.Count > 0 && ndResposta[0].InnerText.Equals("100"))
                {
                    // The protocol packs what the lot query needs to rebuild its URL: city code,
                    // tomador, series and number, separated by dots, for example
                    // ABC.22222222222.A.15. QuebraProtocolo splits it back in this order.
                    String protocolo = codIssMap + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                    String numeroLote = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
                    // Reception time is the local clock when the reply was handled, not a value
                    // taken from the service.
                    String data = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");


                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<NumeroLote>" + numeroLote + "</NumeroLote>" +
                        "<DataRecebimento>" + data + "</DataRecebimento>" +
                        "<Protocolo>" + protocolo + "</Protocolo>" +
                        "</EnviarLoteRpsResposta>";
                }
                else if (ndResposta != null && ndResposta.Count > 0)
                {
                    // The status text becomes the error code. The message is looked up by the
                    // trimmed code in CodigosDeErro_sybetor.txt, and if that file is missing the
                    // exception lands in the catch below and the reply turns into E99.
                    string msg = "<MensagemRetorno>" +
                        "<Codigo>" + ndResposta[0].InnerText + "</Codigo>" +
                        "<Mensagem>" + retornaMsgErro(ndResposta[0].InnerText.Trim()) + "</Mensagem>" +
                        "</MensagemRetorno>";
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<ListaMensagemRetorno>" + msg + "</ListaMensagemRetorno>" +
                        "</EnviarLoteRpsResposta>";
                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                // Any parse or lookup failure after the POST, including a reply that is not XML,
                // gives this generic E99 list. The raw reply logged just after the transmission
                // shows what came back.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<ListaMensagemRetorno>" +
                    "<MensagemRetorno>" +
                    "<Codigo>E99</Codigo>" +
                    "<Mensagem>Erro de exceção no plugin_sybetor</Mensagem>" +
                    "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                    "</MensagemRetorno>" +
                    "</ListaMensagemRetorno>" +
                    "</EnviarLoteRpsResposta>";
                return;
            }
        }

        /// <summary>
        /// Envio síncrono de lote de RPS
        /// </summary>
        /// <param name="envio"></param>
        /// <param name="url">URL de acesso</param>
        /// <param name="certificado"></param>
        /// <param name="tentativas">Quantidades de tentativas ao serviço do município</param>
        /// <param name="intervalo">Tempo entre as tentativas ao serviço do município</param>
        /// <param name="resposta">Resposta no formato EnviarLoteRpsResposta</param>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            // This plugin does not support the synchronous send. The reply is whatever
            // Rotinas.OperacaoNaoImplementada builds for this operation name.
            Log.WriteLine("plugin_sybetor BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Consulta envio de lote RPS
        /// </summary>
        /// <param name="envio"></param>
        /// <param name="url">URL de acesso</param>
        /// <param name="certificado"></param>
        /// <param name="resposta">Resposta no formato ConsultarLoteRpsResposta</param>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // Lot query: unpacks the protocol from the send and GETs the note from the service. It
            // records the tomador for later cancel and RPS queries. It answers with Situacao 4 and
            // a CompNfse when the reply has a numero tag, Situacao 3 when it does not, and
            // Situacao 1 on an exception. Transmite sits outside the try, so network failures
            // propagate to the caller.
            Log.WriteLine("plugin_sybetor BeltaroConsultarLoteRps " + VERSAO);
            string codIssMap = "", numero = "", CnpjCpf_Tomador = "", serie = "";
            // serie comes back padded to five characters with spaces, and the other parts are
            // trimmed. A protocol with fewer than four parts throws IndexOutOfRangeException here,
            // outside any try.
            QuebraProtocolo(envio.ConsultarLoteRpsEnvio.Protocolo, ref codIssMap, ref CnpjCpf_Tomador, ref numero, ref serie);
            // Removing novo/ or teste/ moves the base up one level, so production and test queries
            // share the same consulta/ path.
            url = url.Replace("teste/", "");
            url = url.Replace("novo/", "");
            String cStrXmlResposta;
            XmlDocument cStrXmlRespostaXml;
            XmlNodeList cStrXmlRespostaNode;

            // The query path is consulta/ followed by city code, prestador, tomador and RPS
            // number, for example consulta/ABC/11111111000111/22222222222/15. The series is not
            // part of it.
            url = url + "consulta/" + codIssMap + "/" + envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "/" + CnpjCpf_Tomador + "/" + numero;
            Log.WriteLine("URL_ALTERADO:" + url);
            cStrXmlResposta = Transmite(url, certificado, "GET", "");
            Log.WriteLine("RESPOSTA\r\n" + cStrXmlResposta);
            try
            {
                cStrXmlRespostaXml = new XmlDocument();
                cStrXmlRespostaNode = null;
                cStrXmlRespostaXml.LoadXml(cStrXmlResposta);
                cStrXmlRespostaNode = cStrXmlRespostaXml.GetElementsByTagName("numero", "*");
                if (cStrXmlRespostaNode != null && cStrXmlRespostaNode.Count > 0)
                {
                    // pasta para os arquivos no envio assíncrono
                    string pasta = "lotes\\" + envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "\\";
                    // When the per-prestador folder is missing, both levels are created.
                    // CreateDirectory does nothing for a folder that already exists, so an
                    // existing lotes folder causes no error.
                    if (!Directory.Exists(pasta))
                    {
                        Directory.CreateDirectory("lotes");
                        Directory.CreateDirectory(pasta);
                    }
                    // The nested file lotes\<prestador>\<prestador>.<numero> holds only the
                    // tomador and is rewritten on every successful query.
                    // ConverteCancelarNfseEnvio reads it to fill in the tomador of a cancellation.
                    string arquivoNumero = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + numero;
                    StreamWriter oWriter = new StreamWriter(pasta + arquivoNumero);
                    oWriter.WriteLine(CnpjCpf_Tomador);
                    oWriter.Close();
                    // Trimming removes the padding QuebraProtocolo added, so the key matches the
                    // one the send wrote, for example 11111111000111.A.15. GravaArquivo keeps that
                    // file if the send already created it, so the stored verification code
                    // survives.
                    string chave_nfse = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + serie.Trim() + "." + numero;
                    GravaArquivo(codIssMap + "." + CnpjCpf_Tomador, chave_nfse);

                    // MontaCompNfse receives the padded series and writes it with its trailing
                    // spaces into the Serie element. It trims the series only to locate the flat
                    // file.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<Situacao>4</Situacao>" +
                        "<ListaNfse>" + MontaCompNfse(cStrXmlResposta, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, serie) + "</ListaNfse>" +
                        "</ConsultarLoteRpsResposta>";
                }
                else
                {
                    // A reply without a numero tag is reported as not found with Situacao 3. The
                    // exception case below answers Situacao 1 instead.
                    string msg =
                        "<MensagemRetorno>" +
                        "<Codigo>E99</Codigo>" +
                        "<Mensagem>RPS não encontrado na base de dados da prefeitura!</Mensagem>" +
                        "<Correcao>Consute um novo RPS ou realize o envio desse RPS para a prefeitura!</Correcao>" +
                        "</MensagemRetorno>";

                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<Situacao>3</Situacao>" +
                        "<ListaMensagemRetorno>" + msg + "</ListaMensagemRetorno>" +
                        "</ConsultarLoteRpsResposta>";
                    return;
                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<Situacao>1</Situacao>" +
                    "<ListaMensagemRetorno>" +
                    "<MensagemRetorno>" +
                    "<Codigo>E99</Codigo>" +
                    "<Mensagem>Erro de exceção no plugin_sybetor</Mensagem>" +
                    "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                    "</MensagemRetorno>" +
                    "</ListaMensagemRetorno>" +
                    "</ConsultarLoteRpsResposta>";
                return;
            }
        }

        /// <summary>
        /// Consulta NFSe/rps no assíncrono
        /// </summary>
        /// <param name="envio"></param>
        /// <param name="url">URL de acesso</param>
        /// <param name="certificado"></param>
        /// <param name="resposta">Resposta no formato ConsultarNfseRpsResposta</param>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // RPS query without a protocol. City code and tomador come from the flat file the send
            // wrote, keyed by prestador, series and number exactly as received in this request. A
            // series whose spacing differs from the one sent does not find the file.
            Log.WriteLine("plugin_sybetor BeltaroConsultarNfseRps " + VERSAO);
            string chave_lote = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            string cStrXmlResposta;
            string CnpjCpf_Tomador = "", codIssMap = "";
            string conteudoArquivo = "";
            try
            {
                StreamReader oReader = new StreamReader("lotes\\" + chave_lote);
                conteudoArquivo = oReader.ReadLine();
                oReader.Close();
                // The first line has the form city.tomador[.verification], and only the first two
                // fields are used here. An empty file, or a line without a dot, throws and ends in
                // the missing-file reply of the outer catch.
                string[] campos = conteudoArquivo.Split('.');
                if (campos[0] != null) codIssMap = campos[0].Trim();
                if (campos[1] != null) CnpjCpf_Tomador = campos[1].Trim();
                url = url.Replace("teste/", "");
                url = url.Replace("novo/", "");
                url = url + "consulta/" + codIssMap + "/" + envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "/" + CnpjCpf_Tomador + "/" + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
                Log.WriteLine("URL_ALTERADO:" + url);
                try
                {
                    // Unlike the other two operations, the transmission here is inside a try.
                    // Network and HTTP errors therefore become the E99 reply instead of an
                    // exception.
                    cStrXmlResposta = Transmite(url, certificado, "GET", "");
                    Log.WriteLine("RESPOSTA\r\n" + cStrXmlResposta);
                    XmlDocument cStrXmlRespostaXml = new XmlDocument();
                    XmlNodeList cStrXmlRespostaNode = null;

                    cStrXmlRespostaXml.LoadXml(cStrXmlResposta);
                    cStrXmlRespostaNode = cStrXmlRespostaXml.GetElementsByTagName("numero", "*");
                    if (cStrXmlRespostaNode != null && cStrXmlRespostaNode.Count > 0)
                    {
                        // On success a single CompNfse is wrapped directly in
                        // ConsultarNfseRpsResposta, without the ListaNfse element the lot query
                        // uses.
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                            "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                            MontaCompNfse(cStrXmlResposta, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie) +
                            "</ConsultarNfseRpsResposta>";
                        resposta = resposta.Replace("<CodigoVerificacao/>", "");
                    }
                    else
                    {
                        string msg = "<MensagemRetorno>" +
                            "<Codigo>E99</Codigo>" +
                            "<Mensagem>RPS não encontrado na base de dados da prefeitura!</Mensagem>" +
                            "<Correcao>Consute um novo RPS ou realize o envio desse RPS para a prefitura!</Correcao>" +
                            "</MensagemRetorno>";
                        resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                            "<ListaMensagemRetorno>" + msg + "</ListaMensagemRetorno>" +
                            "</ConsultarNfseRpsResposta>";
                        return;
                    }
                }
                catch
                {
                    Log.WriteLine("Nota com erro 2: catch");
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<ListaMensagemRetorno>" +
                        "<MensagemRetorno>" +
                        "<Codigo>E99</Codigo>" +
                        "<Mensagem>Erro de exceção no plugin_sybetor</Mensagem>" +
                        "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                        "</MensagemRetorno>" +
                        "</ListaMensagemRetorno>" +
                        "</ConsultarNfseRpsResposta>";
                }
            }
            catch
            {
                // The outer catch covers a missing or malformed lotes file and any failure before
                // the transmission. This reply uses code 99 and, unlike the others, no namespace
                // on the root element.
                resposta = "<ConsultarNfseRpsResposta>" +
                    "<ListaMensagemRetorno>" +
                    "<MensagemRetorno>" +
                    "<Codigo>99</Codigo>" +
                    "<Mensagem>Arquivo " + chave_lote + " não encontrado na pasta lotes!</Mensagem>" +
                    "<Correcao></Correcao>" +
                    "</MensagemRetorno>" +
                    "</ListaMensagemRetorno>" +
                    "</ConsultarNfseRpsResposta>";
            }
        }

        /// <summary>
        /// Consulta NFSe por faixa
        /// </summary>
        /// <param name="envio"></param>
        /// <param name="url">URL de acesso</param>
        /// <param name="certificado"></param>
        /// <param name="resposta">Resposta no formato ConsultarNfseFaixaResposta</param>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sybetor BeltaroConsultarNfse " + VERSAO);
            // The range query is not supported. The reply comes from
            // Rotinas.OperacaoNaoImplementada.
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfseFaixa");
        }

        /// <summary>
        /// Cancelar NFSe
        /// </summary>
        /// <param name="envio"></param>
        /// <param name="url">URL de acesso</param>
        /// <param name="certificado"></param>
        /// <param name="resposta">Resposta no formato CancelarNfseResposta</param>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_sybetor BeltaroCancelarNfse " + VERSAO);
            // Cancellation is answered as not implemented here, without calling
            // ConverteCancelarNfseEnvio.
            resposta = Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }

        /// <summary>
        /// Cifra os dados para enviar através do WebService
        /// </summary>
        /// <param name="envioPlugin">RPS no padrão da prefeitura</param>
        /// <param name="envio">Envio do integrador</param>
        static private void Cifra_DadosXml(ref rps envioPlugin, BeltaroEnviarLoteRpsEnvio envio)
        {
            //Busca a chave através do Configurador
            string chave = Funcoes.FunGenericas.BuscaChaveConfigurador(envio);
            // An empty key is only logged. Every field is still passed to Crip with it, and the
            // send carries on.
            if (chave.Equals("")) Log.WriteLine("Chave do configurador não encontrada.");
            //Cifra todos os dados do RPS - TODOS OS CAMPOS!!!
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.cpfCnpjPrestador);
            // Each call replaces the field value in place through ref. The key field taken from
            // the credentials is not in this list and goes out unencrypted, while pass is
            // encrypted.
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.imPrestador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.aliquota);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.status);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.cepPrestador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.cepTomador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.cidadePrestador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.cidadeTomador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.codigoServicoPrestado);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.codigoVerifica);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.cpfCnpjTomador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.dataHoraEmissao);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.descServico);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.emailPrestador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.emailTomador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.enderecoPrestador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.enderecoTomador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.estadoPrestador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.estadoTomador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.ieRgPrestador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.ieRgTomador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.imTomador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.localExecucao);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.motivoCancelamento);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.nomeRazaoPrestador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.nomeRazaoTomador);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.numero);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.numeroNotaConvertida);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.pass);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.retidoNaFonte);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.servicoPrestado);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.valorBaseCalculo);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.valorDeducoes);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.valorIss);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.valorNota);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.valorPIS);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.valorCOFINS);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.valorCSLL);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.valorIRRF);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.valorINSS);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.valorOutros);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.porcentagemPIS);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.porcentagemCOFINS);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.porcentagemCSLL);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.porcentagemIRRF);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.porcentagemINSS);
            Funcoes.FunGenericas.Crip(chave, ref envioPlugin.porcentagemOutros);
        }

        /// <summary>
        /// Descriptografrar os dados para devolver para o integrador
        /// </summary>
        /// <param name="respostaPlugin">Resposta da prefeitura</param>
        /// <param name="cnpj">CNPJ do prestador</param>
        static private void Descifra_DadosXml(ref rps respostaPlugin, string cnpj)
        {
            //Busca a chave através do XML
            string chave = Funcoes.FunGenericas.CarregaTagIntegrador_nfse(cnpj, "chave");
            // The key here is read from the integrator settings for the given CPF/CNPJ, a
            // different lookup from the BuscaChaveConfigurador used when sending. Only the three
            // fields MontaCompNfse reads back are decrypted. The rest of the rps stays as
            // received.
            if (chave.Equals("")) Log.WriteLine("Chave do configurador não encontrada.");
            Funcoes.FunGenericas.Descrip(chave, ref respostaPlugin.dataHoraEmissao);
            Funcoes.FunGenericas.Descrip(chave, ref respostaPlugin.numero);
            Funcoes.FunGenericas.Descrip(chave, ref respostaPlugin.numeroNfse);
        }

        /// <summary>
        /// Converte o arquivo do integrador no arquivo da prefeitura para Enviar RPS
        /// </summary>
        /// <param name="orig"></param>
        /// <param name="envio"></param>
        /// <returns></returns>
        private rps ConverteEnviarLoteRpsEnvioOrigem(EnviarLoteRpsEnvio orig, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            // Builds the service's flat rps from the integrator's lot, reading only the first
            // entry of ListaRps plus the lot-level prestador data. Fields are still plain text
            // here and are encrypted later by Cifra_DadosXml. Optional tomador parts that are
            // missing leave the matching rps fields unset.
            rps retorno = new rps();

            // Without credentials, key and pass are left unset.
            if (envio.Credenciais != null)
            {
                retorno.key = envio.Credenciais.Usuario;
                retorno.pass = envio.Credenciais.Senha;
            }

            retorno.cpfCnpjPrestador = orig.LoteRps.CpfCnpj.Item;
            retorno.imPrestador = orig.LoteRps.InscricaoMunicipal;
            retorno.nomeRazaoPrestador = envio.ComplementoLote.DadosPrestador.RazaoSocial;
            retorno.ieRgPrestador = "";
            retorno.estadoPrestador = envio.ComplementoLote.DadosPrestador.Endereco.Uf;
            // Street, number and complement are joined as "street , number  complement". A null
            // complement concatenates as empty and leaves the trailing spaces.
            retorno.enderecoPrestador = envio.ComplementoLote.DadosPrestador.Endereco.Endereco + " , " + envio.ComplementoLote.DadosPrestador.Endereco.Numero + "  " + envio.ComplementoLote.DadosPrestador.Endereco.Complemento;

            if (envio.ComplementoLote.DadosPrestador.Contato != null)
                retorno.emailPrestador = envio.ComplementoLote.DadosPrestador.Contato.Email;
            else
                retorno.emailPrestador = "";

            retorno.cidadePrestador = envio.ComplementoLote.NomeMunicipioPrestador;
            retorno.cepPrestador = envio.ComplementoLote.DadosPrestador.Endereco.Cep;
            retorno.motivoCancelamento = "";

            tcInfRps infRps = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps;
            tcInfDeclaracaoPrestacaoServico infDeclaracaoPrestacaoServico = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;

            // Parsing and printing the number again drops leading zeros, so 0015 becomes 15. A
            // number that is not an integer throws FormatException, which reaches the caller of
            // the send.
            int numero = Convert.ToInt32(infRps.IdentificacaoRps.Numero);
            retorno.numero = numero.ToString();
            tcDadosServico envioServico = infDeclaracaoPrestacaoServico.Servico;
            // Date and time are written day first with a 24-hour clock. MontaCompNfse later parses
            // the decrypted value from the reply with the current culture.
            retorno.dataHoraEmissao = infRps.DataEmissao.ToString("dd/MM/yyyy HH:mm:ss");
            tcValoresDeclaracaoServico Valor = envioServico.Valores;
            // Decimal.ToString follows the current culture. Replacing commas with dots forces a
            // period as decimal separator, so 12,50 under a comma culture becomes 12.50.
            retorno.valorIss = Valor.ValorIss.ToString().Replace(",", ".");
            retorno.valorDeducoes = Valor.ValorDeducoes.ToString().Replace(",", ".");
            // The taxable base is services minus deductions and unconditional discount, each
            // subtracted only when flagged as specified. For example, services 1000, deductions
            // 100 and discount 50 give 850, which is also sent as the note value.
            decimal base_calculo = Valor.ValorServicos;
            if (Valor.ValorDeducoesSpecified)
            {
                base_calculo -= Valor.ValorDeducoes;
            }
            if (Valor.DescontoIncondicionadoSpecified)
            {
                base_calculo -= Valor.DescontoIncondicionado;
            }
            retorno.valorBaseCalculo = base_calculo.ToString().Replace(",", ".");
            retorno.valorNota = retorno.valorBaseCalculo;
            retorno.aliquota = Valor.Aliquota.ToString().Replace(",", ".");
            // Each tax is sent as a percentage of the base with two decimals, so PIS of 5.525 on a
            // base of 850 becomes 0.65. A zero base gives 0.00 instead of dividing by zero.
            retorno.porcentagemCOFINS = (base_calculo == 0 ? 0 : (Valor.ValorCofins / base_calculo) * 100).ToString("0.00").Replace(",", ".");
            retorno.porcentagemCSLL = (base_calculo == 0 ? 0 : (Valor.ValorCsll / base_calculo) * 100).ToString("0.00").Replace(",", ".");
            retorno.porcentagemINSS = (base_calculo == 0 ? 0 : (Valor.ValorInss / base_calculo) * 100).ToString("0.00").Replace(",", ".");
            retorno.porcentagemIRRF = (base_calculo == 0 ? 0 : (Valor.ValorIr / base_calculo) * 100).ToString("0.00").Replace(",", ".");
            retorno.porcentagemPIS = (base_calculo == 0 ? 0 : (Valor.ValorPis / base_calculo) * 100).ToString("0.00").Replace(",", ".");
            retorno.porcentagemOutros = "0.00";
            // Amounts are zero-padded to 13 integer digits plus two decimals, so 5.53 becomes
            // 0000000000005.53. Other taxes are fixed at zero in both the percentage and the
            // amount form.
            retorno.valorCOFINS = Valor.ValorCofins.ToString("0000000000000.00").Replace(",", ".");
            retorno.valorCSLL = Valor.ValorCsll.ToString("0000000000000.00").Replace(",", ".");
            retorno.valorINSS = Valor.ValorInss.ToString("0000000000000.00").Replace(",", ".");
            retorno.valorIRRF = Valor.ValorIr.ToString("0000000000000.00").Replace(",", ".");
            retorno.valorPIS = Valor.ValorPis.ToString("0000000000000.00").Replace(",", ".");
            retorno.valorOutros = "0000000000000.00";
            // Only the value 1 counts as withheld. Any other value is sent as N.
            if (envioServico.IssRetido == 1) 
            { 
                retorno.retidoNaFonte = "S";
            }
            else
            {
                retorno.retidoNaFonte = "N";
            }
            retorno.codigoServicoPrestado = envioServico.ItemListaServico;
            retorno.descServico = envioServico.Discriminacao;
            tcDadosTomador tomador = infDeclaracaoPrestacaoServico.Tomador;
            // The tomador's document and municipal registration are set only when the
            // identification block is present. The document also needs its CpfCnpj.
            if (tomador.IdentificacaoTomador != null)
            {
                if (tomador.IdentificacaoTomador.CpfCnpj != null)
                {
                    retorno.cpfCnpjTomador = tomador.IdentificacaoTomador.CpfCnpj.Item;
                }
                retorno.imTomador = tomador.IdentificacaoTomador.InscricaoMunicipal;
            }
            retorno.nomeRazaoTomador = tomador.RazaoSocial;
            if (tomador.Endereco != null)
            {
                retorno.enderecoTomador = tomador.Endereco.Endereco + " , " + tomador.Endereco.Numero + "   " + tomador.Endereco.Complemento;
                retorno.estadoTomador = tomador.Endereco.Uf;
                retorno.cepTomador = tomador.Endereco.Cep;
            }
            if (tomador.Contato != null)
            {
                retorno.emailTomador = tomador.Contato.Email;
            }
            retorno.ieRgTomador = "";
            // Reads the first complement entry whichever RPS it belongs to. ComplementoRps must
            // therefore hold at least one element, or this line throws.
            if (envio.ComplementoRps[0].InscricaoEstadualTomador != null)
                retorno.ieRgTomador = envio.ComplementoRps[0].InscricaoEstadualTomador;
            // The tomador's city name comes from the complement whose number, series and type all
            // equal those of the converted RPS. If several match, the last one wins; if none
            // match, the field stays unset.
            for (int i = 0; i < envio.ComplementoRps.Length; i++)
            {
                tcIdentificacaoRps rpsX = envio.ComplementoRps[i].IdentificacaoRps;
                if (rpsX.Numero.Equals(infRps.IdentificacaoRps.Numero))
                    if (rpsX.Serie.Equals(infRps.IdentificacaoRps.Serie))
                        if (rpsX.Tipo == infRps.IdentificacaoRps.Tipo)
                        {
                            retorno.cidadeTomador = envio.ComplementoRps[i].NomeMunicipioTomador;
                        }
            }
            // localExecucao takes the municipality code of the service, not the prestador's,
            // turned into text.
            retorno.localExecucao = envioServico.CodigoMunicipio + "";
            return retorno;
        }

        /// <summary>
        /// Converte o arquivo do integrador no arquivo da prefeitura para Cancelar NFSe
        /// </summary>
        /// <param name="envio"></param>
        /// <returns></returns>
        public String ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio envio)
        {
            // Builds the encrypted cartaCancelamento request. When the tomador cannot be found it
            // returns a CancelarNfseResponse-shaped error instead, so callers tell the two
            // outcomes apart by their root element. The file key uses the number from
            // IdentificacaoNfse. The nested file written by BeltaroConsultarLoteRps is found only
            // when that number equals the RPS number it was stored under.
            string chave_lote;
            chave_lote = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "." + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            string caminho = "lotes\\" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "\\";
            string str_envio = "";
            string cpf_cnpj_prestador = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            string cpf_cnpj_tomador = "12345678000100";
            // The cancellation reason is fixed text rather than taken from the request.
            string motivo_cancelamento = "RPS Enviado com Erro";
            string num_RPS = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            string key = "";
            string pass = "";
            string chave = "";
            //Busca o Tomador no envio do lote
            try
            {
                StreamReader oReader = new StreamReader(caminho + chave_lote);
                Log.WriteLine("Passou aqui dir: " + caminho);
                Log.WriteLine("Passou aqui chave_nfse: " + chave_lote);
                // Only the first line is read. It holds the tomador CPF/CNPJ written by the lot
                // query.
                cpf_cnpj_tomador = oReader.ReadLine();
                oReader.Close();
            }
            catch(Exception error)
            {
                Log.WriteLine("Passou aqui erro");
                // The error reply includes the folder that was searched and the full exception
                // text in Correcao.
                str_envio = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<ListaMensagemRetorno>" +
                        "<MensagemRetorno>" +
                        "<Codigo>E99</Codigo>" +
                        "<Mensagem>rro ao localizar os dados de Envio do RPS na pasta " + caminho +"</Mensagem>" +
                        "<Correcao>" + error.ToString() + "</Correcao>" +
                        "</MensagemRetorno>" +
                        "</ListaMensagemRetorno>" +
                        "</CancelarNfseResposta>";
                return str_envio;
            }
            //Credenciais
            if (envio.Credenciais != null)
            {
                key = envio.Credenciais.Usuario;
                pass = envio.Credenciais.Senha;
            }
            // The key lookup here takes the prestador's CPF/CNPJ string, instead of the whole
            // request the send passes.
            chave = Funcoes.FunGenericas.BuscaChaveConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
            if (chave.Equals("")) Log.WriteLine("Chave do configurador não encontrada.");

            // The plain version is built only for the masked log entry. It is rebuilt after
            // encryption because the strings were concatenated by value before Crip changed them.
            str_envio = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<cartaCancelamento>" +
                        "<cpf_cnpj_pre>" + cpf_cnpj_prestador + "</cpf_cnpj_pre>" +
                        "<cpf_cnpj_tom>" + cpf_cnpj_tomador + "</cpf_cnpj_tom>" +
                        "<key>" + key + "</key>" +
                        "<motivoCancelamento>" + motivo_cancelamento + "</motivoCancelamento>" +
                        "<num_RPS>" + num_RPS + "</num_RPS>" +
                        "<pass>" + pass + "</pass>" +
                        "</cartaCancelamento>";
            Log.WriteLine("envio convertido\r\n" + OcultaSenha(str_envio));
            // Five values are encrypted in place. key is sent unencrypted, as in the send.
            Funcoes.FunGenericas.Crip(chave, ref cpf_cnpj_prestador);
            Funcoes.FunGenericas.Crip(chave, ref cpf_cnpj_tomador);
            Funcoes.FunGenericas.Crip(chave, ref motivo_cancelamento);
            Funcoes.FunGenericas.Crip(chave, ref num_RPS);
            Funcoes.FunGenericas.Crip(chave, ref pass);
            str_envio = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<cartaCancelamento>" +
                        "<cpf_cnpj_pre>" + cpf_cnpj_prestador + "</cpf_cnpj_pre>" +
                        "<cpf_cnpj_tom>" + cpf_cnpj_tomador + "</cpf_cnpj_tom>" +
                        "<key>" + key + "</key>" +
                        "<motivoCancelamento>" + motivo_cancelamento + "</motivoCancelamento>" +
                        "<num_RPS>" + num_RPS + "</num_RPS>" +
                        "<pass>" + pass + "</pass>" +
                        "</cartaCancelamento>";
            Log.WriteLine("envio CRIPTOGRAFADO\r\n" + str_envio);
            return str_envio;
        }

        /// <summary>
        /// Oculta a senha das credenciais no XML antes de gravar no log
        /// </summary>
        /// <param name="xml">XML com a tag pass</param>
        /// <returns>XML com a senha ocultada</returns>
        private static string OcultaSenha(string xml)
        {
            // Null or empty input is returned unchanged. The lazy .*? stops at the first closing
            // tag, so each pass element is masked separately, and Singleline lets a match span
            // line breaks: <pass>abc</pass> becomes <pass>****</pass>.
            if (String.IsNullOrEmpty(xml)) return xml;
            return Regex.Replace(xml, "<pass>.*?</pass>", "<pass>****</pass>", RegexOptions.Singleline);
        }

        /// <summary>
        /// Transmite para o municipio
        /// </summary>
        /// <param name="url"></param>
        /// <param name="certificado"></param>
        /// <param name="operacao"></param>
        /// <param name="soap"></param>
        /// <returns></returns>
        private string Transmite(string url, X509Certificate2 certificado, string operacao, string soap)
        {

            // Sends one HTTP request and returns the whole response body as text. A non-empty body
            // is written as UTF-8 with Content-Type application/xml. An empty string sends no
            // body, which is how the GET queries call it. Non-success HTTP statuses make
            // GetResponse throw WebException, so callers only receive bodies of successful
            // replies.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // The callback is set on this request only, so the check in ValidaCertificado does not
            // apply to other connections in the process.
            req.ServerCertificateValidationCallback = ValidaCertificado;

            // The client certificate is attached only for URLs starting with https, compared
            // case-insensitively.
            if (url.ToLower().StartsWith("https"))
            {
                req.ClientCertificates.Add(certificado);
            }

            req.Method = operacao;
            req.ContentType = "application/xml";
            if (!soap.Equals(""))
            {
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] sendData = encoding.GetBytes(soap);
                // ContentLength has to be set before GetRequestStream, because the headers go out
                // when the request stream is opened.
                req.ContentLength = sendData.Length;
                Stream newStream = req.GetRequestStream();
                newStream.Write(sendData, 0, sendData.Length);
                newStream.Close();
            }

            WebResponse resp = req.GetResponse();
            // StreamReader decodes as UTF-8 unless the body starts with a different byte order
            // mark.
            StreamReader sr = new StreamReader(resp.GetResponseStream());
            string cStrResposta = sr.ReadToEnd();
            sr.Close();

            return cStrResposta;
        }

        /// <summary>
        /// Retorna a Mensagem de erro a partir do codigo enviado pelo município.
        /// </summary>
        /// <param name="codigoDeErro"></param>
        /// <returns></returns>
        public static string retornaMsgErro(string codigoDeErro)
        {
            // Scans CodigosDeErro_sybetor.txt on every call. It compares the trimmed first field
            // of each code|message line exactly with the code and returns the untrimmed message of
            // the first match. Lines with fewer than two fields are skipped. No match gives a
            // fixed not-found text, and a missing file throws FileNotFoundException.
            StreamReader oReader = new StreamReader("CodigosDeErro_sybetor.txt");
            String line;
            while ((line = oReader.ReadLine()) != null)
            {
                String[] campos = line.Split('|');
                if (campos.Length < 2) continue;
                if (campos[0].Trim() == codigoDeErro) { oReader.Close(); return campos[1]; }
            }
            oReader.Close();
            return "Código de Erro não encotrado na lista de Erros da Prefeitura";
        }

        /// <summary>
        /// Antes de consultar tem que quebrar o protocolo do Lote no ISSMAP
        /// </summary>
        /// <param name="protocolo"></param>
        public static void QuebraProtocolo(string protocolo, ref string codIssMap, ref string CnpjCpf_Tomador, ref string numero, ref string serie)
        {
            // Accepts dots or slashes as separators, so ABC/22222222222/A/15 and
            // ABC.22222222222.A.15 give the same result. Parts are taken in the order the send
            // writes them: city code, tomador, series, number.
            string prot = protocolo.Replace("/", ".");
            string[] campos = prot.Split('.');
            if (campos[0] != null) codIssMap = campos[0].Trim();
            if (campos[1] != null) CnpjCpf_Tomador = campos[1].Trim();
            // The series is padded to five characters without trimming, so A becomes "A    ". The
            // number and the other parts are trimmed.
            if (campos[2] != null) serie = campos[2].PadRight(5, ' ');
            if (campos[3] != null) numero = campos[3].Trim();
        }

        /// <summary>
        /// Grava o arquivo texto com o tomador
        /// </summary>
        /// <param name="tomador"></param>
        /// <param name="chave"></param>
        private void GravaArquivo(string tomador, string chave)
        {
            // Writes one line into lotes\<chave>, creating the folder when needed. An existing
            // file is left untouched, so the first record for a key stays. The first parameter is
            // the whole line, for example ABC.22222222222.XYZ123, not just the tomador.
            if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");
            if (!File.Exists("lotes\\" + chave))
            {
                StreamWriter oWriter = new StreamWriter("lotes\\" + chave);
                oWriter.WriteLine(tomador);
                oWriter.Close();
            }
        }

        /// <summary>
        /// Busca o Tomador do RPS para ser criado o complemento NFSe
        /// </summary>
        /// <param name="chave"></param>
        /// <returns></returns>
        private string BuscaTomadorRps(string chave)
        {
            // Returns the first line of lotes\<chave>, or an empty string when the file cannot be
            // opened or read. An empty file gives null from ReadLine.
            string tomador = "";
            try
            {
                StreamReader oReader = new StreamReader("lotes\\" + chave);
                tomador = oReader.ReadLine();
                oReader.Close();
                return tomador;
            }
            catch
            {
                return tomador;
            }

        }

        /// <summary>
        /// Descriptografa um campo que esteja criptografado.
        /// </summary>
        /// <param name="chave"></param>
        /// <param name="texto"></param>
        /// <returns></returns>
        public static string Descrip_Campo(string chave, string texto)
        {
            // Null and empty values come back unchanged, and anything else is trimmed and
            // decrypted. A whitespace-only value trims to empty and comes back as null from
            // Descifra_Mensagem. A value that fails to decrypt comes back as an empty string.
            if (texto != null && !texto.Equals(""))
            {
                texto = CriptografaAES.Descifra_Mensagem(chave, texto.Trim());
            }
            return texto;
        }

        /// <summary>
        /// Monta o CompNfse a partir do retorno da prefeitura
        /// </summary>
        /// <param name="respPrefeitura">XML retonado da pref.</param>
        /// <returns></returns>
        public static string MontaCompNfse(string respPrefeitura, string cnpj, string serieRps)
        {
            // Turns the service's rps reply into a CompNfse. It deserializes the reply, decrypts
            // the verification code and the date and number fields, then fills a fixed template.
            // The reply text is encoded as UTF-8 into a memory stream for the serializer. A reply
            // that does not fit rps throws InvalidOperationException, which both query methods
            // catch.
            Stream fs = new MemoryStream(512000);
            byte[] bytesXmlResposta = System.Text.Encoding.UTF8.GetBytes(respPrefeitura);
            fs.Write(bytesXmlResposta, 0, bytesXmlResposta.Length);
            fs.Seek(0, SeekOrigin.Begin);
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(rps));
            rps resp = (rps)xmlSerializer.Deserialize(fs);
            // The key comes from the integrator settings for the prestador CNPJ, the same lookup
            // Descifra_DadosXml makes.
            string chave = Funcoes.FunGenericas.CarregaTagIntegrador_nfse(cnpj, "chave");
            string codigoVerificaDesc = Descrip_Campo(chave, resp.codigoVerifica);
            Log.WriteLine("[MontaCompNfse] - codigoVerificaDescripto " + codigoVerificaDesc);
            Descifra_DadosXml(ref resp, cnpj);
            DateTime dataEmissao = DateTime.Now;
            // Without a date in the reply, the current time is used. Convert.ToDateTime parses
            // with the current culture, so the decrypted text must follow that culture's date
            // order.
            if (resp.dataHoraEmissao != null) dataEmissao = Convert.ToDateTime(resp.dataHoraEmissao);
            string codVerificacao = "";
            //Correção temporária enquanto o município não retorna o código de verificação no Consultar Lote
            try
            {
                // Looks for the flat file the send wrote, for example lotes\11111111000111.A.15,
                // to take the verification code stored there. The series is trimmed, so the padded
                // series from QuebraProtocolo still matches.
                string chave_lote = cnpj.Trim() + "." + serieRps.Trim() + "." + resp.numero.Trim(); ;
                string conteudoArquivo = "";
                StreamReader oReader = new StreamReader("lotes\\" + chave_lote);
                conteudoArquivo = oReader.ReadLine();
                oReader.Close();
                string[] campos = conteudoArquivo.Split('.');
                // A stored, non-empty third field wins. If the line holds only city and tomador,
                // or an empty third field, the code decrypted from the reply is used.
                if (campos.Length > 2 && !String.IsNullOrEmpty(campos[2])) codVerificacao = campos[2].Trim();
                else codVerificacao = codigoVerificaDesc;                
            }
            catch
            {
                // Any failure in the block above leaves the literal text Null as verification
                // code: a missing file, an empty file or a null number.
                codVerificacao = "Null";
            }
            // Fields the reply does not supply are fixed: type 1, status 1, OptanteSimplesNacional
            // 2 and IncentivoFiscal 2. The single emission date fills DataEmissao of both the note
            // and the RPS, as well as Competencia. Serie is written exactly as it was passed in.
            string saida = "<CompNfse>" +
                            "<Nfse>" +
                              "<InfNfse>" +
                                "<Numero>" + resp.numeroNfse + "</Numero>" +
                                "<CodigoVerificacao>" + codVerificacao + "</CodigoVerificacao>" +
                                "<DataEmissao>" + dataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataEmissao>" +
                                "<DeclaracaoPrestacaoServico>" +
                                  "<InfDeclaracaoPrestacaoServico>" +
                                    "<Rps>" +
                                      "<IdentificacaoRps>" +
                                        "<Numero>" + resp.numero + "</Numero>" +
                                        "<Serie>" + serieRps + "</Serie>" +
                                        "<Tipo>" + "1" + "</Tipo>" +
                                      "</IdentificacaoRps>" +
                                      "<DataEmissao>" + dataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataEmissao>" +
                                      " <Status>1</Status>" +
                                    "</Rps>" +
                                    "<Competencia>" + dataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</Competencia>" +
                                    "<OptanteSimplesNacional>2</OptanteSimplesNacional>" +
                                    "<IncentivoFiscal>2</IncentivoFiscal>" +
                                  "</InfDeclaracaoPrestacaoServico>" +
                                "</DeclaracaoPrestacaoServico>" +
                              "</InfNfse>" +
                            "</Nfse>" +
                          "</CompNfse>";

            return saida;
        }

    }
}
