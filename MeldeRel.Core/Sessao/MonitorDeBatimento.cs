/*
 * Keeps, for one end, the last heartbeat received and sent, read against the injected clock, and
 * derives from them the missed-beat count, excessive silence and whether a beat is due. CanalAbriu
 * and CanalFechou reset both marks, Ouviu and Responder mark receipt, and Enviar marks a send.
 */
using MeldeRel.Core.Entrada;
using MeldeRel.Core.Protocolo;

namespace MeldeRel.Core.Sessao;

/// <summary>
/// Quem guarda a hora do ultimo batimento recebido e enviado. Cada ponta
/// tem o seu. Sem canal, nao ha hora.
/// </summary>
public sealed partial class MonitorDeBatimento
{
    public static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan Silencio = TimeSpan.FromSeconds(15);
    private readonly IRelogio _relogio;
    private DateTimeOffset? _ultimoRecebido;
    private DateTimeOffset? _ultimoEnviado;

    public MonitorDeBatimento(IRelogio relogio)
    {
        _relogio = relogio;
    }

    public TimeSpan DesdeOUltimoRecebido =>
        _ultimoRecebido is { } recebido ? _relogio.Agora - recebido : TimeSpan.Zero;

    /// <summary>
    /// Whole intervals elapsed, truncated: 12 s since the last beat over 5 s gives 2.
    /// </summary>
    public int PerdidosSeguidos =>
        Vigiando ? (int)(DesdeOUltimoRecebido.TotalSeconds / Intervalo.TotalSeconds) : 0;

    /// <summary>
    /// Fifteen seconds is three whole intervals.
    /// </summary>
    public bool SilencioDemais => Vigiando && DesdeOUltimoRecebido >= Silencio;

    public bool PrecisaEnviar =>
        Vigiando && (_ultimoEnviado is null || _relogio.Agora - _ultimoEnviado >= Intervalo);

    public void CanalAbriu()
    {
        // Opening counts as hearing, so silence is measured from the opening.
        _ultimoRecebido = _relogio.Agora;
        // With no send marked, PrecisaEnviar asks for one right away.
        _ultimoEnviado = null;
    }

    public void CanalFechou()
    {
        _ultimoRecebido = null;
        _ultimoEnviado = null;
    }

    public void Ouviu()
    {
        _ultimoRecebido = _relogio.Agora;
    }

    public MensagemDeBatimento Responder(MensagemDeBatimento recebido)
    {
        ArgumentNullException.ThrowIfNull(recebido);
        Ouviu();
        // Echoes the received timestamp.
        return new MensagemDeBatimento(recebido.Ts);
    }

    public MensagemDeBatimento Enviar()
    {
        _ultimoEnviado = _relogio.Agora;
        return new MensagemDeBatimento(_relogio.Agora.ToUnixTimeMilliseconds());
    }
}
