/*
 * Moves the cursor through the injector to five points on each screen and compares Cursor.Position
 * with each target. Every point is logged and each miss is marked FORA. The cursor is then sent
 * back to where it started, and a single miss makes the item NaoFunciona.
 */
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeldeRel.Core.Diagnostico;
using MeldeRel.Core.Entrada;

namespace MeldeRel.Windows.Diagnostico;

/// <summary>Leva o cursor aos quatro cantos e ao centro de cada monitor; escala e vários monitores erram aqui.</summary>
public sealed class SondaDeGeometria : ISondaDeDiagnostico
{
    private readonly MonitoresWindows _monitores;
    private readonly IInjetorDeEntrada _injetor;

    public SondaDeGeometria(MonitoresWindows monitores, IInjetorDeEntrada injetor)
    {
        _monitores = monitores;
        _injetor = injetor;
    }

    public string Nome => "Geometria dos monitores";

    public ItemDeDiagnostico Item => ItemDeDiagnostico.Geometria;

    public async Task<ResultadoDoItem> ExecutarAsync(RelatorioDeDiagnostico relatorio, CancellationToken cancelamento)
    {
        relatorio.Linha($"Área virtual: {_monitores.AreaVirtual}");
        var volta = Cursor.Position;
        bool todos = true;
        foreach (var tela in _monitores.Todos)
        {
            // Right and Bottom are exclusive, so Right-2 is one pixel inside the last column. For
            // bounds 0,0,1920x1080 the targets are (1,1), (1918,1), (1,1078), (1918,1078) and the
            // centre (960,540).
            var b = tela.Bounds;
            // Um pixel para dentro de cada canto.
            Point[] alvos =
            [
                new(b.Left + 1, b.Top + 1), new(b.Right - 2, b.Top + 1),
                new(b.Left + 1, b.Bottom - 2), new(b.Right - 2, b.Bottom - 2),
                MonitoresWindows.Centro(b),
            ];
            foreach (var alvo in alvos)
            {
                _injetor.MoverPara(alvo.X, alvo.Y);
                // The pause gives the move time to be applied before the position is read; a
                // cancellation throws here.
                await Task.Delay(50, cancelamento).ConfigureAwait(false);
                var chegou = Cursor.Position;
                relatorio.Linha($"{tela.DeviceName} alvo {alvo}: cursor em {chegou}" + (chegou == alvo ? "" : " — FORA"));
                todos &= chegou == alvo;
            }
        }
        _injetor.MoverPara(volta.X, volta.Y);
        return todos ? ResultadoDoItem.Funciona : ResultadoDoItem.NaoFunciona;
    }
}
