/*
 * Draws a row of rounded segments in which Value, from 0 to 1, lights the segments from the left.
 * Lit segments use one color, or a gradient by position when Gradient is set, plus an optional
 * glow. Unlit segments are drawn as a dim or faded version of the same color.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace PulseTM.UI;

/// <summary>Horizontal segmented bar.</summary>
public sealed class HSegBar : DrawnElement
{
    double _v;
    /// <summary>
    /// NaN becomes 0 and values are clamped to 0..1. A change of 0.0005 or less is ignored, which
    /// avoids needless redraws.
    /// </summary>
    public double Value { get => _v; set { double nv = double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value)); if (Math.Abs(nv - _v) > 0.0005) { _v = nv; InvalidateVisual(); } } }
    public Func<Palette, Color>? ColorOf;
    public bool Gradient;
    public double SegW = 7, Gap = 3;

    public HSegBar() => Height = 16;

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        Color col = ColorOf?.Invoke(P) ?? P.Accent;
        double w = ActualWidth, h = ActualHeight;
        // At least 4 segments; segW stretches so the last segment ends at the right edge, and
        // drops to zero, never below, when the bar is narrower than its three gaps.
        int n = Math.Max(4, (int)((w + Gap) / (SegW + Gap)));
        double segW = Math.Max(0, (w - Gap * (n - 1)) / n);
        // For example, with n = 20 and a value of 0.33, 6.6 rounds to 7 lit segments.
        int on = (int)Math.Round(_v * n);
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Math.Max(1, n - 1);
            // With Gradient set, the first half of the bar blends Cpu into Temp and the second
            // half blends Temp into Clock, by segment position t.
            var c = Gradient ? (t < 0.5 ? Theme.Lerp(P.Cpu, P.Temp, t * 2) : Theme.Lerp(P.Temp, P.Clock, (t - 0.5) * 2)) : col;
            var r = new Rect(i * (segW + Gap), 1, segW, h - 2);
            if (i < on)
            {
                if ((App.Settings?.Glow ?? true) && P.Glow > 0.3)
                    dc.DrawRoundedRectangle(Theme.Brush(c, 0.25 * P.Glow), null, new Rect(r.X - 1.5, r.Y - 1, r.Width + 3, r.Height + 2), 2, 2);
                dc.DrawRoundedRectangle(Theme.Brush(c), null, r, 1.5, 1.5);
            }
            else dc.DrawRoundedRectangle(Theme.Brush(P.IsDark ? Theme.Dim(c, 0.2) : Theme.Lerp(c, P.Panel, 0.80)), null, r, 1.5, 1.5);
        }
    }
}
