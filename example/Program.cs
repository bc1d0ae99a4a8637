// Plays the integrator's part, and no more: reads one request file into its Beltaro*Envio, calls that
// operation of the plug-in through IPluginSolucao, under pt-BR, in this program's output folder (where
// the plug-in's files, its log and its lotes files are), and prints the plug-in's answer.
// Usage: dotnet run --project example -- <Operacao> <request.xml> [url]
using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using plugins;

IPluginSolucao plugin = new plugin_sybetor();
string versao = "", producao = "", homologacao = "", resposta = "";
plugin.Versao(ref versao);
plugin.RetornaURLs(ref producao, ref homologacao);
Console.WriteLine("Versao: " + versao);
Console.WriteLine("Producao: " + producao);
Console.WriteLine("Homologacao: " + homologacao);
if (args.Length < 2)
{
    Console.Error.WriteLine("uso: example <EnviarLoteRps|EnviarLoteRpsSincrono|ConsultarLoteRps|ConsultarNfseRps|ConsultarNfse|CancelarNfse> <request.xml> [url]");
    return 1;
}
string operacao = args[0];
string arquivo = Path.GetFullPath(args[1]);
string url = args.Length > 2 ? args[2] : homologacao;
Directory.SetCurrentDirectory(AppContext.BaseDirectory);
CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("pt-BR");

switch (operacao)
{
    case "EnviarLoteRps":
        plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(arquivo), url, null, ref resposta);
        break;
    case "EnviarLoteRpsSincrono":
        plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(arquivo), url, null, 3, 1000, ref resposta);
        break;
    case "ConsultarLoteRps":
        plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(arquivo), url, null, ref resposta);
        break;
    case "ConsultarNfseRps":
        plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(arquivo), url, null, ref resposta);
        break;
    case "ConsultarNfse":
        plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(arquivo), url, null, ref resposta);
        break;
    case "CancelarNfse":
        plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(arquivo), url, null, ref resposta);
        break;
    default:
        Console.Error.WriteLine("Operacao desconhecida: " + operacao);
        return 1;
}
Console.WriteLine(resposta);
return 0;

static T Le<T>(string arquivo)
{
    using FileStream fs = File.OpenRead(arquivo);
    return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
}
