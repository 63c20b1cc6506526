using MeldeRel.Core.Entrada;

namespace MeldeRel.Core.Sessao;

/// <summary>
/// O lado que tem o SESSIONID (o senso comum diz que é o do cliente; aqui
/// nada cai disso — a simetria mora no fio). Quem chama injeta o relogio.
/// Por isso ela é teste de bancada e por isso não nomeia "suporte" nem "cliente".
/// </summary>
public sealed class MaquinaDeSessao
{
    /// <summary>Religar dentro disto devolve a mesma sessão; depois, sessão nova.</summary>
    public static readonly TimeSpan JanelaDeReconexao = TimeSpan.FromSeconds(90);

    private readonly IRelogio _relogio;
    /// <summary>
    /// Instant of the first drop. It is only set from Conectado, so a second drop while
    /// reconnecting does not restart the 90-second window.
    /// </summary>
    private DateTimeOffset? _quedaEm;

    public MaquinaDeSessao(IRelogio relogio)
    {
        _relogio = relogio;
        Capacidades = CapacidadesVigentes.Nenhuma;
    }

    public EstadoDaSessao Estado { get; private set; }
    public string? Codigo { get; private set; }
    public DateTimeOffset? CodigoExpiraEm { get; private set; }
    public string? SessionId { get; private set; }
    public string? TokenDoAgente { get; private set; }
    public CapacidadesVigentes Capacidades { get; private set; }
    public string? MotivoDoEncerramento { get; private set; }
    public int Reconexoes { get; private set; }

    /// Virou verdade numa reconexão: o servidor pode ter mudado o modo no meio.
    public bool PrecisaRelerCapacidades { get; private set; }

    public event EventHandler<EstadoDaSessao>? EstadoMudou;

    /// Fica ocioso e sai pedindo código. Quem abre o transporte é do serviço.
    public void IniciarPareamento()
    {
        Exigir(EstadoDaSessao.Ocioso);
        Ir(EstadoDaSessao.Pareando);
    }

    public void CodigoRecebido(string codigo, DateTimeOffset expiraEm)
    {
        Exigir(EstadoDaSessao.Pareando);
        // The code must be exactly nine characters, all digits. A throw leaves the state in
        // Pareando with no code stored.
        if (string.IsNullOrWhiteSpace(codigo) || codigo.Length is not 9 || !codigo.All(char.IsDigit))
        {
            throw new ArgumentException("O servidor devolveu um codigo fora do contrato (9 digitos).", nameof(codigo));
        }
        Codigo = codigo;
        CodigoExpiraEm = expiraEm;
        Ir(EstadoDaSessao.Aguardando);
    }

    public void Resgatada(string sessionId, string tokenDoAgente, CapacidadesVigentes capacidades)
    {
        Exigir(EstadoDaSessao.Aguardando);
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new ArgumentException("sessionId vazio.", nameof(sessionId));
        }
        if (string.IsNullOrWhiteSpace(tokenDoAgente))
        {
            throw new ArgumentException("agentToken vazio.", nameof(tokenDoAgente));
        }
        SessionId = sessionId;
        TokenDoAgente = tokenDoAgente;
        Capacidades = capacidades;
        // A redeemed code is spent, so it is cleared with its expiry and Tique can no longer
        // expire it.
        Codigo = null;
        CodigoExpiraEm = null;
        Ir(EstadoDaSessao.Conectado);
    }

    /// Chegou capacidade nova (capsChanged). O servidor manda de novo ao remarcar.
    public void CapacidadesAtualizadas(CapacidadesVigentes doServidor)
    {
        // Updates in any other state are dropped, so a closed session keeps Nenhuma.
        if (Estado is EstadoDaSessao.Conectado or EstadoDaSessao.Reconectando)
        {
            Capacidades = doServidor;
            PrecisaRelerCapacidades = false;
        }
    }

    public void TransporteCaiu()
    {
        // Only a live session starts the grace window. Repeated drops or a lost heartbeat after
        // the first change nothing.
        if (Estado != EstadoDaSessao.Conectado)
        {
            return;
        }
        _quedaEm = _relogio.Agora;
        Ir(EstadoDaSessao.Reconectando);
    }

    /// O batimento sumiu. Para a máquina é a mesma coisa que o canal fechar.
    public void BatimentoSumiu() => TransporteCaiu();

    /// Devolve a mesma sessão, ou avisa que ela morreu. O token vale.
    public bool TransporteVoltou()
    {
        if (Estado != EstadoDaSessao.Reconectando)
        {
            return false;
        }
        // The window is strict: coming back at exactly 90 s still reuses the session, and just
        // past it the session closes as agent_gone.
        if (EstourouAJanela(_relogio.Agora))
        {
            Encerrar("agent_gone");
            return false;
        }
        _quedaEm = null;
        // Counts only successful returns. SessionId is untouched, so the same session resumes.
        Reconexoes++;
        PrecisaRelerCapacidades = true;
        Ir(EstadoDaSessao.Conectado);
        return true;
    }

    /// A virada do relogio. Nao sabe ler o canal nem o servidor.
    public void Tique()
    {
        // Expiry is only noticed here or in TransporteVoltou. Between calls the state stays
        // Reconectando even past the window.
        if (Estado == EstadoDaSessao.Reconectando && EstourouAJanela(_relogio.Agora))
        {
            Encerrar("agent_gone");
            return;
        }
        if (Estado == EstadoDaSessao.Aguardando && CodigoExpiraEm is { } expira && _relogio.Agora >= expira)
        {
            Encerrar("code_expired");
        }
    }

    public void Encerrar(string motivo)
    {
        // A second close keeps the first reason and raises no event.
        if (Estado == EstadoDaSessao.Encerrado)
        {
            return;
        }
        // SessionId and Reconexoes survive the close. Only token, code, capabilities and the drop
        // instant are wiped.
        MotivoDoEncerramento = motivo;
        TokenDoAgente = null;
        Codigo = null;
        CodigoExpiraEm = null;
        Capacidades = CapacidadesVigentes.Nenhuma;
        PrecisaRelerCapacidades = false;
        _quedaEm = null;
        Ir(EstadoDaSessao.Encerrado);
    }

    /// <summary>
    /// Example: drop at t=10 s, now t=40 s gives 60 s left. Past 90 s it clamps to zero, never
    /// negative.
    /// </summary>
    public TimeSpan TempoRestanteDeReconexao =>
        Estado == EstadoDaSessao.Reconectando && _quedaEm is { } caiu
            ? Maior(JanelaDeReconexao - (_relogio.Agora - caiu), TimeSpan.Zero)
            : TimeSpan.Zero;

    private bool EstourouAJanela(DateTimeOffset agora) =>
        _quedaEm is { } caiu && agora - caiu > JanelaDeReconexao;

    private static TimeSpan Maior(TimeSpan a, TimeSpan b) => a > b ? a : b;

    private void Exigir(EstadoDaSessao esperado)
    {
        if (Estado != esperado)
        {
            throw new InvalidOperationException($"Transicao invalida: estava em {Estado}, esperava {esperado}.");
        }
    }

    private void Ir(EstadoDaSessao novo)
    {
        // Re-entering the current state raises no event.
        if (Estado == novo)
        {
            return;
        }
        Estado = novo;
        EstadoMudou?.Invoke(this, novo);
    }
}
