/*
 * Draws a display-style panel with uppercase text at the left and, if there is room, at the right,
 * in Theme.VfdFont. Each text is drawn over a dim row of '~' characters of the same length. A
 * drop-shadow effect tinted with the palette's VFD text color gives the glow and is refreshed on
 * every theme change.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PulseTM.UI;

/// <summary>VFD-style marquee header with left and right text.</summary>
public sealed class VfdHeader : DrawnElement
{
    string _left = "", _right = "";
    /// <summary>
    /// Null is stored as "". Redraw happens only when the text actually changes.
    /// </summary>
    public string Left { get => _left; set { if (_left != value) { _left = value ?? ""; InvalidateVisual(); } } }
    public string Right { get => _right; set { if (_right != value) { _right = value ?? ""; InvalidateVisual(); } } }
    public double FontSize = 15;

    public VfdHeader(string left = "")
    {
        _left = left;
        Height = 26;
        Margin = new Thickness(0, 0, 0, 6);
        Effect = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 7, Opacity = 0.9 };
        // This subscription is made once in the constructor, separately from the base class's
        // Loaded-time repaint subscription.
        Theme.Changed += UpdateGlow;
        UpdateGlow();
    }

    void UpdateGlow()
    {
        if (Effect is DropShadowEffect d)
        {
            d.Color = P.VfdText;
            // When glow is off, the effect stays attached with opacity 0.
            d.Opacity = (App.Settings?.Glow ?? true) ? 0.85 * P.Glow : 0;
        }
    }

    /// <summary>
    /// Uppercases the text, maps spaces to '!' and '°' to '*' before drawing in the VFD font.
    /// </summary>
    static string Sanitize(string s) => (s ?? "").ToUpperInvariant().Replace(" ", "!").Replace("°", "*");

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        var rect = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRoundedRectangle(Theme.Brush(P.VfdBg), Theme.Pen(P.Border, 1, 1), rect, 3, 3);
        double size = FontSize;
        string l = Sanitize(_left), r = Sanitize(_right);
        // The dim ghost row is drawn first, so cells behind the text appear unlit.
        var ghostL = Text(new string('~', l.Length), size, Theme.Dim(P.VfdText, 0.13), Theme.VfdFont);
        var tl = Text(l, size, P.VfdText, Theme.VfdFont);
        double y = (ActualHeight - tl.Height) / 2;
        dc.DrawText(ghostL, new Point(8, y));
        dc.DrawText(tl, new Point(8, y));
        if (r.Length > 0)
        {
            var ghostR = Text(new string('~', r.Length), size, Theme.Dim(P.VfdText, 0.13), Theme.VfdFont);
            var tr = Text(r, size, P.VfdText, Theme.VfdFont);
            double rx = ActualWidth - tr.Width - 8;
            // The right text is drawn only if its left edge clears the left text by more than 16
            // px; otherwise it is omitted entirely.
            if (rx > tl.Width + 16) { dc.DrawText(ghostR, new Point(rx, y)); dc.DrawText(tr, new Point(rx, y)); }
        }
    }
}
