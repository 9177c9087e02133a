/*
 * Base class for controls that paint themselves in OnRender. Each one subscribes to Theme.Changed
 * only while loaded and repaints on a theme switch. Text builds FormattedText using this element's
 * DPI, Theme.UiFont and normal weight by default, and draws a null string as empty.
 */
using System.Windows;
using System.Windows.Media;

namespace PulseTM.UI;

/// <summary>Base for the hand-drawn controls, bound to Theme.Changed.</summary>
public abstract class DrawnElement : FrameworkElement
{
    protected DrawnElement()
    {
        Loaded += (_, _) => Theme.Changed += Redraw;
        Unloaded += (_, _) => Theme.Changed -= Redraw;
        SnapsToDevicePixels = true;
    }

    void Redraw() => InvalidateVisual();

    protected static Palette P => Theme.Current;

    protected FormattedText Text(string s, double size, Color c, FontFamily? f = null, FontWeight? w = null)
    {
        return new FormattedText(s ?? "", System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface(f ?? Theme.UiFont, FontStyles.Normal, w ?? FontWeights.Normal, FontStretches.Normal),
            size, Theme.Brush(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }
}
