/*
 * Turns a pixel position into one absolute, virtual-desktop mouse move for SendInput and returns
 * how many events the system accepted.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MeldeRel.Core.Entrada;

namespace MeldeRel.Windows;

/// <summary>Um movimento absoluto do mouse por SendInput, normalizado sobre a área de trabalho virtual.</summary>
public sealed class InjetorDeEntradaWindows : IInjetorDeEntrada
{
    private const uint InputMouse = 0;
    private const uint MouseeventfMove = 0x0001;
    private const uint MouseeventfAbsolute = 0x8000;
    private const uint MouseeventfVirtualdesk = 0x4000;

    public int MoverPara(int x, int y)
    {
        // Pixels map onto 0..65535 across the virtual screen. For an area starting at 0 and 1920
        // wide, x=960 gives (960*65536+32768)/1920 = 32785. The long cast keeps the multiplication
        // by 65536 from overflowing int on wide desktops.
        var area = SystemInformation.VirtualScreen;
        // Mira o centro do pixel: 0..65535 cobre a área virtual inteira.
        var entrada = new Entrada
        {
            Tipo = InputMouse,
            Mouse = new EntradaDeMouse
            {
                Dx = (int)(((long)(x - area.Left) * 65536 + 32768) / area.Width),
                Dy = (int)(((long)(y - area.Top) * 65536 + 32768) / area.Height),
                Sinais = MouseeventfMove | MouseeventfAbsolute | MouseeventfVirtualdesk,
            },
        };
        return (int)SendInput(1, [entrada], Marshal.SizeOf<Entrada>());
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint quantas, Entrada[] entradas, int tamanho);

    /// <summary>
    /// Field order mirrors the native INPUT and MOUSEINPUT layout; Marshal.SizeOf of this struct is
    /// the element size SendInput receives.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Entrada
    {
        public uint Tipo;
        public EntradaDeMouse Mouse;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EntradaDeMouse
    {
        public int Dx;
        public int Dy;
        public uint Dados;
        public uint Sinais;
        public uint Tempo;
        public IntPtr Extra;
    }
}
