namespace MeldeRel.Core.Protocolo;

/// <summary>O batimento no fio. Ts em milissegundos unix.</summary>
public sealed record MensagemDeBatimento(long Ts);
