namespace MeldeRel.Core.Sessao;

/// <summary>Ocioso é o valor padrão: toda máquina nova começa nele.</summary>
public enum EstadoDaSessao
{
    Ocioso,
    Pareando,
    Aguardando,
    Conectado,
    Reconectando,
    Encerrado,
}
