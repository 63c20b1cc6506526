/*
 * Packages three bench checks of core classes as diagnostic probes. Each check builds fresh
 * objects on a bench clock fixed at one instant, advances time by hand, and logs an ok or FALHOU
 * line per step through Conferir. Steps combine with & instead of &&, so every step still runs and
 * logs after an earlier failure. A probe returns Funciona only if all of its steps held.
 */
using MeldeRel.Core.Entrada;
using MeldeRel.Core.Protocolo;
using MeldeRel.Core.Qualidade;
using MeldeRel.Core.Sessao;

namespace MeldeRel.Core.Diagnostico;

/// <summary>
/// Testes de bancada das classes do núcleo, cada um no seu relógio de bancada. Funciona só se
/// cada passo se comportou como os comentários da classe dizem.
/// </summary>
public static class SondasDoNucleo
{
    /// <summary>
    /// A fixed start keeps the bench results independent of the real time.
    /// </summary>
    private static readonly DateTimeOffset Inicio = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// These probe instances are shared, but each run builds new objects inside its step method, so
    /// no state carries over between runs.
    /// </summary>
    public static IEnumerable<ISondaDeDiagnostico> Todas { get; } =
    [
        new SondaDeBancada("Sessão (bancada)", ItemDeDiagnostico.Sessao, Sessao),
        new SondaDeBancada("Batimento (bancada)", ItemDeDiagnostico.Batimento, Batimento),
        new SondaDeBancada("Qualidade (bancada)", ItemDeDiagnostico.Qualidade, Qualidade),
    ];

    private static bool Sessao(RelatorioDeDiagnostico relatorio)
    {
        var relogio = new RelogioDeBancada(Inicio);
        var maquina = new MaquinaDeSessao(relogio);
        maquina.IniciarPareamento();
        // The code expires ten minutes after the bench start.
        maquina.CodigoRecebido("123456789", relogio.Agora.AddMinutes(10));
        maquina.Resgatada("sessao-de-bancada", "token-de-bancada", CapacidadesVigentes.Nenhuma);
        bool ok = Conferir(relatorio, "pareamento com código de nove dígitos chega a Conectado", maquina.Estado == EstadoDaSessao.Conectado);

        maquina.TransporteCaiu();
        // Thirty seconds is expected to fall inside the reconnection window, so TransporteVoltou
        // must resume the same session and count exactly one reconnection.
        relogio.Avancar(TimeSpan.FromSeconds(30));
        ok &= Conferir(relatorio, "queda e volta 30 s depois retomam a mesma sessão",
            maquina.TransporteVoltou() && maquina.SessionId == "sessao-de-bancada" && maquina.Reconexoes == 1);

        maquina.TransporteCaiu();
        // The clock moves one second past JanelaDeReconexao. The session end is expected only once
        // Tique runs, which is why the check comes after that call.
        relogio.Avancar(MaquinaDeSessao.JanelaDeReconexao + TimeSpan.FromSeconds(1));
        maquina.Tique();
        return ok & Conferir(relatorio, "segunda queda além de 90 s termina em agent_gone no Tique",
            maquina.Estado == EstadoDaSessao.Encerrado && maquina.MotivoDoEncerramento == "agent_gone");
    }

    private static bool Batimento(RelatorioDeDiagnostico relatorio)
    {
        var relogio = new RelogioDeBancada(Inicio);
        var monitor = new MonitorDeBatimento(relogio);
        monitor.CanalAbriu();
        bool ok = Conferir(relatorio, "canal aberto: envio devido na hora", monitor.PrecisaEnviar);
        monitor.Enviar();
        ok &= Conferir(relatorio, "enviado: nada devido", !monitor.PrecisaEnviar);
        // Advancing Intervalo after a send should make a beat due again.
        relogio.Avancar(MonitorDeBatimento.Intervalo);
        ok &= Conferir(relatorio, "devido de novo após 5 s", monitor.PrecisaEnviar);
        // Adding Silencio minus Intervalo brings the total elapsed time since the send to exactly
        // Silencio.
        relogio.Avancar(MonitorDeBatimento.Silencio - MonitorDeBatimento.Intervalo);
        ok &= Conferir(relatorio, "15 s sem ouvir: silêncio demais e 3 perdidos", monitor.SilencioDemais && monitor.PerdidosSeguidos == 3);
        return ok & Conferir(relatorio, "Responder ecoa o Ts do par", monitor.Responder(new MensagemDeBatimento(1234)).Ts == 1234);
    }

    private static bool Qualidade(RelatorioDeDiagnostico relatorio)
    {
        var limpa = new AmostraDeQualidade(RttMs: 50, PerdaPercentual: 0, KbpsEfetivo: 1000, QuadrosDescartados: 0);
        var politica = new PoliticaDeQualidade();
        // with copies the clean sample and changes only the loss, to 10 %.
        var perda = politica.Avaliar(limpa with { PerdaPercentual = 10 });
        bool ok = Conferir(relatorio, "amostra com perda desce um degrau por perda", perda.Indice == 1 && perda.Motivo == "perda");
        // This first clean sample after the drop is deliberately left unchecked; the step expects
        // the second one to restore index 0.
        politica.Avaliar(limpa);
        ok &= Conferir(relatorio, "duas amostras limpas sobem de volta", politica.Avaliar(limpa).Indice == 0);

        var economia = new PoliticaDeQualidade("economy");
        economia.Avaliar(limpa);
        // Economy is evaluated twice with clean samples and must settle at its own
        // MelhorIndicePermitido.
        return ok & Conferir(relatorio, "economy fica no seu teto", economia.Avaliar(limpa).Indice == economia.MelhorIndicePermitido);
    }

    /// <summary>
    /// Logs the step and returns the verdict unchanged, so callers can fold it into their result.
    /// </summary>
    private static bool Conferir(RelatorioDeDiagnostico relatorio, string passo, bool comportouSe)
    {
        relatorio.Linha((comportouSe ? "ok: " : "FALHOU: ") + passo);
        return comportouSe;
    }

    /// <summary>
    /// Adapts a step method to ISondaDeDiagnostico under a given name and item.
    /// </summary>
    private sealed class SondaDeBancada : ISondaDeDiagnostico
    {
        private readonly Func<RelatorioDeDiagnostico, bool> _passos;

        public SondaDeBancada(string nome, ItemDeDiagnostico item, Func<RelatorioDeDiagnostico, bool> passos)
        {
            Nome = nome;
            Item = item;
            _passos = passos;
        }

        public string Nome { get; }

        public ItemDeDiagnostico Item { get; }

        /// <summary>
        /// Runs synchronously on the caller's thread and ignores the token. An exception thrown by
        /// a step reaches the executor, which logs it as NaoFunciona.
        /// </summary>
        public Task<ResultadoDoItem> ExecutarAsync(RelatorioDeDiagnostico relatorio, CancellationToken cancelamento) =>
            Task.FromResult(_passos(relatorio) ? ResultadoDoItem.Funciona : ResultadoDoItem.NaoFunciona);
    }
}
