/*
 * Searches the registry for anything that launches this executable. It looks first at the Run key
 * under the current user and under the local machine, then at every service's ImagePath. Each hit
 * gets a line, and each place with no hit gets a "nothing runs" line. One hit anywhere makes the
 * item Funciona.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeldeRel.Core.Diagnostico;
using Microsoft.Win32;

namespace MeldeRel.Windows.Diagnostico;

/// <summary>Procura um serviço ou uma entrada de início automático que rode este executável.</summary>
public sealed class SondaDeServicoEAutoInicio : ISondaDeDiagnostico
{
    private const string ChaveRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ChaveServicos = @"SYSTEM\CurrentControlSet\Services";

    public string Nome => "Serviço e início automático";

    public ItemDeDiagnostico Item => ItemDeDiagnostico.ServicoEAutoInicio;

    /// No Mono o processo é o próprio mono; o caminho é o do .exe que ele roda.
    public static string CaminhoDoExecutavel() => Application.ExecutablePath;

    public Task<ResultadoDoItem> ExecutarAsync(RelatorioDeDiagnostico relatorio, CancellationToken cancelamento)
    {
        string caminho = CaminhoDoExecutavel();
        int achados = 0;
        foreach (var raiz in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            // A missing Run key gives null, which the loop below treats as an empty list of value
            // names.
            using var run = raiz.OpenSubKey(ChaveRun);
            // antes records the count before this hive, so the "nada roda" line is decided
            // separately for each hive.
            int antes = achados;
            foreach (var nome in run?.GetValueNames() ?? [])
            {
                if (Roda(run!.GetValue(nome), caminho))
                {
                    relatorio.Linha($"Início automático: {raiz.Name}\\{ChaveRun} → {nome}");
                    achados++;
                }
            }
            if (achados == antes)
            {
                relatorio.Linha($"{raiz.Name}\\{ChaveRun}: nada roda {caminho}");
            }
        }

        using var servicos = Registry.LocalMachine.OpenSubKey(ChaveServicos);
        // entradas saves the Run total, so the "nenhum serviço" line depends only on service hits.
        int entradas = achados;
        foreach (var nome in servicos?.GetSubKeyNames() ?? [])
        {
            using var servico = servicos!.OpenSubKey(nome);
            // A service subkey that cannot be opened, or that has no ImagePath, yields null, which
            // Roda rejects.
            if (Roda(servico?.GetValue("ImagePath"), caminho))
            {
                relatorio.Linha("Serviço: " + nome);
                achados++;
            }
        }
        if (achados == entradas)
        {
            relatorio.Linha($"{Registry.LocalMachine.Name}\\{ChaveServicos}: nenhum serviço roda {caminho}");
        }
        return Task.FromResult(achados > 0 ? ResultadoDoItem.Funciona : ResultadoDoItem.NaoFunciona);
    }

    /// <summary>
    /// Uses a case-insensitive substring test, so quotes and trailing arguments still match. For
    /// example, "\"C:\\App\\agente.exe\" /min" contains C:\App\agente.exe.
    /// </summary>
    private static bool Roda(object? comando, string caminho) =>
        comando is string texto && texto.IndexOf(caminho, StringComparison.OrdinalIgnoreCase) >= 0;
}
