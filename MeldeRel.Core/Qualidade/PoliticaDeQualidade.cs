namespace MeldeRel.Core.Qualidade;

using System;
using System.Collections.Generic;
using System.Linq;

// O degrau que o modo declara. Nada mede; quem avalia e a politica.
public sealed record DegrauDeQualidade(int Fps, int KbpsAlvo, int LarguraMaxima) // 0 = resolucao nativa
{
    /// <summary>
    /// LarguraMaxima 0 means native width, so only a nonzero value reduces resolution.
    /// </summary>
    public bool ReduzResolucao => LarguraMaxima != PoliticaDeQualidade.LarguraNativa;
}

// O que chega da estatistica a cada periodo. A PoliticaDeQualidade e quem le.
public sealed record AmostraDeQualidade(
    double RttMs,
    double PerdaPercentual,
    int KbpsEfetivo,
    int QuadrosDescartados,
    double JitterMs = 0);

public sealed record DecisaoDeQualidade(
    int IndiceAnterior,
    int Indice,
    DegrauDeQualidade Degrau,
    string Motivo)
{
    /// <summary>
    /// A higher index is a worse step, so an increase is a degradation.
    /// </summary>
    public bool Degradou => Indice > IndiceAnterior;
    public bool Recuperou => Indice < IndiceAnterior;
}

// Quem decide, passo a passo e sem tempo: nada marca, nada dorme, nada escreve no
// log. Quem fala com o transporte, com o canal e com o relogio e o host, e chama
// Avaliar de novo na volta do relogio ou na chegada da estatistica.
//
// O modo declarado escolhe o degrau inicial.
//
// Unidade de perda e de RTT: percentual e milissegundo.
public sealed class PoliticaDeQualidade
{
    // Unidade do degrau: resolucao de largura maxima. 0 = nativa.
    public const int LarguraNativa = 0;
    public const int LarguraMinima = 1280; // 720p

    public const double LimitePerdaPercentual = 3;
    public const double LimiteRttMs = 300;

    // Se o encoder passa do orcamento do degrau, na media da janela, o degrau
    // e insustentavel. Com folga, para ruido de medicao nao virar degrau.
    private const double FolgaSobreOOrcamento = 1.2;
    /// <summary>
    /// Two consecutive clean periods per step up. The counter restarts after each climb.
    /// </summary>
    private const int PeriodosLimposParaSubir = 2;

    // A banda do encoder acompanha o cliente com atraso, e a medicao entra com
    // ruido. Juntas, trocar de degrau dentro da mesma observacao faz a politica
    // perseguir o proprio rastro. A janela avalia pela media do recente.
    private const int LeiturasNaJanelaDeBanda = 3;

    private int _periodosLimpos;
    private readonly Queue<int> _bandaRecente = new();

    public PoliticaDeQualidade(string modo = "auto")
    {
        Modo = Validar(modo);
        Indice = IndiceInicialDoModo(Modo);
    }

    public string Modo { get; private set; }

    public int Indice { get; private set; }

    public DegrauDeQualidade Degrau => Escada[Indice];

    public int PeriodosLimposSeguidos => _periodosLimpos;

    // Media de kbps da observacao recente. Sem observacao, e 0.
    public int BandaMediaDaJanela => _bandaRecente.Count == 0
        ? 0
        : (int)Math.Round(_bandaRecente.Average());

    // Degrau mais alto que o modo deixa a escada alcancar: 0 fora do economico; no economico, o degrau inicial dele.
    public int MelhorIndicePermitido => Modo == "economy" ? IndiceInicialDoModo(Modo) : 0;

    public void MudarModo(string modo)
    {
        Modo = Validar(modo);
        _periodosLimpos = 0;
        _bandaRecente.Clear();
        // quality jumps to the top. economy pulls a better step down to its ceiling. auto keeps
        // the current step. Old readings and clean counts never carry over.
        int melhor = MelhorIndicePermitido;
        if (Modo == "quality")
        {
            Indice = 0;
        }
        else if (Indice < melhor)
        {
            Indice = melhor;
        }
    }

    // A escada, do melhor degrau ao piso.
    public static readonly IReadOnlyList<DegrauDeQualidade> Escada =
    [
        new DegrauDeQualidade(8, 2500, LarguraNativa),
        new DegrauDeQualidade(4, 2500, LarguraNativa),
        new DegrauDeQualidade(2, 2500, LarguraNativa),
        new DegrauDeQualidade(2, 1200, LarguraNativa),
        new DegrauDeQualidade(2, 600, LarguraNativa),
        new DegrauDeQualidade(2, 600, LarguraMinima), // 720p a 2 fps, o piso
    ];

    /// <summary>
    /// Indice do primeiro degrau que reduz a resolucao, sem chumbar o numero.
    /// A escada carrega os degraus.
    /// </summary>
    public static int PrimeiroDegrauComResolucaoReduzida =>
        Escada
            .Select((d, i) => (Degrau: d, Indice: i))
            .First(p => p.Degrau.ReduzResolucao)
            .Indice;

    public DecisaoDeQualidade Avaliar(AmostraDeQualidade amostra)
    {
        ArgumentNullException.ThrowIfNull(amostra);
        int anterior = Indice;
        // Recorded before the check, so the current reading is part of the average Sujo compares.
        Lembrar(amostra.KbpsEfetivo);

        // Quem declarou qualidade mora na melhor, mesmo quando a rede engasga.
        if (Modo == "quality")
        {
            // Clean periods are still counted, but the step never moves in this mode.
            _periodosLimpos = Sujo(amostra) is null ? _periodosLimpos + 1 : 0;
            return new DecisaoDeQualidade(anterior, Indice, Degrau, "fixado");
        }

        string? motivo = Sujo(amostra);
        if (motivo is not null)
        {
            _periodosLimpos = 0;
            if (Indice >= Escada.Count - 1)
            {
                return new DecisaoDeQualidade(anterior, Indice, Degrau, "piso");
            }
            Indice++;
            // Clearing keeps the old step's bandwidth from judging the new one. The next check
            // averages a single reading.
            _bandaRecente.Clear();
            return new DecisaoDeQualidade(anterior, Indice, Degrau, motivo);
        }

        _periodosLimpos++;
        if (_periodosLimpos >= PeriodosLimposParaSubir && Indice > MelhorIndicePermitido)
        {
            _periodosLimpos = 0;
            Indice--;
            _bandaRecente.Clear();
            return new DecisaoDeQualidade(anterior, Indice, Degrau, "recuperacao");
        }
        return new DecisaoDeQualidade(anterior, Indice, Degrau, "estavel");
    }

    private string? Sujo(AmostraDeQualidade a)
    {
        // The first matching reason wins: loss, then RTT, then any dropped frame, then bitrate.
        // Limits are strict, so exactly 3% loss or 300 ms is clean.
        if (a.PerdaPercentual > LimitePerdaPercentual)
        {
            return "perda";
        }
        if (a.RttMs > LimiteRttMs)
        {
            return "rtt";
        }
        if (a.QuadrosDescartados > 0)
        {
            return "quadros_descartados";
        }
        // Example at step 3 (1200 kbps): the limit is 1440. Readings 1500, 1400 and 1500 average
        // 1467, so the step degrades.
        if (BandaMediaDaJanela > Degrau.KbpsAlvo * FolgaSobreOOrcamento)
        {
            return "bitrate";
        }
        return null;
    }

    private void Lembrar(int kbps)
    {
        // Negative readings count as zero. Only the latest three are kept.
        _bandaRecente.Enqueue(kbps < 0 ? 0 : kbps);
        while (_bandaRecente.Count > LeiturasNaJanelaDeBanda)
        {
            _bandaRecente.Dequeue();
        }
    }

    private static int IndiceInicialDoModo(string modo) =>
        modo == "economy" ? 2 : 0;

    private static string Validar(string modo)
    {
        return modo is "auto" or "quality" or "economy"
            ? modo
            : throw new ArgumentOutOfRangeException(nameof(modo), modo, "Modo fora do contrato.");
    }
}
