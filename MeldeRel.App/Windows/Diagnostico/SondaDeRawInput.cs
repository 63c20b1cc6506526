/*
 * Tests the local-activity detector with two cursor moves near the primary screen's centre. The
 * first move goes through the injector that warns the detector and must leave its count unchanged.
 * The second goes through a plain injector and must raise the count. Each move is followed by a
 * wait for the raw input to reach the window.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeldeRel.Core.Diagnostico;
using MeldeRel.Core.Entrada;

namespace MeldeRel.Windows.Diagnostico;

/// <summary>
/// Confere o detector de atividade local: o movimento avisado é do agente, o cru conta como o dono.
/// </summary>
public sealed class SondaDeRawInput : ISondaDeDiagnostico
{
    private readonly MonitoresWindows _monitores;
    private readonly DetectorDeAtividadeLocalWindows _detector;
    private readonly IInjetorDeEntrada _comAviso;
    private readonly IInjetorDeEntrada _cru;

    public SondaDeRawInput(MonitoresWindows monitores, DetectorDeAtividadeLocalWindows detector, IInjetorDeEntrada comAviso, IInjetorDeEntrada cru)
    {
        _monitores = monitores;
        _detector = detector;
        _comAviso = comAviso;
        _cru = cru;
    }

    public string Nome => "Entrada local (Raw Input)";

    public ItemDeDiagnostico Item => ItemDeDiagnostico.EntradaLocal;

    public async Task<ResultadoDoItem> ExecutarAsync(RelatorioDeDiagnostico relatorio, CancellationToken cancelamento)
    {
        // Without raw-input registration nothing can be counted, so the probe fails at once and
        // reports the reason stored by Iniciar.
        if (!_detector.Registrado)
        {
            relatorio.Linha("Entrada crua não registrada: " + _detector.MotivoDeNaoRegistrar);
            return ResultadoDoItem.NaoFunciona;
        }
        var volta = Cursor.Position;
        var centro = MonitoresWindows.Centro(_monitores.Principal.Bounds);

        int antes = _detector.AtividadesLocais;
        _comAviso.MoverPara(centro.X, centro.Y);
        // Espera o WM_INPUT chegar à janela.
        await Task.Delay(200, cancelamento).ConfigureAwait(false);
        // The warned move is checked for equality because it should consume one pending warning
        // instead of adding to the count.
        bool avisadaIgnorada = _detector.AtividadesLocais == antes;
        relatorio.Linha("Movimento avisado do agente " + (avisadaIgnorada ? "não contou como atividade local" : "CONTOU como atividade local"));

        antes = _detector.AtividadesLocais;
        // The 10-pixel offset sends this move to a different point from where the first one left
        // the cursor.
        _cru.MoverPara(centro.X + 10, centro.Y + 10);
        await Task.Delay(200, cancelamento).ConfigureAwait(false);
        bool cruContado = _detector.AtividadesLocais > antes;
        relatorio.Linha("Movimento sem aviso " + (cruContado ? "contou como atividade local" : "NÃO contou como atividade local"));

        // The return trip goes through the warning injector, so restoring the cursor is not itself
        // counted as the owner's activity.
        _comAviso.MoverPara(volta.X, volta.Y);
        return avisadaIgnorada && cruContado ? ResultadoDoItem.Funciona : ResultadoDoItem.NaoFunciona;
    }
}
