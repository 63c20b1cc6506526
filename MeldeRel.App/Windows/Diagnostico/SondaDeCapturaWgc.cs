/*
 * Checks whether Windows.Graphics.Capture can build a capture item for each screen that Windows
 * Forms reports. The interop activation factory is obtained once, through RoGetActivationFactory
 * and an HSTRING class name. Each screen's centre is then mapped to a monitor handle, and the
 * factory is asked for an item, which is released at once if one comes back. One report line is
 * written per screen, and the factory's COM wrapper is released however the loop ends.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using MeldeRel.Core.Diagnostico;

namespace MeldeRel.Windows.Diagnostico;

/// <summary>Pede ao Windows.Graphics.Capture um item de captura para cada monitor.</summary>
public sealed class SondaDeCapturaWgc : ISondaDeDiagnostico
{
    private const string ClasseDoItem = "Windows.Graphics.Capture.GraphicsCaptureItem";
    /// <summary>
    /// With MONITOR_DEFAULTTONULL, a point that lies outside every monitor yields a zero handle
    /// instead of the nearest monitor.
    /// </summary>
    private const uint MonitorDefaulttonull = 0;
    private static readonly Guid IidDoInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid IidDoItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private readonly MonitoresWindows _monitores;

    public SondaDeCapturaWgc(MonitoresWindows monitores)
    {
        _monitores = monitores;
    }

    public string Nome => "Captura de tela (WGC)";

    public ItemDeDiagnostico Item => ItemDeDiagnostico.CapturaDeTela;

    public Task<ResultadoDoItem> ExecutarAsync(RelatorioDeDiagnostico relatorio, CancellationToken cancelamento)
    {
        // The factory is created before the try, so a failed activation throws straight to the
        // caller and there is nothing to release.
        var interop = Fabrica();
        try
        {
            bool todos = true;
            foreach (var tela in _monitores.Todos)
            {
                // The centre of a screen's own bounds lies on that screen, so the lookup returns
                // that screen's monitor handle.
                var monitor = MonitorFromPoint(MonitoresWindows.Centro(tela.Bounds), MonitorDefaulttonull);
                var iid = IidDoItem;
                int hr = interop.CreateForMonitor(monitor, ref iid, out var item);
                // An HRESULT counts as success when it is non-negative, but a success that hands
                // back no item pointer is still treated as a failure.
                bool criou = hr >= 0 && item != IntPtr.Zero;
                if (criou)
                {
                    // The test only needs the item to exist, so the raw reference is dropped
                    // immediately rather than kept.
                    Marshal.Release(item);
                }
                relatorio.Linha($"{tela.DeviceName} {tela.Bounds}: " + (criou ? "item de captura criado" : $"CreateForMonitor falhou (0x{hr:X8})"));
                todos &= criou;
            }
            return Task.FromResult(todos ? ResultadoDoItem.Funciona : ResultadoDoItem.NaoFunciona);
        }
        finally
        {
            Marshal.ReleaseComObject(interop);
        }
    }

    private static IGraphicsCaptureItemInterop Fabrica()
    {
        // PreserveSig=false turns a failing HRESULT from these combase calls into an exception
        // instead of a return code.
        WindowsCreateString(ClasseDoItem, ClasseDoItem.Length, out var classe);
        try
        {
            var iid = IidDoInterop;
            // The requested IID must equal the Guid on IGraphicsCaptureItemInterop below, or the
            // cast on the next line fails.
            RoGetActivationFactory(classe, ref iid, out var fabrica);
            return (IGraphicsCaptureItemInterop)fabrica;
        }
        finally
        {
            // The HSTRING is freed whether or not activation succeeded.
            WindowsDeleteString(classe);
        }
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(System.Drawing.Point ponto, uint sinais);

    [DllImport("combase.dll", PreserveSig = false)]
    private static extern void WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string texto, int tamanho, out IntPtr hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(IntPtr hstring);

    [DllImport("combase.dll", PreserveSig = false)]
    private static extern void RoGetActivationFactory(IntPtr classe, ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object fabrica);

    /// <summary>
    /// For an IUnknown-based COM interface, only the method order maps to the vtable.
    /// CreateForWindow must stay first even though only CreateForMonitor is called.
    /// </summary>
    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        [PreserveSig]
        int CreateForWindow(IntPtr janela, ref Guid iid, out IntPtr item);

        [PreserveSig]
        int CreateForMonitor(IntPtr monitor, ref Guid iid, out IntPtr item);
    }
}
