/*
 * Collects report text and per-item results under one lock, so a background run can write while
 * the window reads. Probes append lines and sections, the executor records results, and Montar
 * joins a header, the body and a summary. Montar calls Resumo while already holding the lock; this
 * works because C# monitors are reentrant on the same thread.
 */
using System.Globalization;
using MeldeRel.Core.Entrada;

namespace MeldeRel.Core.Diagnostico;

/// <summary>
/// O relatório do diagnóstico. A rodada escreve de uma thread do pool enquanto a janela lê
/// Montar na dela, por isso tudo passa pela trava.
/// </summary>
public sealed class RelatorioDeDiagnostico
{
    private readonly object _trava = new();
    private readonly List<string> _corpo = [];
    /// <summary>
    /// Origem keeps who produced each result, so the summary can name every source for an item.
    /// </summary>
    private readonly List<(ItemDeDiagnostico Item, ResultadoDoItem Resultado, string Origem)> _registros = [];
    private readonly IRelogio _relogio;
    private readonly string _versaoDoAgente;
    private readonly string _maquina;
    private readonly string _sistema;

    public RelatorioDeDiagnostico(IRelogio relogio, string versaoDoAgente, string maquina, string sistema)
    {
        _relogio = relogio;
        _versaoDoAgente = versaoDoAgente;
        _maquina = maquina;
        _sistema = sistema;
    }

    public void Linha(string texto)
    {
        lock (_trava)
        {
            _corpo.Add(texto);
        }
    }

    public void Secao(string titulo)
    {
        lock (_trava)
        {
            // The blank line separates each section from the previous one in the output.
            _corpo.Add(string.Empty);
            _corpo.Add("== " + titulo + " ==");
        }
    }

    /// Guarda o resultado sem escrever linha: quem registra já escreveu a sua.
    public void Registrar(ItemDeDiagnostico item, ResultadoDoItem resultado, string origem)
    {
        lock (_trava)
        {
            _registros.Add((item, resultado, origem));
        }
    }

    /// Uma linha por item: um NaoFunciona vence, depois um Funciona; o resto é não testado.
    public string Resumo()
    {
        lock (_trava)
        {
            var linhas = new List<string>();
            // Walks every enum value, so an item that nobody registered still appears as não
            // testado.
            foreach (ItemDeDiagnostico item in Enum.GetValues(typeof(ItemDeDiagnostico)))
            {
                var doItem = _registros.Where(r => r.Item == item).ToList();
                string estado = doItem.Any(r => r.Resultado == ResultadoDoItem.NaoFunciona) ? "NÃO FUNCIONA"
                    : doItem.Any(r => r.Resultado == ResultadoDoItem.Funciona) ? "funciona"
                    : "não testado";
                // If Geometria was registered as Funciona by one source and NaoFunciona by
                // another, the line reads "Geometria: NÃO FUNCIONA (a, b)".
                string origens = doItem.Count == 0 ? string.Empty : " (" + string.Join(", ", doItem.Select(r => r.Origem)) + ")";
                linhas.Add($"{item}: {estado}{origens}");
            }
            return string.Join("\n", linhas);
        }
    }

    public string Montar()
    {
        lock (_trava)
        {
            // The header time is read when Montar runs, formatted with invariant culture and
            // including the UTC offset.
            var linhas = new List<string>
            {
                "MeldeRel — relatório de diagnóstico",
                "Versão do agente: " + _versaoDoAgente,
                "Máquina: " + _maquina,
                "Sistema: " + _sistema,
                "Gerado em: " + _relogio.Agora.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
            };
            linhas.AddRange(_corpo);
            linhas.Add(string.Empty);
            linhas.Add("== Resumo ==");
            linhas.Add(Resumo());
            return string.Join("\n", linhas);
        }
    }

    /// <summary>
    /// Uses local time at one-second resolution, so two reports made in the same second get the
    /// same name.
    /// </summary>
    public static string NomeDeArquivo(DateTimeOffset quando) =>
        "diagnostico-" + quando.LocalDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt";
}
