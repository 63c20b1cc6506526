/*
 * Runs the probes in the given order, writing a section header for each, then the result with the
 * elapsed milliseconds from the injected clock, and finally recording the result in the report.
 */
using MeldeRel.Core.Entrada;

namespace MeldeRel.Core.Diagnostico;

/// <summary>Roda as sondas em ordem. Uma sonda que lança não para a rodada; o cancelamento para.</summary>
public sealed class ExecutorDeDiagnostico
{
    private readonly IRelogio _relogio;

    public ExecutorDeDiagnostico(IRelogio relogio)
    {
        _relogio = relogio;
    }

    public async Task ExecutarAsync(IEnumerable<ISondaDeDiagnostico> sondas, RelatorioDeDiagnostico relatorio, CancellationToken cancelamento)
    {
        foreach (var sonda in sondas)
        {
            // Checked before each probe, so a cancel between probes stops the run without starting
            // the next one.
            cancelamento.ThrowIfCancellationRequested();
            relatorio.Secao(sonda.Nome);
            var inicio = _relogio.Agora;
            ResultadoDoItem resultado;
            // Any exception becomes NaoFunciona with its type and message logged. The one
            // exception is an OperationCanceledException while this token is cancelled, which
            // propagates and ends the run.
            try
            {
                resultado = await sonda.ExecutarAsync(relatorio, cancelamento).ConfigureAwait(false);
            }
            catch (Exception excecao) when (!(excecao is OperationCanceledException && cancelamento.IsCancellationRequested))
            {
                relatorio.Linha($"Erro: {excecao.GetType().Name}: {excecao.Message}");
                resultado = ResultadoDoItem.NaoFunciona;
            }
            relatorio.Linha($"Resultado: {resultado} em {(_relogio.Agora - inicio).TotalMilliseconds:0} ms");
            // Recorded under the probe's name, so the summary can show which probes reported each
            // item.
            relatorio.Registrar(sonda.Item, resultado, sonda.Nome);
        }
    }
}
