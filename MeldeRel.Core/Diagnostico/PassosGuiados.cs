/*
 * Describes manual steps that a technician performs and confirms, each tied to a diagnostic item,
 * and turns the technician's answer into a report line.
 */
namespace MeldeRel.Core.Diagnostico;

/// <summary>Um passo que só uma pessoa confirma: o que fazer, o que observar e a que item responde.</summary>
public sealed record PassoGuiado(string Titulo, ItemDeDiagnostico Item, string OQueFazer, string OQueObservar)
{
    /// <summary>
    /// Any answer other than Funciona or NaoFunciona, including NaoTestado, falls to the last arm
    /// and reads as not tested.
    /// </summary>
    public string LinhaDeResposta(ResultadoDoItem resposta) => resposta switch
    {
        ResultadoDoItem.Funciona => "Técnico: funciona (viu acontecer).",
        ResultadoDoItem.NaoFunciona => "Técnico: NÃO FUNCIONA (não aconteceu).",
        _ => "Técnico: não testado.",
    };
}

public static class PassosGuiados
{
    /// <summary>
    /// A fixed list in this order. The first step refers to the automated run started by button 1,
    /// and the second asks for that run to be repeated.
    /// </summary>
    public static IReadOnlyList<PassoGuiado> Todos { get; } =
    [
        new("Cursor em todos os monitores", ItemDeDiagnostico.Geometria,
            "rode os testes automáticos (botão 1) sem tocar no mouse.",
            "o cursor andou sozinho pelos cantos e pelo centro de cada monitor."),
        new("Cursor devolvido", ItemDeDiagnostico.InjecaoDeEntrada,
            "anote onde está o cursor e rode os testes automáticos de novo.",
            "no fim da rodada o cursor voltou para onde estava."),
        new("Teclado ABNT2 em outro programa", ItemDeDiagnostico.TecladoAbnt2,
            "abra o Bloco de Notas e digite: ç Ç á à â ã é ê í ó ô õ ú ü / ? ; :",
            "cada tecla deu o caractere que está impresso nela."),
        new("Início automático", ItemDeDiagnostico.ServicoEAutoInicio,
            "saia da conta do Windows e entre de novo.",
            "o agente abriu sozinho, sem ninguém clicar nele."),
    ];
}
