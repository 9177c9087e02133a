using System.Windows;
using System.Windows.Media;

namespace PulseTM.UI;

/// <summary>The brand banner at the foot of the sidebar: a pulse trace beside the name.</summary>
public sealed class Logo : DrawnElement
{
    protected override void OnRender(DrawingContext dc)
    {
        double h = ActualHeight, mark = h * 0.8, y0 = (h - mark) / 2;
        var box = new Rect(0, y0, mark, mark);
        dc.DrawRoundedRectangle(Theme.Brush(P.VfdBg), Theme.Pen(P.Border, 1), box, 5, 5);
        // One heartbeat: flat, a small rise, the spike, the dip, then flat again.
        double m = box.Top + mark / 2, x = box.Left, u = mark / 10;
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(x + u, m), false, false);
            foreach (var (dx, dy) in new[] { (2.5, 0.0), (3.3, -1.0), (4.1, 0.0), (4.8, -3.6), (5.8, 3.2), (6.5, 0.0), (9.0, 0.0) })
                c.LineTo(new Point(x + dx * u, m + dy * u), true, true);
        }
        g.Freeze();
        if ((App.Settings?.Glow ?? true) && P.Glow > 0.3) dc.DrawGeometry(null, Theme.Pen(P.Accent, 4, 0.25 * P.Glow), g);
        dc.DrawGeometry(null, Theme.Pen(P.Accent, 1.8), g);

        var name = Text("PULSETM", h * 0.3, P.Text, Theme.TitleFont);
        var sub = Text("TASK MANAGER", h * 0.16, P.TextDim);
        double tx = box.Right + 10, ty = (h - name.Height - sub.Height) / 2;
        dc.DrawText(name, new Point(tx, ty));
        dc.DrawText(sub, new Point(tx + 1, ty + name.Height));
    }
}
