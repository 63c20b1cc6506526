namespace MeldeRel.Core.Sessao;

/// <summary>O que o servidor deixa a sessão fazer.</summary>
[Flags]
public enum CapacidadesVigentes
{
    Nenhuma = 0,
}
