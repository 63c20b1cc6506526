/*
 * Logs the culture and layout name of each installed input language, and passes if any layout name
 * contains ABNT2, ignoring case.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeldeRel.Core.Diagnostico;

namespace MeldeRel.Windows.Diagnostico;

/// <summary>Lista os idiomas de entrada instalados e procura o layout brasileiro ABNT2.</summary>
public sealed class SondaDeTecladoAbnt2 : ISondaDeDiagnostico
{
    public string Nome => "Teclado ABNT2";

    public ItemDeDiagnostico Item => ItemDeDiagnostico.TecladoAbnt2;

    public Task<ResultadoDoItem> ExecutarAsync(RelatorioDeDiagnostico relatorio, CancellationToken cancelamento)
    {
        bool abnt2 = false;
        foreach (InputLanguage idioma in InputLanguage.InstalledInputLanguages)
        {
            relatorio.Linha($"Idioma de entrada: {idioma.Culture.Name} — {idioma.LayoutName}");
            // |= keeps a match once it is found, while every remaining language is still listed.
            abnt2 |= idioma.LayoutName.IndexOf("ABNT2", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        return Task.FromResult(abnt2 ? ResultadoDoItem.Funciona : ResultadoDoItem.NaoFunciona);
    }
}
