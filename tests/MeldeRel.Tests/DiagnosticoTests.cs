/*
 * Exercises the diagnostic executor and report against a bench clock that never moves on its own,
 * so timestamps in the report are fixed. The tests cover four cases: the core probes running on
 * their own, a throwing probe being recorded while the run continues, cancellation stopping the
 * run between probes, and the report's summary, full text and file name formats. Each report is
 * built with fixed version, machine and system strings so the header can be matched exactly.
 */
using MeldeRel.Core.Diagnostico;
using MeldeRel.Core.Entrada;

namespace MeldeRel.Tests;

public sealed class DiagnosticoTests
{
    private readonly RelogioDeBancada _relogio = new(new DateTimeOffset(2026, 12, 13, 15, 45, 0, TimeSpan.Zero));

    private RelatorioDeDiagnostico NovoRelatorio() => new(_relogio, "1.2.3", "MAQUINA", "Sistema X");

    /// <summary>
    /// Stub probe that always reports on CapturaDeTela. Because executar runs before
    /// Task.FromResult wraps its value, an exception from the delegate escapes ExecutarAsync
    /// synchronously rather than as a faulted task.
    /// </summary>
    private sealed class Sonda(Func<ResultadoDoItem> executar) : ISondaDeDiagnostico
    {
        public string Nome => "Sonda de teste";
        public ItemDeDiagnostico Item => ItemDeDiagnostico.CapturaDeTela;
        public Task<ResultadoDoItem> ExecutarAsync(RelatorioDeDiagnostico relatorio, CancellationToken cancelamento) => Task.FromResult(executar());
    }

    [Fact]
    public async Task RodadaAutomaticaDasSondasDoNucleo()
    {
        var relatorio = NovoRelatorio();

        await new ExecutorDeDiagnostico(_relogio).ExecutarAsync(SondasDoNucleo.Todas, relatorio, CancellationToken.None);

        // The summary has one line per ItemDeDiagnostico value, in a fixed item order. The three
        // core probes fill positions 6 to 8, and every earlier item stays not tested.
        var resumo = relatorio.Resumo().Split('\n');
        Assert.Equal(Enum.GetValues<ItemDeDiagnostico>().Length, resumo.Length);
        Assert.Equal("Sessao: funciona (Sessão (bancada))", resumo[6]);
        Assert.Equal("Batimento: funciona (Batimento (bancada))", resumo[7]);
        Assert.Equal("Qualidade: funciona (Qualidade (bancada))", resumo[8]);
        Assert.All(resumo[..6], linha => Assert.EndsWith(": não testado", linha));
        Assert.DoesNotContain("FALHOU", relatorio.Montar());
    }

    [Fact]
    public async Task SondaQueLancaNaoFuncionaEARodadaSegue()
    {
        var relatorio = NovoRelatorio();
        // The first probe throws and the second succeeds. Both report CapturaDeTela, and the
        // single failure still makes that item's summary line NÃO FUNCIONA.
        var sondas = new[] { new Sonda(() => throw new DllNotFoundException("user32.dll")), new Sonda(() => ResultadoDoItem.Funciona) };

        await new ExecutorDeDiagnostico(_relogio).ExecutarAsync(sondas, relatorio, CancellationToken.None);

        var texto = relatorio.Montar();
        Assert.Contains("Erro: DllNotFoundException: user32.dll", texto);
        Assert.Contains("Resultado: NaoFunciona", texto);
        Assert.Contains("Resultado: Funciona", texto);
        Assert.StartsWith("CapturaDeTela: NÃO FUNCIONA", relatorio.Resumo());
    }

    [Fact]
    public async Task CancelamentoParaARodada()
    {
        using var cancelamento = new CancellationTokenSource();
        var rodou = 0;
        // The first probe cancels the token and then returns normally. The executor must observe
        // the token before the second probe, so rodou stays at 1 and an OperationCanceledException
        // or subclass surfaces.
        var sondas = new[] { new Sonda(() => { cancelamento.Cancel(); rodou++; return ResultadoDoItem.Funciona; }), new Sonda(() => { rodou++; return ResultadoDoItem.Funciona; }) };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new ExecutorDeDiagnostico(_relogio).ExecutarAsync(sondas, NovoRelatorio(), cancelamento.Token));
        Assert.Equal(1, rodou);
    }

    [Fact]
    public void ResumoMontarENomeDeArquivo()
    {
        var relatorio = NovoRelatorio();
        relatorio.Secao("Primeira");
        relatorio.Linha("linha 1");
        // Geometria gets three results. A single NaoFunciona among them fails the whole item, and
        // the details are joined in registration order as (a, b, c).
        relatorio.Registrar(ItemDeDiagnostico.Geometria, ResultadoDoItem.Funciona, "a");
        relatorio.Registrar(ItemDeDiagnostico.Geometria, ResultadoDoItem.NaoFunciona, "b");
        relatorio.Registrar(ItemDeDiagnostico.Geometria, ResultadoDoItem.Funciona, "c");
        relatorio.Registrar(ItemDeDiagnostico.TecladoAbnt2, ResultadoDoItem.NaoTestado, "d");

        var resumo = relatorio.Resumo().Split('\n');
        Assert.Equal("Geometria: NÃO FUNCIONA (a, b, c)", resumo[3]);
        Assert.Equal("TecladoAbnt2: não testado (d)", resumo[2]);

        var texto = relatorio.Montar();
        // Header fields are separated by '\n', and the generation time comes from the clock,
        // formatted with a space before the offset.
        Assert.Contains("Versão do agente: 1.2.3\nMáquina: MAQUINA\nSistema: Sistema X\nGerado em: 2026-12-13 15:45:00 +00:00", texto);
        // Custom sections render as "== name ==" lines. A blank line separates them from the
        // Resumo section, and the summary closes the text.
        Assert.Contains("\n== Primeira ==\nlinha 1\n\n== Resumo ==\nCapturaDeTela: não testado", texto);
        Assert.EndsWith(resumo[^1], texto);

        // A local wall-clock time is converted to UTC before the call. The expected name keeps the
        // local digits, so NomeDeArquivo must bring the instant back to local time whatever the
        // machine's zone.
        var quandoLocal = new DateTimeOffset(new DateTime(2026, 12, 13, 15, 45, 7, DateTimeKind.Local));
        Assert.Equal("diagnostico-20261213-154507.txt", RelatorioDeDiagnostico.NomeDeArquivo(quandoLocal.ToUniversalTime()));
    }
}
