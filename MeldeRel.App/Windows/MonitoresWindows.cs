/*
 * Windows Forms screen queries, read fresh on each access, plus a centre helper. For 1920x1080 at
 * the origin the centre is (960,540), and odd sizes round down.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MeldeRel.Windows;

/// <summary>Os monitores como o Windows Forms os vê.</summary>
public sealed class MonitoresWindows
{
    public Screen[] Todos => Screen.AllScreens;

    public Screen Principal => Screen.PrimaryScreen;

    public Rectangle AreaVirtual => SystemInformation.VirtualScreen;

    public static Point Centro(Rectangle area) => new(area.Left + area.Width / 2, area.Top + area.Height / 2);
}
