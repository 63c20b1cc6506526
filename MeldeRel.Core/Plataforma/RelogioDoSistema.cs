using MeldeRel.Core.Entrada;

namespace MeldeRel.Core.Plataforma;

/// <summary>O relógio da máquina, na hora local.</summary>
public sealed class RelogioDoSistema : IRelogio
{
    public static RelogioDoSistema Instancia { get; } = new();

    private RelogioDoSistema()
    {
    }

    public DateTimeOffset Agora => DateTimeOffset.Now;
}
