/*
 * Draws a process list directly in OnRender instead of using child elements: an 18-pixel header
 * line, then one row per item at RowH spacing. Each row shows PID, icon, name, CPU percentage and
 * private working set, over a backdrop whose strength grows with CPU. SetItems swaps the list and
 * requests a redraw, and Capacity tells the caller how many rows fit. A double-click maps the
 * pointer height back to a row, using the same 18-pixel offset and RowH, and raises
 * ItemDoubleClicked.
 */
namespace PulseTM.UI;

using PulseTM.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

// Top processes list: PID, icon, name, CPU heat backdrop, CPU%, memory.
// Double-click raises ItemDoubleClicked for that process.
public sealed class TopList : DrawnElement
{
    public event Action<ProcInfo>? ItemDoubleClicked;
    private List<ProcInfo> _items = new();
    public double RowH = 19;
    /// <summary>
    /// Rows that fit below the header, at least 1: a height of 208 with RowH 19 gives (208 - 18) /
    /// 19 = 10.
    /// </summary>
    public int Capacity => Math.Max(1, (int)((ActualHeight - 18) / RowH));

    public void SetItems(List<ProcInfo> items) { _items = items; InvalidateVisual(); }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (e.ClickCount == 2)
        {
            // Y from 18 up to 37 maps to row 0; clicks in the header give a negative index and are
            // ignored.
            int i = (int)((e.GetPosition(this).Y - 18) / RowH);
            if (i >= 0 && i < _items.Count) ItemDoubleClicked?.Invoke(_items[i]);
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        // Filling the whole area with a transparent brush makes empty parts hit-testable, so mouse
        // clicks reach the element.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        var dim = P.TextDim;
        double x = 46, nameX = 74, memR = w - 6, cpuR = w - 92;
        // Column headers: PID, Name, CPU, Memory
        Txt("PID", x, 0, dim); dc.DrawText(Text("Name", 11, dim), new Point(nameX, 0)); Txt("CPU", cpuR, 0, dim); Txt("Memory", memR, 0, dim);
        double y = 18;
        foreach (var p in _items)
        {
            // Stops at the last row that fits fully, so rows past Capacity are not drawn.
            if (y + RowH > ActualHeight) break;
            // CPU of 4 percent or more gives full heat; e.g. 2 percent gives 0.5 and a brush value
            // of 0.25 + 0.3 = 0.55, while below 0.2 percent no backdrop is drawn.
            double heat = Math.Min(1.0, p.Cpu / 4.0);
            if (heat > 0.05) dc.DrawRectangle(Theme.Brush(P.Heat, 0.25 + 0.6 * heat), null,
                new Rect(x + 4, y + 1, w - x - 4, RowH - 2));
            Txt(p.Pid.ToString(), x, y + 2, P.TextDim);
            var icon = Icons.ForPath(p.Path!);
            if (icon != null) dc.DrawImage(icon, new Rect(x + 6, y + 2, 14, 14));
            var name = Text(p.Name, 11.5, P.Text);
            // The name's width ends 50 pixels before the CPU column's right edge, is at least 10
            // pixels, and is trimmed to one line.
            name.MaxTextWidth = Math.Max(10, cpuR - 50 - nameX); name.Trimming = TextTrimming.CharacterEllipsis; name.MaxLineCount = 1;
            dc.DrawText(name, new Point(nameX, y + 1.5));
            Txt(p.Cpu.ToString("0.0") + "%", cpuR, y + 2, P.Cpu);
            Txt(Fmt.Bytes(p.PrivateWs, 1), memR, y + 2, P.Text);
            y += RowH;
        }

        // Right-aligns text: the x passed in is the right edge, so numbers line up by their last
        // digit.
        void Txt(string s, double right, double y, Color c, double size = 11)
        {
            var ft = Text(s, size, c);
            dc.DrawText(ft, new Point(right - ft.Width, y));
        }
    }
}
