using System.Windows.Controls.Primitives;
using PulseTM.Core;
using PulseTM.UI;

namespace PulseTM.Pages;

/// <summary>The machine at a glance: a VFD line, a meter tile per resource, the busiest processes and per-core load.</summary>
public sealed class SummaryPage : PageBase
{
    /// <summary>One resource: segment meter, figures and a small history graph.</summary>
    sealed class Tile
    {
        public readonly SegMeter Meter;
        public readonly TextBlock Value, Sub = K.T("", 11, "TextDim");
        public readonly Graph Graph;
        public readonly Border Card;

        public Tile(string name, string brush, Func<Palette, Color> col, params Series[] series)
        {
            Meter = new SegMeter { ColorOf = col, Width = 16, SegH = 4, Gap = 2, Margin = new Thickness(0, 0, 10, 0) };
            Value = K.T("—", 20, brush);
            Graph = new Graph { Height = 56, Compact = true, GridCols = 6, GridRows = 2, BorderOf = col, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var s in series) Graph.Series.Add(s);
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            var right = K.Col(K.T(name, 11, "TextDim"), Value, Sub, Graph);
            Grid.SetColumn(right, 1);
            g.Children.Add(Meter); g.Children.Add(right);
            Card = K.Card(g, "Border", new Thickness(10, 8, 10, 8));
            Card.Margin = new Thickness(0, 0, 8, 8);
        }

        public void Set(double fraction, string value, string sub)
        {
            Meter.Value = fraction; Value.Text = value; Sub.Text = sub;
            Graph.Refresh();
        }
    }

    // Hist.Temp records the hottest thermal zone, while this page shows CpuTempBest (the sensor
    // reading where one runs), so the tile keeps its own history of that figure.
    readonly Series _cpuTemp = new(Hist.N, p => p.Temp) { Max = 110 };
    Snapshot? _tempOf;
    readonly VfdHeader _vfd = new() { FontSize = 18, Height = 34 };
    readonly Tile _cpu, _mem, _gpu, _disk, _net, _temp;
    readonly TopList _top = new();
    readonly UniformGrid _cores = new();
    readonly List<HSegBar> _coreBars = [];

    public SummaryPage()
    {
        foreach (var h in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            RowDefinitions.Add(new RowDefinition { Height = h });

        Children.Add(K.Header("\uE80F", "Summary"));
        Grid.SetRow(_vfd, 1); Children.Add(_vfd);

        _cpu = new Tile("CPU", "Cpu", p => p.Cpu, Hist.Cpu);
        _mem = new Tile("Memory", "Mem", p => p.Mem, Hist.Mem);
        _gpu = new Tile("GPU", "Gpu", p => p.Gpu, Hist.Gpu);
        _disk = new Tile("Disk", "Disk", p => p.Disk, Hist.DiskActive);
        _net = new Tile("Network", "Net", p => p.Net, Hist.NetRecv, Hist.NetSend);
        _temp = new Tile("CPU temperature", "Temp", p => p.Temp, _cpuTemp);
        _net.Graph.AutoScale = true; _net.Graph.AutoMin = 100_000;   // bits/s
        var tiles = new UniformGrid { Columns = 3, Margin = new Thickness(0, 2, -8, 2) };
        foreach (var t in new[] { _cpu, _mem, _gpu, _disk, _net, _temp }) tiles.Children.Add(t.Card);
        Grid.SetRow(tiles, 2); Children.Add(tiles);

        var bottom = new Grid();
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var procs = new DockPanel();
        var procsTitle = K.T("Top processes — double-click to open in Processes", 12, "TextDim").M(0, 0, 0, 6);
        DockPanel.SetDock(procsTitle, Dock.Top);
        procs.Children.Add(procsTitle); procs.Children.Add(_top);
        var procsCard = K.Card(procs).M(0, 0, 8, 0);
        bottom.Children.Add(procsCard);
        var cores = new DockPanel();
        var coresTitle = K.T("Load per logical processor", 12, "TextDim").M(0, 0, 0, 6);
        DockPanel.SetDock(coresTitle, Dock.Top);
        cores.Children.Add(coresTitle); cores.Children.Add(K.Scroll(_cores));
        var coresCard = K.Card(cores);
        Grid.SetColumn(coresCard, 1); bottom.Children.Add(coresCard);
        Grid.SetRow(bottom, 3); Children.Add(bottom);

        _top.ItemDoubleClicked += p =>
        {
            var w = MainWindow.Instance;
            if (w == null) return;
            // Go builds the Processes page on first use and feeds it the latest sample, so the row
            // exists by the time Select looks for it.
            w.Go("Processes");
            (w.PageOf("Processes") as ProcessesPage)?.Select(p.Pid);
        };
    }

    /// <summary>Drops trademarks and the "@ x GHz" tail, so the live figures fit beside the name on the VFD line.</summary>
    static string ShortName(string name)
    {
        name = name.Replace("(R)", "").Replace("(TM)", "").Replace("  ", " ");
        int at = name.IndexOf(" @ ", StringComparison.Ordinal);
        return (at > 0 ? name[..at] : name).Trim();
    }

    static string Bits(double bps) => bps > 0 ? Fmt.Bits(bps) : "0 bps";

    public override void OnSample(Snapshot s)
    {
        // MainWindow hands the last sample again each time the page is shown; it is recorded once.
        if (s != _tempOf) { _tempOf = s; _cpuTemp.Add(s.CpuTempBest); }
        if (!IsVisible) return;

        // The sampler reads the CPU name on its own thread once it starts, after this page exists.
        _vfd.Left = ShortName(App.Sampler.CpuName);
        // The VFD font has no em dash, so a missing reading shows as "--".
        _vfd.Right = $"{Fmt.Pct(s.Cpu, 0)}  {Fmt.MHz(s.CpuMHz)}  {Fmt.Temp(s.CpuTempBest)}".Replace("—", "--");

        _cpu.Set(s.Cpu / 100, Fmt.Pct(s.Cpu, 0), $"{Fmt.MHz(s.CpuMHz)} · {s.ProcessCount} processes");
        _mem.Set(s.MemPct / 100, Fmt.Pct(s.MemPct, 0), $"{Fmt.Bytes(s.MemUsed)} of {Fmt.Bytes(s.MemTotal)}");
        var g = s.MainGpu;
        _gpu.Set((g?.Util ?? double.NaN) / 100, Fmt.Pct(g?.Util ?? double.NaN, 0), g?.Name ?? "No GPU found");
        _disk.Set(s.DiskTotalActive / 100, Fmt.Pct(s.DiskTotalActive, 0), $"Read {Fmt.Rate(s.DiskTotalRead)} · Write {Fmt.Rate(s.DiskTotalWrite)}");
        // The meter shares the graph's scale (the same NiceCeil of 110 % of the recent peak), so
        // both read the same height.
        double scale = Graph.NiceCeil(Math.Max(_net.Graph.AutoMin, Math.Max(Hist.NetRecv.MaxValue(), Hist.NetSend.MaxValue())) * 1.10);
        double recv = s.NetTotalRecv * 8, send = s.NetTotalSend * 8;
        _net.Set(Math.Max(recv, send) / scale, "↓ " + Bits(recv), $"↑ {Bits(send)} · scale {Fmt.Bits(scale)}");
        double t = s.CpuTempBest, gt = g?.TempC ?? double.NaN;
        _temp.Set(t / 110, Fmt.Temp(t), (double.IsNaN(s.CpuTempSensor) ? "Hottest thermal zone" : "CPU sensor") +
            (double.IsNaN(gt) ? "" : " · GPU " + Fmt.Temp(gt)));

        _top.SetItems(s.Procs.OrderByDescending(p => p.Cpu).ThenByDescending(p => p.PrivateWs).Take(_top.Capacity).ToList());

        // Bars are rebuilt only when the processor count changes.
        if (_coreBars.Count != s.CoreUtil.Length)
        {
            _cores.Children.Clear(); _coreBars.Clear();
            _cores.Columns = s.CoreUtil.Length > 16 ? 2 : 1;
            for (int i = 0; i < s.CoreUtil.Length; i++)
            {
                var bar = new HSegBar { Gradient = true, Height = 10, SegW = 4, Gap = 2 };
                var label = K.T(i.ToString(), 10, "TextFaint");
                label.Width = 22;
                DockPanel.SetDock(label, Dock.Left);
                var row = new DockPanel { Margin = new Thickness(0, 2, 8, 2) };
                row.Children.Add(label); row.Children.Add(bar);
                _coreBars.Add(bar); _cores.Children.Add(row);
            }
        }
        for (int i = 0; i < _coreBars.Count; i++) _coreBars[i].Value = s.CoreUtil[i] / 100;
    }
}
