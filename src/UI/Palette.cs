using System.Windows.Media;

namespace PulseTM.UI;

/// <summary>
/// One theme's colours, built by Theme.Build and read by every drawn control. Glow is set only by
/// Light, Mono and Classic; the other themes keep the default, which is above the 0.3 the drawn
/// controls need before they draw glow.
/// </summary>
public sealed class Palette
{
    public string Name = "Dark";
    public bool IsDark = true;
    public double Glow = 0.8;
    public Color Bg, Panel, PanelAlt, Border, Sidebar, NavSel, NavHover;
    public Color Text, TextDim, TextFaint, Accent, AccentText;
    public Color VfdBg, VfdText, Grid, GraphBg;
    public Color Cpu, Clock, Temp, Gpu, Mem, Disk, Net, Power, Kernel;
    public Color Alert, Warn, Good, Heat, Selection, Input;
}
