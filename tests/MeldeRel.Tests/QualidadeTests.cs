/*
 * Tests PoliticaDeQualidade, which keeps an index into a step ladder (Escada) and moves it after
 * each sampled period. Avaliar checks reasons in a fixed priority order (perda, rtt,
 * quadros_descartados, bitrate), otherwise answering estavel. Each bad period moves down one step,
 * and clean periods recover one step at a time. The modes auto, quality and economy change the
 * starting step and the limits.
 */
using MeldeRel.Core.Qualidade;

namespace MeldeRel.Tests;

public sealed class PoliticaDeQualidadeTests
{
    /// <summary>
    /// Baseline sample that trips no reason. Degraded samples are derived from it with `with` so
    /// only one field changes.
    /// </summary>
    private static readonly AmostraDeQualidade Limpa = new(RttMs: 50, PerdaPercentual: 0, KbpsEfetivo: 1000, QuadrosDescartados: 0);

    [Fact]
    public void OPrimeiroMotivoQueBateVence()
    {
        string Motivo(AmostraDeQualidade amostra) => new PoliticaDeQualidade().Avaliar(amostra).Motivo;

        // Boundaries as traced here: a loss of 5 trips while 3 does not, an rtt of 900 trips while
        // 300 does not, any dropped frames trip, and a kbps of 3001 trips while 3000 does not. The
        // first match in priority order decides the reason.
        Assert.Equal("perda", Motivo(new(RttMs: 900, PerdaPercentual: 5, KbpsEfetivo: 9000, QuadrosDescartados: 3)));
        Assert.Equal("rtt", Motivo(new(RttMs: 900, PerdaPercentual: 3, KbpsEfetivo: 9000, QuadrosDescartados: 3)));
        Assert.Equal("quadros_descartados", Motivo(new(RttMs: 300, PerdaPercentual: 0, KbpsEfetivo: 9000, QuadrosDescartados: 3)));
        Assert.Equal("bitrate", Motivo(new(RttMs: 300, PerdaPercentual: 0, KbpsEfetivo: 3001, QuadrosDescartados: 0)));
        Assert.Equal("estavel", Motivo(new(RttMs: 300, PerdaPercentual: 3, KbpsEfetivo: 3000, QuadrosDescartados: 0)));
    }

    [Fact]
    public void DoisPeriodosLimposSobemUmDegrau()
    {
        var politica = new PoliticaDeQualidade();
        // Each lossy period lowers quality by one step, so two of them take the index from 0 to 2.
        politica.Avaliar(Limpa with { PerdaPercentual = 10 });
        politica.Avaliar(Limpa with { PerdaPercentual = 10 });
        Assert.Equal(2, politica.Indice);

        // The first clean period only counts toward recovery. The second climbs one step, reports
        // Recuperou and resets the clean counter to zero.
        Assert.Equal("estavel", politica.Avaliar(Limpa).Motivo);
        var decisao = politica.Avaliar(Limpa);

        Assert.Equal("recuperacao", decisao.Motivo);
        Assert.True(decisao.Recuperou);
        Assert.Equal(1, politica.Indice);
        Assert.Equal(0, politica.PeriodosLimposSeguidos);
    }

    [Fact]
    public void OPisoSeguraNoUltimoDegrau()
    {
        var politica = new PoliticaDeQualidade();
        // Count - 1 bad periods reach the last step. One more answers piso and leaves the index
        // there, where resolution is reduced.
        for (int i = 0; i < PoliticaDeQualidade.Escada.Count - 1; i++)
        {
            politica.Avaliar(Limpa with { RttMs = 900 });
        }

        var decisao = politica.Avaliar(Limpa with { RttMs = 900 });

        Assert.Equal("piso", decisao.Motivo);
        Assert.Equal(PoliticaDeQualidade.Escada.Count - 1, politica.Indice);
        Assert.True(politica.Degrau.ReduzResolucao);
    }

    [Fact]
    public void QualityNuncaMexe()
    {
        // Quality mode pins the index at 0 and answers fixado even at 50% loss.
        var politica = new PoliticaDeQualidade("quality");

        var decisao = politica.Avaliar(Limpa with { PerdaPercentual = 50 });

        Assert.Equal("fixado", decisao.Motivo);
        Assert.Equal(0, politica.Indice);
    }

    [Fact]
    public void EconomyComecaNoDegrau2ENaoSobeAlemDele()
    {
        // Economy starts at step 2, and two clean periods that would recover in auto stay estavel,
        // so 2 is its ceiling.
        var politica = new PoliticaDeQualidade("economy");
        Assert.Equal(2, politica.Indice);

        politica.Avaliar(Limpa);
        var decisao = politica.Avaliar(Limpa);

        Assert.Equal("estavel", decisao.Motivo);
        Assert.Equal(2, politica.Indice);
    }

    [Fact]
    public void MudarModo()
    {
        var politica = new PoliticaDeQualidade();
        // One lossy period leaves the index at 1. Switching to auto keeps it, economy forces step
        // 2 and zeroes the window's average bandwidth, quality returns to 0, and an unknown mode
        // throws.
        politica.Avaliar(Limpa with { PerdaPercentual = 10 });
        politica.MudarModo("auto");
        Assert.Equal(1, politica.Indice);

        politica.MudarModo("economy");
        Assert.Equal(2, politica.Indice);
        Assert.Equal(0, politica.BandaMediaDaJanela);

        politica.MudarModo("quality");
        Assert.Equal(0, politica.Indice);

        Assert.Throws<ArgumentOutOfRangeException>(() => politica.MudarModo("turbo"));
    }
}
