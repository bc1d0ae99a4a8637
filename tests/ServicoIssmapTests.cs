using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Serialization;
using issmap;
using nfsecomum;
using nfsetipos;
using plugins;
using Xunit;

/// <summary>
/// Os trabalhos que falam com o web service do município, contra o stand-in do ISSMAP em uma porta livre.
/// </summary>
public class ServicoIssmapTests : IDisposable
{
    private const string PRESTADOR = "11222333000181";
    private const string TOMADOR = "45997418000153";
    private readonly plugin_sybetor plugin = new plugin_sybetor();
    /// <summary>
    /// Read from the integrador_nfse.xml file in the working folder; the server and Decifra below
    /// share this key, so enciphering and deciphering agree.
    /// </summary>
    private readonly string chave = plugins.Funcoes.FunGenericas.BuscaChaveConfigurador(PRESTADOR);
    private readonly string url;
    private readonly Servidor servidor;

    public ServicoIssmapTests()
    {
        // Runs the conversions under a culture whose decimal separator is a comma; the value
        // assertions expect a point anyway.
        CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
        ApagaLotes();
        // Binding port 0 lets the system pick a free port, which is read and then released for the
        // server. xUnit builds a new instance for each test, so every test has its own server with
        // nothing stored.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        servidor = new Servidor(porta, chave);
        url = "http://127.0.0.1:" + porta + "/ws/rps/teste/";
    }

    public void Dispose()
    {
        servidor.Dispose();
        ApagaLotes();
    }

    [Fact]
    public void EnviaEConsultaPorProtocoloEPorRps()
    {
        // The protocol is CUIABA, the tomador, A and the RPS number joined by dots; CUIABA is also
        // the codigoISSMAP that Guardado uses in its path.
        Assert.Contains("<Protocolo>CUIABA." + TOMADOR + ".A.1</Protocolo>", Envia(null));

        // numeroNfse and codigoVerifica come from the server's own record, so both queries must
        // report exactly what the service assigned.
        XmlDocument guardado = Guardado("1");
        string nfse = "<InfNfse><Numero>" + Decifra(guardado, "numeroNfse") + "</Numero>" +
            "<CodigoVerificacao>" + Decifra(guardado, "codigoVerifica") + "</CodigoVerificacao>";
        string lote = ConsultaLote("CUIABA." + TOMADOR + ".A.1");
        Assert.Contains("<Situacao>4</Situacao>", lote);
        Assert.Contains(nfse, lote);
        Assert.Contains(nfse, ConsultaRps("1"));
    }

    [Fact]
    public void ConverteOsValoresComoOServicoRecebe()
    {
        Envia(null);
        // Uses number 2 so the service does not refuse it as a repeat of RPS 1 with code 105.
        Envia(envio =>
        {
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = "2";
            tcDadosServico servico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico;
            servico.Valores.ValorDeducoesSpecified = false;
            servico.Valores.DescontoIncondicionadoSpecified = false;
            servico.IssRetido = 2;
        });

        XmlDocument comDeducoes = Guardado("1"), semDeducoes = Guardado("2");
        Assert.Equal("850.00", Decifra(comDeducoes, "valorBaseCalculo"));
        Assert.Equal("S", Decifra(comDeducoes, "retidoNaFonte"));
        Assert.Equal("1000.00", Decifra(semDeducoes, "valorBaseCalculo"));
        Assert.Equal("N", Decifra(semDeducoes, "retidoNaFonte"));
    }

    [Fact]
    public void EnvioRecusadoRespondeOCodigoDoServicoComSuaMensagem()
    {
        // prestador sem chave no configurador: nada decifra no serviço
        Assert.Contains("<Codigo>102</Codigo>", Envia(envio => envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = "99999999000199"));

        // The same RPS sent twice: the service answers 105 and the plug-in adds its message.
        Envia(null);
        Assert.Contains("<MensagemRetorno><Codigo>105</Codigo><Mensagem>RPS já enviado por este prestador</Mensagem>", Envia(null));
    }

    [Fact]
    public void ConsultasDeRpsNaoEnviadoOuSemRegistro()
    {
        // Number 9 was never sent, so the server answers 106; the lote query then reports Situacao
        // 3 and the RPS query code 99.
        Assert.Contains("<Situacao>3</Situacao>", ConsultaLote("CUIABA." + TOMADOR + ".A.9"));
        Assert.Contains("<Codigo>99</Codigo>", ConsultaRps("9"));
    }

    [Fact]
    public void CancelamentoLevaOTomadorGuardadoNaConsulta()
    {
        Envia(null);
        // Runs the lote query before the conversion, as the test expects the cancellation to take
        // the tomador kept from that query.
        ConsultaLote("CUIABA." + TOMADOR + ".A.1");

        string carta = plugin.ConverteCancelarNfseEnvio(Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml"));

        XmlDocument doc = new XmlDocument();
        doc.LoadXml(carta);
        Assert.Equal(PRESTADOR, Decifra(doc, "cpf_cnpj_pre"));
        Assert.Equal(TOMADOR, Decifra(doc, "cpf_cnpj_tom"));
        Assert.Equal("1", Decifra(doc, "num_RPS"));
        Assert.Equal("senha", Decifra(doc, "pass"));
    }

    private string Envia(Action<BeltaroEnviarLoteRpsEnvio> altera)
    {
        // Each call reads the request file again, so a change made by one call never carries into
        // the next.
        BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
        altera?.Invoke(envio);
        string resposta = "";
        ((IPluginSolucao)plugin).BeltaroEnviarLoteRps(envio, url, null, ref resposta);
        return resposta;
    }

    private string ConsultaLote(string protocolo)
    {
        BeltaroConsultarLoteRpsEnvio envio = Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
        envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
        string resposta = "";
        ((IPluginSolucao)plugin).BeltaroConsultarLoteRps(envio, url, null, ref resposta);
        return resposta;
    }

    private string ConsultaRps(string numero)
    {
        BeltaroConsultarNfseRpsEnvio envio = Le<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml");
        envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numero;
        string resposta = "";
        ((IPluginSolucao)plugin).BeltaroConsultarNfseRps(envio, url, null, ref resposta);
        return resposta;
    }

    /// <summary>
    /// O rps como o stand-in o guardou, pela mesma consulta que o plugin faz.
    /// </summary>
    private XmlDocument Guardado(string numero)
    {
        XmlDocument doc = new XmlDocument();
        // Removing teste/ gives the path …/ws/rps/consulta/CUIABA/prestador/tomador/numero, which
        // the server matches as consulta followed by four segments.
        doc.LoadXml(new HttpClient().GetStringAsync(url.Replace("teste/", "") + "consulta/CUIABA/" + PRESTADOR + "/" + TOMADOR + "/" + numero).Result);
        return doc;
    }

    private string Decifra(XmlDocument doc, string campo)
    {
        return Servidor.Decifra(Convert.FromBase64String(chave), doc.DocumentElement[campo].InnerText);
    }

    private static T Le<T>(string arquivo)
    {
        using FileStream fs = File.OpenRead(Path.Combine("example", arquivo));
        return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
    }

    /// <summary>
    /// Os arquivos lotes que o plugin grava na pasta de trabalho
    /// </summary>
    private static void ApagaLotes()
    {
        // Deletes both files and folders whose names start with lotes, before and after each test.
        foreach (string arquivo in Directory.GetFiles(".", "lotes*")) File.Delete(arquivo);
        foreach (string pasta in Directory.GetDirectories(".", "lotes*")) Directory.Delete(pasta, true);
    }
}
