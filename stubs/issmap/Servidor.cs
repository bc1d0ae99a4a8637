// Stand-in for the town's ISSMAP web service, which can't be reached from here: an HTTP server on
// 127.0.0.1 that serves only what plugin_sybetor's Transmite calls. It deciphers what is sent with
// the prestador's chave, keeps each RPS it accepts, with an NFS-e number and a verification code of
// its own, and answers the queries from what it keeps.
//   POST .../enviar/{codigoISSMAP}                                      -> <resposta> code
//   GET  .../consulta/{codigoISSMAP}/{cnpjPrestador}/{cnpjTomador}/{numero} -> the kept rps
// Usage: dotnet run --project stubs/issmap -- <porta> <chave base64>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace issmap
{
    public class Servidor : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly byte[] chave;
        // rps aceitos, por codigoISSMAP/prestador/tomador/numero
        private readonly Dictionary<string, XmlDocument> guardados = new Dictionary<string, XmlDocument>();
        // prestador/numero dos rps aceitos
        private readonly HashSet<string> enviados = new HashSet<string>();
        private int ultimoNumeroNfse;

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("uso: issmap <porta> <chave base64>");
                Environment.Exit(1);
            }
            new Servidor(int.Parse(args[0]), args[1]);
            Console.WriteLine("ISSMAP (stand-in) em http://127.0.0.1:" + args[0] + "/ws/rps/teste/");
            Thread.Sleep(Timeout.Infinite);
        }

        public Servidor(int porta, string chaveBase64)
        {
            chave = Convert.FromBase64String(chaveBase64);
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            listener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // Dispose
                }
                List<string> partes = new List<string>(contexto.Request.Url.AbsolutePath.Split('/'));
                int enviar = partes.IndexOf("enviar");
                int consulta = partes.IndexOf("consulta");
                string resposta;
                if (contexto.Request.HttpMethod == "POST" && enviar >= 0 && partes.Count == enviar + 2)
                {
                    string corpo = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    resposta = Envia(partes[enviar + 1], corpo);
                }
                else if (contexto.Request.HttpMethod == "GET" && consulta >= 0 && partes.Count == consulta + 5)
                {
                    XmlDocument rps;
                    guardados.TryGetValue(string.Join("/", partes.GetRange(consulta + 1, 4)), out rps);
                    resposta = rps != null ? rps.OuterXml : Resposta("106");
                }
                else
                {
                    contexto.Response.StatusCode = 404;
                    resposta = "";
                }
                byte[] dados = Encoding.UTF8.GetBytes(resposta);
                contexto.Response.ContentType = "application/xml";
                contexto.Response.OutputStream.Write(dados, 0, dados.Length);
                contexto.Response.Close();
            }
        }

        private string Envia(string codigoISSMAP, string corpo)
        {
            if (codigoISSMAP == "") return Resposta("101");
            XmlDocument rps = new XmlDocument();
            rps.LoadXml(corpo);
            string prestador = Decifra(rps, "cpfCnpjPrestador");
            string tomador = Decifra(rps, "cpfCnpjTomador");
            string numero = Decifra(rps, "numero");
            if (string.IsNullOrEmpty(prestador)) return Resposta("102");
            if (string.IsNullOrEmpty(tomador)) return Resposta("103");
            if (string.IsNullOrEmpty(numero)) return Resposta("104");
            if (!enviados.Add(prestador + "/" + numero)) return Resposta("105");

            string codigoVerifica = Cifra(RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 8));
            Define(rps, "numeroNfse", Cifra((++ultimoNumeroNfse).ToString()));
            Define(rps, "codigoVerifica", codigoVerifica);
            guardados[codigoISSMAP + "/" + prestador + "/" + tomador + "/" + numero] = rps;
            return "<retorno><resposta>100</resposta><codigoVerifica>" + codigoVerifica + "</codigoVerifica></retorno>";
        }

        private static string Resposta(string codigo)
        {
            return "<retorno><resposta>" + codigo + "</resposta></retorno>";
        }

        private static void Define(XmlDocument rps, string campo, string valor)
        {
            XmlElement elemento = rps.DocumentElement[campo] ?? (XmlElement)rps.DocumentElement.AppendChild(rps.CreateElement(campo));
            elemento.InnerText = valor;
        }

        /// <summary>
        /// O campo do rps decifrado com a chave; null quando falta ou não decifra.
        /// </summary>
        private string Decifra(XmlDocument rps, string campo)
        {
            try
            {
                return Decifra(chave, rps.DocumentElement[campo].InnerText);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string Decifra(byte[] chave, string texto)
        {
            using Aes aes = Aes.Create();
            aes.Key = chave;
            return Encoding.UTF8.GetString(aes.DecryptEcb(Convert.FromBase64String(texto), PaddingMode.PKCS7));
        }

        private string Cifra(string texto)
        {
            using Aes aes = Aes.Create();
            aes.Key = chave;
            return Convert.ToBase64String(aes.EncryptEcb(Encoding.UTF8.GetBytes(texto), PaddingMode.PKCS7));
        }
    }
}
