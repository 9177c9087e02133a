/*
 * Series stores recent samples in a ring buffer. Graph draws every series on one plot whose scale
 * is either fixed or autoscaled from all series through NiceCeil. Each render draws, in order, the
 * background, grid, lines with optional fill and glow, end dots, cursor, border and labels.
 * Callers add samples to the series and call Refresh to repaint.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace PulseTM.UI;

/// <summary>Fixed-capacity ring buffer of samples (NaN for gaps).</summary>
public sealed class Series
{
    public readonly double[] Buf;
    /// <summary>
    /// _start is the slot of the oldest sample and _count the number stored, capped at Buf.Length.
    /// </summary>
    int _start, _count;
    public Func<Palette, Color>? ColorOf;
    public bool Fill;
    public double? Max;                 // per-series scale override
    public string? Name;
    public double Thickness = 1.6;
    public Series(int capacity, Func<Palette, Color> color, bool fill = false) { Buf = new double[capacity]; ColorOf = color; Fill = fill; }
    public int Count => _count;
    public int Capacity => Buf.Length;
    /// <summary>
    /// Until the buffer is full, a new value goes after the newest one. After that, it overwrites
    /// the oldest and moves _start forward. For example, with capacity 3, adding a, b, c and then d
    /// leaves Buf = d, b, c with _start = 1, which reads as b, c, d.
    /// </summary>
    public void Add(double v)
    {
        if (_count < Buf.Length) { Buf[(_start + _count) % Buf.Length] = v; _count++; }
        else { Buf[_start] = v; _start = (_start + 1) % Buf.Length; }
    }
    /// <summary>
    /// The index is not checked against Count, so callers keep i below Count.
    /// </summary>
    public double this[int i] => Buf[(_start + i) % Buf.Length];          // 0 = oldest
    public double Last => _count == 0 ? double.NaN : this[_count - 1];
    /// <summary>
    /// Starts from 0 and skips NaN, so an empty, all-NaN or all-negative series returns 0.
    /// </summary>
    public double MaxValue() { double m = 0; for (int i = 0; i < _count; i++) { var v = this[i]; if (!double.IsNaN(v) && v > m) m = v; } return m; }
    /// <summary>
    /// Only the indices are reset; old values stay in Buf but cannot be reached.
    /// </summary>
    public void Clear() { _start = 0; _count = 0; }
}

/// <summary>Oscilloscope trace: drawn grid, autoscaled polyline(s), glow, gradient fill. One or more series share one scale.</summary>
public sealed class Graph : DrawnElement
{
    public readonly List<Series> Series = new();
    public string LeftTop = "100%", LeftMid = "50%", LeftBottom = "0%";
    public string? RightTop, RightMid, RightBottom;
    public bool ShowAxes = true;
    public bool ShowGrid = true;
    public bool EndDots = true;
    public double FixedMax = 100;       // when !AutoScale — the scale always spans 0..FixedMax
    public bool AutoScale;              // when true, CurrentScale tracks the largest sample (min AutoMin)
    public double AutoMin = 1;
    public double CurrentScale { get; private set; } = 100;
    public string? TopLeftLabel;        // small label inside the plot area
    public Func<Palette, Color>? BorderOf; // custom border color
    public int GridCols = 10, GridRows = 4;
    public bool Compact;                // hide axis labels, keep plot
    public double? Cursor;

    public Graph() { ClipToBounds = true; MinHeight = 30; }

    public void Refresh() => InvalidateVisual();

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 10 || h < 10) return;
        // The left margin is reserved only for fixed-scale axes, because the left labels are
        // hidden under AutoScale. The right margin is reserved only when RightTop is set.
        double mLeft = (ShowAxes && !Compact && !AutoScale) ? 34 : 1, mRight = (ShowAxes && !Compact && RightTop != null) ? 34 : 1, mTop = 1, mBot = 1;
        var plot = new Rect(mLeft, mTop, Math.Max(1, w - mLeft - mRight), Math.Max(1, h - mTop - mBot));
        Color borderCol = BorderOf?.Invoke(P) ?? P.Border;
        dc.DrawRectangle(Theme.Brush(P.GraphBg), null, plot);
        if (ShowGrid)
        {
            var gp = Theme.Pen(P.Grid, 1, 0.9);
            for (int i = 1; i < GridCols; i++)
            {
                // Adding 0.5 centers the 1 px line on a pixel, which keeps it sharp.
                double x = Math.Round(plot.X + plot.Width * i / GridCols) + 0.5;
                dc.DrawLine(gp, new Point(x, plot.Top), new Point(x, plot.Bottom));
            }
            for (int i = 1; i < GridRows; i++)
            {
                double y = Math.Round(plot.Y + plot.Height * i / GridRows) + 0.5;
                dc.DrawLine(gp, new Point(plot.Left, y), new Point(plot.Right, y));
            }
        }

        // Autoscale ceiling = nice round number ≥ 110% of the largest recorded value.
        double scale = FixedMax;
        if (AutoScale)
        {
            // peak starts at AutoMin, so the scale never drops below NiceCeil(AutoMin × 1.1). For
            // example, a largest sample of 37 gives 40.7, which rounds up to 50.
            double peak = AutoMin;
            foreach (var s in Series) peak = Math.Max(peak, s.MaxValue());
            scale = NiceCeil(peak * 1.10);
        }
        CurrentScale = scale;

        // Glow needs both the setting (on by default while Settings is unloaded) and a palette
        // glow above 0.3.
        bool doGlow = (App.Settings?.Glow ?? true) && P.Glow > 0.3;
        foreach (var s in Series)
        {
            if (s.Count < 2) continue;
            // A series' own Max overrides the shared scale. A non-positive value is replaced by 1
            // so the division below stays finite.
            double max = s.Max ?? scale;
            if (max <= 0) max = 1;
            var col = s.ColorOf(P);
            // The step is sized so that a full buffer spans the whole width, with the newest
            // sample at the right edge. For example, with capacity 61 and width 600 the step is
            // 10, and 20 samples start 190 px left of the right edge.
            double step = plot.Width / (s.Capacity - 1);
            double startX = plot.Right - (s.Count - 1) * step;

            var line = new StreamGeometry();
            StreamGeometry? fillGeo = s.Fill ? new StreamGeometry() : null;
            using (var c = line.Open())
            using (var f = fillGeo?.Open())
            {
                bool open = false;
                double endX = 0;
                for (int i = 0; i < s.Count; i++)
                {
                    double v = s[i];
                    double x = startX + i * step;
                    // A NaN ends the current run: the fill drops to the baseline at the last x,
                    // and the next valid sample begins a new figure, which leaves a gap.
                    if (double.IsNaN(v)) { if (open && f != null) f.LineTo(new Point(endX, plot.Bottom), false, false); open = false; continue; }
                    // v/max is clamped to 0..1 and mapped into the plot with a 1 px inset at top
                    // and bottom.
                    double y = plot.Bottom - Math.Max(0, Math.Min(1, v / max)) * (plot.Height - 2) - 1;
                    var p1 = new Point(x, y);
                    // Each run's fill figure starts on the baseline under its first point and is
                    // closed and filled, so it covers the area under the line.
                    if (!open) { c.BeginFigure(p1, false, false); if (f != null) { f.BeginFigure(new Point(x, plot.Bottom), true, true); f.LineTo(p1, false, false); } open = true; }
                    else { c.LineTo(p1, true, true); f?.LineTo(p1, false, false); }
                    // endX holds the latest x, so the fill closes down at the end of the run.
                    endX = x;
                }
                if (open && f != null) f.LineTo(new Point(endX, plot.Bottom), false, false);
            }
            line.Freeze();
            if (fillGeo != null)
            {
                fillGeo.Freeze();
                // A vertical gradient runs from alpha 110 (dark) or 80 (light) at the top down to
                // alpha 8 at the bottom.
                var grad = new LinearGradientBrush(Color.FromArgb((byte)(P.IsDark ? 110 : 80), col.R, col.G, col.B), Color.FromArgb(8, col.R, col.G, col.B), 90) { };
                grad.Freeze();
                dc.DrawGeometry(grad, null, fillGeo);
            }
            if (doGlow)
                dc.DrawGeometry(null, Theme.Pen(col, s.Thickness + 4, 0.18 * P.Glow), line);
            dc.DrawGeometry(null, Theme.Pen(col, s.Thickness), line);
            if (EndDots && !double.IsNaN(s.Last))
            {
                double y = plot.Bottom - Math.Max(0, Math.Min(1, s.Last / max)) * (plot.Height - 2) - 1;
                dc.DrawEllipse(Theme.Brush(P.IsDark ? Colors.White : col), null, new Point(plot.Right - 2, y), 2.2, 2.2);
            }
        }
        if (Cursor.HasValue)
        {
            // Cursor is a fraction of the plot width, with 0 at the left edge and 1 at the right.
            double cx = plot.Left + plot.Width * Cursor.Value;
            dc.DrawLine(Theme.Pen(P.Text, 1, 0.8), new Point(cx, plot.Top), new Point(cx, plot.Bottom));
        }
        dc.DrawRectangle(null, Theme.Pen(borderCol, 1.2), new Rect(plot.X + 0.5, plot.Y + 0.5, plot.Width - 1, plot.Height - 1));
        // axis labels
        if (ShowAxes && !Compact)
        {
            var c0 = Series.Count > 0 ? Series[0].ColorOf(P) : P.TextDim;
            // Under AutoScale the left labels are dropped, because their fixed texts would not
            // match the computed scale.
            string? ltp = AutoScale ? null : LeftTop, ltm = AutoScale ? null : LeftMid;
            if (ltp != null) dc.DrawText(Text(ltp, 9.5, Theme.Lerp(c0, P.TextDim, 0.4)), new Point(2, plot.Top + 1));
            if (ltm != null) dc.DrawText(Text(ltm, 9.5, Theme.Lerp(c0, P.TextDim, 0.4)), new Point(2, plot.Top + plot.Height / 2 - 6));
            if (LeftBottom != null && !AutoScale) dc.DrawText(Text(LeftBottom, 9.5, Theme.Lerp(c0, P.TextDim, 0.4)), new Point(2, plot.Bottom - 13));
            if (RightTop != null)
            {
                var c1 = Series.Count > 1 ? Series[1].ColorOf(P) : P.TextDim;
                dc.DrawText(Text(RightTop, 9.5, c1), new Point(plot.Right + 4, plot.Top + 1));
                if (RightMid != null) dc.DrawText(Text(RightMid, 9.5, c1), new Point(plot.Right + 4, plot.Top + plot.Height / 2 - 6));
                if (RightBottom != null) dc.DrawText(Text(RightBottom, 9.5, c1), new Point(plot.Right + 4, plot.Bottom - 13));
            }
        }
        if (TopLeftLabel != null)
            dc.DrawText(Text(TopLeftLabel, 9.5, Series.Count > 0 ? Series[0].ColorOf(P) : P.TextDim), new Point(plot.Left + 5, plot.Top + 3));
    }

    /// <summary>
    /// Rounds up to 1, 2, 2.5, 5 or 10 times a power of ten. For example, 40.7 gives pow = 10 and n
    /// = 4.07, which becomes 5, so the result is 50; an input of exactly 100 stays 100. Zero,
    /// negative and NaN inputs return 1.
    /// </summary>
    public static double NiceCeil(double v)
    {
        if (v <= 0 || double.IsNaN(v)) return 1;
        double pow = Math.Pow(10, Math.Floor(Math.Log10(v)));
        double n = v / pow;
        double nice = n <= 1 ? 1 : n <= 2 ? 2 : n <= 2.5 ? 2.5 : n <= 5 ? 5 : 10;
        return nice * pow;
    }
}
