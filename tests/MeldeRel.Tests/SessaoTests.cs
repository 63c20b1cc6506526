/*
 * Drives the session state machine and the heartbeat monitor with a bench clock that only advances
 * when told. This lets each time limit be hit exactly at its boundary and one millisecond past it.
 * The session tests follow pairing, code validation, reconnection within a window and code expiry
 * through Tique. The monitor tests cover send timing, silence detection, echo replies and the
 * closed channel.
 */
using MeldeRel.Core.Entrada;
using MeldeRel.Core.Protocolo;
using MeldeRel.Core.Sessao;

namespace MeldeRel.Tests;

public sealed class MaquinaDeSessaoTests
{
    private readonly RelogioDeBancada _relogio = new(new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero));

    /// <summary>
    /// Reaches Conectado by the only order the machine accepts here: start pairing, receive a valid
    /// code, then redeem it.
    /// </summary>
    private MaquinaDeSessao Conectada()
    {
        var maquina = new MaquinaDeSessao(_relogio);
        maquina.IniciarPareamento();
        maquina.CodigoRecebido("123456789", _relogio.Agora.AddMinutes(10));
        maquina.Resgatada("sessao-1", "token-1", CapacidadesVigentes.Nenhuma);
        return maquina;
    }

    [Fact]
    public void PareiaDeOciosoAteConectado()
    {
        var maquina = new MaquinaDeSessao(_relogio);
        var estados = new List<EstadoDaSessao>();
        // EstadoMudou reports only transitions, so the initial Ocioso never appears. After
        // redemption the pairing code is cleared.
        maquina.EstadoMudou += (_, estado) => estados.Add(estado);
        Assert.Equal(EstadoDaSessao.Ocioso, maquina.Estado);

        maquina.IniciarPareamento();
        maquina.CodigoRecebido("123456789", _relogio.Agora.AddMinutes(10));
        maquina.Resgatada("sessao-1", "token-1", CapacidadesVigentes.Nenhuma);

        Assert.Equal([EstadoDaSessao.Pareando, EstadoDaSessao.Aguardando, EstadoDaSessao.Conectado], estados);
        Assert.Equal("sessao-1", maquina.SessionId);
        Assert.Null(maquina.Codigo);
    }

    [Fact]
    public void CodigoForaDoContratoFicaEmPareandoSemCodigo()
    {
        var maquina = new MaquinaDeSessao(_relogio);
        maquina.IniciarPareamento();

        // A nine-character code containing a letter is rejected before any change: the state stays
        // Pareando and no code is stored.
        Assert.Throws<ArgumentException>(() => maquina.CodigoRecebido("12345678a", _relogio.Agora.AddMinutes(10)));

        Assert.Equal(EstadoDaSessao.Pareando, maquina.Estado);
        Assert.Null(maquina.Codigo);
    }

    [Fact]
    public void VoltaDentroDe90sRetomaADepoisEncerraComoAgentGone()
    {
        var maquina = Conectada();

        // Returning exactly at JanelaDeReconexao still resumes the same session and counts one
        // reconnection.
        maquina.TransporteCaiu();
        _relogio.Avancar(MaquinaDeSessao.JanelaDeReconexao);
        Assert.True(maquina.TransporteVoltou());
        Assert.Equal("sessao-1", maquina.SessionId);
        Assert.Equal(1, maquina.Reconexoes);

        maquina.TransporteCaiu();
        // One millisecond past the window, the return is refused and the session ends as
        // agent_gone.
        _relogio.Avancar(MaquinaDeSessao.JanelaDeReconexao + TimeSpan.FromMilliseconds(1));
        Assert.False(maquina.TransporteVoltou());
        Assert.Equal(EstadoDaSessao.Encerrado, maquina.Estado);
        Assert.Equal("agent_gone", maquina.MotivoDoEncerramento);
    }

    [Fact]
    public void TiqueEncerraCodigoNaoResgatadoNaExpiracao()
    {
        var maquina = new MaquinaDeSessao(_relogio);
        maquina.IniciarPareamento();
        maquina.CodigoRecebido("123456789", _relogio.Agora.AddMinutes(10));

        // Expiry is only checked when Tique runs. One millisecond early it stays Aguardando, and
        // at exactly the expiry instant it ends as code_expired.
        _relogio.Avancar(TimeSpan.FromMinutes(10) - TimeSpan.FromMilliseconds(1));
        maquina.Tique();
        Assert.Equal(EstadoDaSessao.Aguardando, maquina.Estado);

        _relogio.Avancar(TimeSpan.FromMilliseconds(1));
        maquina.Tique();
        Assert.Equal(EstadoDaSessao.Encerrado, maquina.Estado);
        Assert.Equal("code_expired", maquina.MotivoDoEncerramento);
    }
}

public sealed class MonitorDeBatimentoTests
{
    private readonly RelogioDeBancada _relogio = new(new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero));

    [Fact]
    public void PrimeiroEnvioNaHoraEOProximoApos5s()
    {
        // Opening the channel makes the first send due at once. After Enviar, the next send is due
        // exactly one Intervalo later, not a millisecond sooner.
        var monitor = new MonitorDeBatimento(_relogio);
        monitor.CanalAbriu();
        Assert.True(monitor.PrecisaEnviar);

        monitor.Enviar();
        _relogio.Avancar(MonitorDeBatimento.Intervalo - TimeSpan.FromMilliseconds(1));
        Assert.False(monitor.PrecisaEnviar);
        _relogio.Avancar(TimeSpan.FromMilliseconds(1));
        Assert.True(monitor.PrecisaEnviar);
    }

    [Fact]
    public void QuinzeSegundosDeSilencioSaoTresPerdidos()
    {
        // Silence is judged from the channel opening. At exactly Silencio the monitor reports too
        // much silence and counts three missed beats.
        var monitor = new MonitorDeBatimento(_relogio);
        monitor.CanalAbriu();
        _relogio.Avancar(MonitorDeBatimento.Silencio - TimeSpan.FromMilliseconds(1));
        Assert.False(monitor.SilencioDemais);

        _relogio.Avancar(TimeSpan.FromMilliseconds(1));
        Assert.True(monitor.SilencioDemais);
        Assert.Equal(3, monitor.PerdidosSeguidos);
    }

    [Fact]
    public void ResponderEcoaOTsDoParEContaComoOuvir()
    {
        var monitor = new MonitorDeBatimento(_relogio);
        monitor.CanalAbriu();
        _relogio.Avancar(TimeSpan.FromSeconds(14));

        // Replying echoes the peer's Ts and counts as hearing from it. 28 s after opening it is
        // only 14 s since the reply, so there is no silence.
        var resposta = monitor.Responder(new MensagemDeBatimento(42));

        Assert.Equal(42, resposta.Ts);
        _relogio.Avancar(TimeSpan.FromSeconds(14));
        Assert.False(monitor.SilencioDemais);
    }

    [Fact]
    public void ComOCanalFechadoNadaEDevidoNemSilencioso()
    {
        // Before the channel opens and after it closes, no send is due and no silence or missed
        // beats are reported, even after a minute.
        var monitor = new MonitorDeBatimento(_relogio);
        Assert.False(monitor.PrecisaEnviar);

        monitor.CanalAbriu();
        monitor.CanalFechou();
        _relogio.Avancar(TimeSpan.FromMinutes(1));

        Assert.False(monitor.PrecisaEnviar);
        Assert.False(monitor.SilencioDemais);
        Assert.Equal(0, monitor.PerdidosSeguidos);
    }
}
