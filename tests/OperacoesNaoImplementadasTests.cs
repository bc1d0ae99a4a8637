/*
 * Checks that the three operations the town's service does not offer each answer with a
 * not-implemented ABRASF message under their own name, with ConsultarNfse answering as
 * ConsultarNfseFaixa. The requests are empty and the URL is blank, so a plug-in that read the
 * request or called the service would fail here.
 */
using nfsecomum;
using nfsetipos;
using plugins;
using Xunit;

public class OperacoesNaoImplementadasTests
{
    [Fact]
    public void CadaOperacaoNaoImplementadaRespondeComSuaPropriaResposta()
    {
        IPluginSolucao plugin = new plugin_sybetor();
        string sincrono = "", faixa = "", cancelar = "";

        plugin.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), "", null, 3, 1000, ref sincrono);
        plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), "", null, ref faixa);
        plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), "", null, ref cancelar);

        Assert.StartsWith("<EnviarLoteRpsSincronoResposta ", sincrono);
        Assert.Contains("Operação EnviarLoteRpsSincrono não implementada", sincrono);
        Assert.StartsWith("<ConsultarNfseFaixaResposta ", faixa);
        Assert.Contains("Operação ConsultarNfseFaixa não implementada", faixa);
        Assert.StartsWith("<CancelarNfseResposta ", cancelar);
        Assert.Contains("Operação CancelarNfse não implementada", cancelar);
    }
}
