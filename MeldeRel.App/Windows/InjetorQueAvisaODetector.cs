using MeldeRel.Core.Entrada;

namespace MeldeRel.Windows;

/// <summary>Avisa o detector antes de cada injeção, para ela não contar como o dono mexendo.</summary>
public sealed class InjetorQueAvisaODetector : IInjetorDeEntrada
{
    private readonly IInjetorDeEntrada _interno;
    private readonly DetectorDeAtividadeLocalWindows _detector;

    public InjetorQueAvisaODetector(IInjetorDeEntrada interno, DetectorDeAtividadeLocalWindows detector)
    {
        _interno = interno;
        _detector = detector;
    }

    public int MoverPara(int x, int y)
    {
        _detector.AvisarInjecaoPropria();
        return _interno.MoverPara(x, y);
    }
}
