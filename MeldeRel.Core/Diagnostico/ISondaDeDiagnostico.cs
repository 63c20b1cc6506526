namespace MeldeRel.Core.Diagnostico;

/// <summary>Escreve no relatório uma linha por coisa que conferiu e devolve o que mediu.</summary>
public interface ISondaDeDiagnostico
{
    string Nome { get; }

    ItemDeDiagnostico Item { get; }

    Task<ResultadoDoItem> ExecutarAsync(RelatorioDeDiagnostico relatorio, CancellationToken cancelamento);
}
