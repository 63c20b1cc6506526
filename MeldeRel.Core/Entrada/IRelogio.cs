namespace MeldeRel.Core.Entrada;

/// <summary>De onde a máquina de sessão e o monitor de batimento leem a hora.</summary>
public interface IRelogio
{
    DateTimeOffset Agora { get; }
}
