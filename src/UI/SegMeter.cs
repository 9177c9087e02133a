/*
 * Draws a vertical column of segments lit from the bottom in proportion to Value, from 0 to 1. It
 * also keeps a peak: the peak rises with the value and falls back to the current value once it is
 * older than 3 s. The peak shows as a single lit segment above the lit stack.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace PulseTM.UI;

/// <summary>Vertical segment meter. Bottom-up segments.</summary>
public sealed class SegMeter : DrawnElement
{
    double _v, _peak; DateTime _peakT;
    public double Value
    {
        get => _v;
        set
        {
            double nv = double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value));
            if (Math.Abs(nv - _v) < 0.0005) return;
            _v = nv;
            // The peak is updated only here, so after the 3 s hold it drops only when a new,
            // different value arrives. For example, a peak of 0.9 set at t = 0 with a value of 0.4
            // at t = 4 s becomes 0.4.
            if (nv >= _peak || (DateTime.Now - _peakT).TotalSeconds > 3) { _peak = nv; _peakT = DateTime.Now; }
            InvalidateVisual();
        }
    }
    public Color? Color;                       // fixed color, or…
    public Func<Palette, Color>? ColorOf;      // …theme-specific
    public double SegH = 5, Gap = 3;
    public bool ShowPeak = true;

    public SegMeter() { MinWidth = 14; MinHeight = 40; }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        // The color is chosen in this order: ColorOf, then the fixed Color, then the palette's Cpu
        // color.
        Color col = ColorOf?.Invoke(P) ?? Color ?? P.Cpu;
        double w = ActualWidth, h = ActualHeight;
        int n = Math.Max(4, (int)((h + Gap) / (SegH + Gap)));
        double segH = (h - Gap * (n - 1)) / n;
        int on = (int)Math.Round(_v * n), peakSeg = (int)Math.Round(_peak * n);
        bool glow = App.Settings?.Glow ?? true;
        var offBrush = Theme.Brush(P.IsDark ? Theme.Dim(col, 0.22) : Theme.Lerp(col, P.Panel, 0.80), 0.9);
        var offPen = Theme.Pen(P.IsDark ? Theme.Dim(col, 0.35) : Theme.Lerp(col, P.Panel, 0.65), 1, 0.6);
        for (int i = 0; i < n; i++)
        {
            // Segment 0 is at the bottom, and each higher index moves up one segment plus one gap.
            double sy = h - (i + 1) * segH - i * Gap;
            var rect = new Rect(1, sy, Math.Max(1, w - 2), segH);
            // For example, with n = 10, a value of 0.3 and a peak of 0.7, on = 3 and peakSeg = 7,
            // so segments 0–2 and segment 6 are lit.
            bool lit = i < on || (ShowPeak && i == peakSeg - 1 && peakSeg > on);
            if (lit)
            {
                if (glow && P.Glow > 0.3)
                    dc.DrawRoundedRectangle(Theme.Brush(col, 0.22 * P.Glow), null, new Rect(rect.X - 1, rect.Y - 1.5, rect.Width + 2, rect.Height + 3), 2, 2);
                dc.DrawRoundedRectangle(Theme.Brush(col), Theme.Pen(Theme.Lerp(col, Colors.White, 0.35), 1, 0.8), rect, 1.5, 1.5);
            }
            else
                dc.DrawRoundedRectangle(offBrush, offPen, rect, 1.5, 1.5);
        }
    }
}
