namespace MeldeRel.Core.Diagnostico;

/// <summary>Pelo que o diagnóstico responde, uma sonda por item.</summary>
public enum ItemDeDiagnostico
{
    CapturaDeTela,
    InjecaoDeEntrada,
    TecladoAbnt2,
    Geometria,
    EntradaLocal,
    ServicoEAutoInicio,
    Sessao,
    Batimento,
    Qualidade,
}

public enum ResultadoDoItem
{
    Funciona,
    NaoFunciona,
    NaoTestado,
}
