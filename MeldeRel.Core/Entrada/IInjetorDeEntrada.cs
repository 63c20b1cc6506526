namespace MeldeRel.Core.Entrada;

/// <summary>Move o cursor do sistema, em pixels absolutos da tela.</summary>
public interface IInjetorDeEntrada
{
    /// <returns>Quantos eventos o sistema aceitou.</returns>
    int MoverPara(int x, int y);
}
