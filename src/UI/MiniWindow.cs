/*
 * Shows a small borderless, topmost overlay that draws the latest Snapshot as four segmented bar
 * tiles (CPU, MEM, GPU, TEMP) and an FPS readout for the fastest-rendering process. The static
 * Current tracks the open window: Toggle uses it to close or create one, and it is cleared when
 * the window closes. Callers push data through Update, which stores the snapshot on the inner
 * MiniView and invalidates it so OnRender redraws. The skin index is static, so a reopened window
 * keeps the last skin picked from the right-click menu.
 */
namespace PulseTM.UI;

using PulseTM.Core;

/*
 * Small always-on-top overlay showing the latest snapshot.
 * Rendered directly with DrawingContext.
 */
public sealed class MiniWindow : Window
{
    /// <summary>
    /// Set in the constructor and reset to null by the Closed handler.
    /// </summary>
    public static MiniWindow? Current { get; private set; }

    /// <summary>Colour skins for the floating window.</summary>
    private sealed class Skin
    {
        public string Name = null!;
        /// <summary>
        /// Win1 and Win2 are the background gradient ends, Stroke the outline, and Unlit the colour
        /// of dark bar segments. Cpu, Mem, Gpu and Temp colour each tile's lit segments.
        /// </summary>
        public Color Win1, Win2, Stroke, Header, Tile, Title, Text, Dim, Cpu, Mem, Gpu, Temp, Unlit;
        /// <summary>
        /// Mono switches the font to Consolas and uppercases the title. Radius rounds the outer
        /// frame, and the header uses Radius minus 4, floored at 0.
        /// </summary>
        public bool Mono;
        public double Radius;
    }
    /// <summary>
    /// Array order sets both the menu order and the meaning of _skinIndex, so entry 0 is the
    /// default skin.
    /// </summary>
    private static readonly Skin[] Skins =
    {
        new() { Name="PulseTM", Win1=C("#101418"), Win2=C("#05070A"), Stroke=C("#43505C"),
                Header=C("#0A0E12"), Tile=C("#070A0D"), Title=C("#E6EDF3"), Text=C("#DCE6EF"),
                Dim=C("#7D8B99"), Cpu=C("#39E14C"), Mem=C("#B04DFF"), Gpu=C("#2E9BFF"), Temp=C("#FFA51F"),
                Unlit=C("#1C2228"), Radius=12 },
        new() { Name="Amp", Win1=C("#46424B"), Win2=C("#36323B"), Stroke=C("#8F9199"),
                Header=C("#0F0E10"), Tile=C("#070607"), Title=C("#E4DF6A"), Text=C("#E4DF6A"),
                Dim=C("#98873D"), Cpu=C("#1AFF1C"), Mem=C("#E4DF6A"), Gpu=C("#00C400"), Temp=C("#E89A24"),
                Unlit=C("#2A272D"), Mono=true, Radius=0 },
        new() { Name="Media", Win1=C("#123A6E"), Win2=C("#04122B"), Stroke=C("#8FBEF5"),
                Header=C("#2A78CF"), Tile=C("#0E2A50"), Title=C("#FFFFFF"), Text=C("#FFFFFF"),
                Dim=C("#BFD8FF"), Cpu=C("#8FE0FF"), Mem=C("#C0A8FF"), Gpu=C("#5FC8F5"), Temp=C("#FFC163"),
                Unlit=C("#0B2946"), Radius=10 },
        // Classic desktop: grey body, navy title bar.
        new() { Name="Classic", Win1=C("#D4D0C8"), Win2=C("#D4D0C8"), Stroke=C("#000000"),
                Header=C("#000080"), Tile=C("#000000"), Title=C("#FFFFFF"), Text=C("#000000"),
                Dim=C("#404040"), Cpu=C("#00FF00"), Mem=C("#00FF00"), Gpu=C("#00FF00"), Temp=C("#00FF00"),
                Unlit=C("#006000"), Radius=0 },
        // Console mode: black background, green mono.
        new() { Name="Console", Win1=C("#000000"), Win2=C("#000000"), Stroke=C("#33FF66"),
                Header=C("#001A08"), Tile=C("#000000"), Title=C("#33FF66"), Text=C("#33FF66"),
                Dim=C("#1E9940"), Cpu=C("#33FF66"), Mem=C("#33FF66"), Gpu=C("#33FF66"), Temp=C("#33FF66"),
                Unlit=C("#0A2A12"), Mono=true, Radius=4 },
    };
    /// <summary>
    /// Static, so the choice survives closing and reopening the window within the process.
    /// </summary>
    private static int _skinIndex = 0;
    /// <summary>
    /// The null-forgiving cast assumes every literal above parses as a colour.
    /// </summary>
    private static Color C(string h) => (Color)ColorConverter.ConvertFromString(h)!;

    public static void Toggle()
    {
        if (Current != null) Current.Close();
        else new MiniWindow().Show();
    }

    private readonly MiniView _view = new();

    /// <summary>
    /// Private, so windows are created only through Toggle.
    /// </summary>
    private MiniWindow()
    {
        Current = this;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Width = 300; Height = 190;
        Title = "PulseTM Mini";
        var wa = SystemParameters.WorkArea;
        // Keeps a 20 px gap from the work area's right edge. For example, a right edge of 1920
        // gives Left = 1920 - 300 - 20 = 1600.
        Left = wa.Right - Width - 20;
        Top = wa.Top + 20;
        Content = _view;
        _view.SkinData = Skins[_skinIndex];

        // DragMove throws when the left button is no longer down, and the empty catch keeps that
        // from escaping the handler.
        MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };
        MouseRightButtonUp += ShowCtx;
        Closed += (_, _) => Current = null;
        // Draws the last known snapshot at once instead of staying blank until the next Update.
        if (Hist.Last != null) Update(Hist.Last);
    }

    public void Update(Snapshot s) { _view.Snap = s; _view.InvalidateVisual(); }

    /// <summary>Right-click: skin picker + compact opacity toggle.</summary>
    private void ShowCtx(object? sender, MouseButtonEventArgs e)
    {
        var cm = new ContextMenu();
        for (int i = 0; i < Skins.Length; i++)
        {
            // A per-iteration copy: capturing the shared loop variable i would leave every handler
            // with Skins.Length and index out of range.
            int idx = i;
            var mi = new MenuItem { Header = "Skin: " + Skins[i].Name, IsCheckable = true,
                                    IsChecked = i == _skinIndex };
            mi.Click += (_, _) =>
            {
                _skinIndex = idx;
                _view.SkinData = Skins[idx];
                _view.InvalidateVisual();
            };
            cm.Items.Add(mi);
        }
        cm.Items.Add(new Separator());
        var ct = new MenuItem { Header = "Click-through opacity 70%", IsCheckable = true,
                                IsChecked = Opacity < 1.0 };
        // Flips between full opacity and 0.7. The check mark is recomputed from Opacity each time
        // the menu is built.
        ct.Click += (_, _) => Opacity = Opacity < 1.0 ? 1.0 : 0.7;
        cm.Items.Add(ct);
        cm.Items.Add(K.MI("Close", () => Close()));
        // A new menu is built on each right-click, so check marks always reflect the current
        // state.
        cm.IsOpen = true;
    }

    private sealed class MiniView : FrameworkElement
    {
        public Skin? SkinData;
        public Snapshot? Snap;
        protected override void OnRender(DrawingContext dc)
        {
            var sk = SkinData; if (sk == null) return;
            double w = ActualWidth, h = ActualHeight;
            // An angle of 90 gives a vertical gradient from Win1 at the top to Win2 at the bottom.
            var bg = new LinearGradientBrush(sk.Win1, sk.Win2, 90);
            // The half-pixel offset centres the 1 px stroke on the pixel grid.
            dc.DrawRoundedRectangle(bg, new Pen(new SolidColorBrush(sk.Stroke), 1), new Rect(0.5, 0.5, w - 1, h - 1), sk.Radius, sk.Radius);
            dc.DrawRoundedRectangle(new SolidColorBrush(sk.Header), null, new Rect(4, 4, w - 8, 22), Math.Max(0, sk.Radius - 4), Math.Max(0, sk.Radius - 4));
            var font = sk.Mono ? new FontFamily("Consolas") : Theme.UiFont;
            dc.DrawText(Txt(sk.Mono ? "PULSETM" : "PulseTM", 11, sk.Title, true), new Point(12, 7));
            var s = Snap;
            if (s == null) return;

            // The hint shows only when no FPS readout is drawn, because both use the same header
            // space.
            if (!s.Procs.Any(p => p.Fps > 5))
                dc.DrawText(Txt("right-click: skins", 9, sk.Dim, false), new Point(w - 92, 9));

            (string key, double frac, string text, Color col)[] tiles =
            {
                ("CPU", s.Cpu / 100.0, Fmt.Pct(s.Cpu, 0), sk.Cpu),
                ("MEM", s.MemPct / 100.0, Fmt.Pct(s.MemPct, 0), sk.Mem),
                ("GPU", (s.MainGpu?.Util ?? double.NaN) / 100.0, Fmt.Pct(s.MainGpu?.Util ?? double.NaN, 0), sk.Gpu),
                ("TEMP", ((!double.IsNaN(s.CpuTempBest)) ? s.CpuTempBest : (s.MainGpu?.TempC ?? double.NaN)) / 110.0,
                         Fmt.Temp(!double.IsNaN(s.CpuTempBest) ? s.CpuTempBest : (s.MainGpu?.TempC ?? double.NaN)), sk.Temp),
            };
            // Picks the process with the highest FPS among those above 5.
            var top = s.Procs.Where(p => p.Fps > 5).OrderByDescending(p => p.Fps).FirstOrDefault();
            if (top != null)
            {
                var fpsText = Txt($"{top.Fps:0} FPS", 13, sk.Title, true);
                dc.DrawText(fpsText, new Point(w - fpsText.Width - 14, 6));
                var sub = Txt($"{System.IO.Path.GetFileNameWithoutExtension(top.Name)}  {top.FrameMs:0.0} ms  1% {top.LowFps:0}", 9, sk.Dim, false);
                dc.DrawText(sub, new Point(84, 9));
            }

            // Splits the width less an 8 px margin per side, so a 300 px window gives 71 px tiles.
            double tileW = (w - 16) / tiles.Length;
            double tileTop = 34, bottom = h - 30;
            for (int i = 0; i < tiles.Length; i++)
            {
                var t = tiles[i];
                double x = 8 + i * tileW;
                // Extends 24 px below bottom so the tile background also covers the label and
                // value.
                dc.DrawRectangle(new SolidColorBrush(sk.Tile), null, new Rect(x + 4, tileTop, tileW - 8, bottom - tileTop + 24));
                int seg = 12;
                // At 190 px high, bottom is 160 and segH is (160 - 34 - 6) / 12 = 10.
                double segH = (bottom - tileTop - 6) / seg;
                double frac = double.IsNaN(t.frac) ? 0 : Math.Max(0, Math.Min(1, t.frac));
                // NaN lights nothing, and values are clamped then rounded. For example, 0.46 * 12
                // = 5.52 lights 6 segments.
                int lit = (int)Math.Round(frac * seg);
                for (int j = 0; j < seg; j++)
                {
                    // j = 0 is the lowest segment, so lit segments fill upward.
                    double segY = bottom - (j + 1) * segH;
                    dc.DrawRectangle(new SolidColorBrush(j < lit ? t.col : sk.Unlit), null,
                        new Rect(x + 12, segY + 1, tileW - 24, segH - 2));
                }
                var lab = Txt(t.key, 9.5, sk.Dim, true);
                dc.DrawText(lab, new Point(x + tileW / 2 - lab.Width / 2, bottom + 1));
                // Black text would vanish on a black tile (the Classic skin), so values switch to
                // lime.
                var val = Txt(t.text, 11, sk.Text == Colors.Black ? Colors.Lime : t.col, true);
                dc.DrawText(val, new Point(x + tileW / 2 - val.Width / 2, bottom + 11));
            }

            // A local function that captures the skin's font and passes a fixed 1.25
            // pixels-per-DIP.
            FormattedText Txt(string text, double size, Color c, bool bold = false) =>
                new(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface(font, FontStyles.Normal,
                        bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                    size, new SolidColorBrush(c), 1.25);
        }
    }
}
