/*
 * Sends one absolute move to the primary screen's centre, waits 50 ms, reads Cursor.Position, logs
 * the accepted event count and where the cursor landed, and then moves the cursor back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeldeRel.Core.Diagnostico;
using MeldeRel.Core.Entrada;

namespace MeldeRel.Windows.Diagnostico;

/// <summary>Leva o cursor ao centro do monitor principal por SendInput e confere onde ele parou.</summary>
public sealed class SondaDeSendInput : ISondaDeDiagnostico
{
    private readonly MonitoresWindows _monitores;
    private readonly IInjetorDeEntrada _injetor;

    public SondaDeSendInput(MonitoresWindows monitores, IInjetorDeEntrada injetor)
    {
        _monitores = monitores;
        _injetor = injetor;
    }

    public string Nome => "Injeção de entrada (SendInput)";

    public ItemDeDiagnostico Item => ItemDeDiagnostico.InjecaoDeEntrada;

    public async Task<ResultadoDoItem> ExecutarAsync(RelatorioDeDiagnostico relatorio, CancellationToken cancelamento)
    {
        var volta = Cursor.Position;
        var alvo = MonitoresWindows.Centro(_monitores.Principal.Bounds);
        int aceitos = _injetor.MoverPara(alvo.X, alvo.Y);
        await Task.Delay(50, cancelamento).ConfigureAwait(false);
        var chegou = Cursor.Position;
        relatorio.Linha($"SendInput aceitou {aceitos} evento(s); alvo {alvo}, cursor em {chegou}");
        _injetor.MoverPara(volta.X, volta.Y);
        // Passes only when SendInput accepted exactly one event and the cursor sits on the exact
        // target pixel.
        return aceitos == 1 && chegou == alvo ? ResultadoDoItem.Funciona : ResultadoDoItem.NaoFunciona;
    }
}
