/*
 * Runs the diagnostic window on an STA thread, labelled with this assembly's version.
 */
using System;
using System.Windows.Forms;

namespace MeldeRel.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.Run(new JanelaDeDiagnostico(typeof(Program).Assembly.GetName().Version.ToString()));
    }
}
