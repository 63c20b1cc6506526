namespace MeldeRel.Core.Entrada;

/// <summary>Relógio de teste de bancada: a hora só anda quando alguém manda.</summary>
public sealed class RelogioDeBancada : IRelogio
{
    public RelogioDeBancada(DateTimeOffset inicio)
    {
        Agora = inicio;
    }

    public DateTimeOffset Agora { get; private set; }

    public void Avancar(TimeSpan quanto) => Agora += quanto;
}
