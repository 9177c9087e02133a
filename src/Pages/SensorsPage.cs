using System.Windows.Controls.Primitives;
using PulseTM.Core;
using PulseTM.UI;

namespace PulseTM.Pages;

/// <summary>
/// Everything PulseTM reads about temperatures, power, voltages, fans and clocks: the ACPI thermal
/// zones with their history, NVIDIA GPUs through NVML, and every reading of the running monitoring
/// tools, grouped by tool and sensor.
/// </summary>
public sealed class SensorsPage : PageBase
{
    readonly TextBlock _status = K.T("", 12, "TextDim");
    readonly UniformGrid _zones = new() { Columns = 2 };
    readonly TextBlock _noZones = K.T("Windows reports no ACPI thermal zones on this PC.", 12, "TextFaint");
    readonly Dictionary<string, Graph> _zoneGraphs = new();
    readonly StackPanel _gpus = new();
    readonly TextBlock _noGpus = K.T("No NVIDIA GPU found. GPU temperature, power, clocks and fan come from the NVIDIA driver's management library (nvml.dll).", 12, "TextFaint");
    readonly List<(string Name, TextBlock[] Vals)> _gpuRows = [];
    readonly StackPanel _sources = new();
    // Which (source, sensor, label) each value block shows, in Sensors.Readings order.
    readonly List<(string, string, string)> _keys = [];
    readonly List<TextBlock> _vals = [];

    public SensorsPage()
    {
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        Children.Add(K.Header("\uE945", "Sensors"));

        _status.TextWrapping = TextWrapping.Wrap; _status.TextTrimming = TextTrimming.None;
        _noGpus.TextWrapping = TextWrapping.Wrap; _noGpus.TextTrimming = TextTrimming.None;
        var scroll = K.Scroll(K.Col(
            K.M(_status, 0, 0, 0, 6),
            Section("Thermal zones", "Temp"), _noZones, _zones,
            Section("NVIDIA GPUs", "Gpu"), _noGpus, _gpus,
            _sources));
        Grid.SetRow(scroll, 1); Children.Add(scroll);
    }

    static TextBlock Section(string title, string brush) => K.M(K.T(title, 15, brush, FontWeights.SemiBold), 0, 12, 0, 6);

    public override void OnSample(Snapshot s)
    {
        if (!IsVisible) return;
        ShowZones(s);
        ShowGpus(s);
        ShowReadings(s, Sensors.Readings);
    }

    void ShowZones(Snapshot s)
    {
        foreach (var (name, c) in s.Zones)
        {
            if (!_zoneGraphs.TryGetValue(name, out var g))
            {
                // Hist.Push has already made the zone's series for this snapshot.
                if (!Hist.Zones.TryGetValue(name, out var series)) continue;
                g = new Graph { Height = 90, BorderOf = p => p.Temp, Margin = new Thickness(0, 0, 8, 8) };
                g.Series.Add(series);
                _zoneGraphs[name] = g; _zones.Children.Add(g);
            }
            // The series' own 110 °C ceiling sets the scale; the axis labels follow the °C/°F setting.
            g.LeftTop = Fmt.Temp(110); g.LeftMid = Fmt.Temp(55); g.LeftBottom = Fmt.Temp(0);
            g.TopLeftLabel = $"{name}   {Fmt.Temp(c)}";
            g.Refresh();
        }
        _noZones.Visibility = _zoneGraphs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void ShowGpus(Snapshot s)
    {
        // Sampler copies NVML's readings onto the matching adapter; the other adapters keep NaN.
        var nv = s.Gpus.Where(g => !double.IsNaN(g.TempC) || !double.IsNaN(g.PowerW) || !double.IsNaN(g.CoreMHz)).ToList();
        if (!nv.Select(g => g.Name).SequenceEqual(_gpuRows.Select(r => r.Name)))
        {
            _gpus.Children.Clear(); _gpuRows.Clear();
            foreach (var g in nv)
            {
                var v = Enumerable.Range(0, 7).Select(_ => K.T("—", 17)).ToArray();
                _gpuRows.Add((g.Name, v));
                var card = K.Card(K.Col(K.T(g.Name, 13, "Gpu", FontWeights.SemiBold),
                    PowerPage.FigureRow(("Temperature", v[0]), ("Board power", v[1]), ("Power limit", v[2]), ("Core clock", v[3]),
                                    ("Memory clock", v[4]), ("Fan", v[5]), ("Memory", v[6]))), "Border", new Thickness(12, 8, 12, 4));
                _gpus.Children.Add(K.M(card, 0, 0, 0, 8));
            }
        }
        for (int i = 0; i < nv.Count; i++)
        {
            var (g, v) = (nv[i], _gpuRows[i].Vals);
            v[0].Text = Fmt.Temp(g.TempC);
            v[1].Text = Fmt.Watts(g.PowerW);
            v[2].Text = Fmt.Watts(g.PowerLimitW);
            v[3].Text = Fmt.MHz(g.CoreMHz);
            v[4].Text = Fmt.MHz(g.MemMHz);
            v[5].Text = Fmt.Pct(g.FanPct, 0);
            v[6].Text = $"{Fmt.Bytes(g.DedicatedUsed)} / {Fmt.Bytes(g.DedicatedTotal)}";
        }
        _noGpus.Visibility = nv.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void ShowReadings(Snapshot s, IReadOnlyList<Sensors.Reading> rs)
    {
        // The sources are taken from this list rather than Sensors.Sources, which a newer poll may
        // already have replaced.
        _status.Text = rs.Count > 0
            ? $"{rs.Count} readings from {string.Join(", ", rs.Select(r => r.Source).Distinct())}. Taken for the CPU: package " +
              $"{Fmt.Temp(s.CpuTempSensor)} and {Fmt.Watts(s.CpuPowerSensor)}, core {Volts(s.CpuVcore)}."
            : "No sensor source is running. Settings tells which tools PulseTM reads sensors from.";
        // The blocks are rebuilt only when the set of readings changes (a tool started or
        // stopped); otherwise each sample just rewrites the values.
        if (!rs.Select(r => (r.Source, r.Sensor, r.Label)).SequenceEqual(_keys)) Rebuild(rs);
        for (int i = 0; i < rs.Count; i++) _vals[i].Text = Format(rs[i]);
    }

    void Rebuild(IReadOnlyList<Sensors.Reading> rs)
    {
        _sources.Children.Clear(); _keys.Clear(); _vals.Clear();
        var vals = new TextBlock[rs.Count];
        // Grouping keeps the order in which each source and sensor first appears.
        foreach (var source in rs.Select((r, i) => (r, i)).GroupBy(x => x.r.Source))
        {
            _sources.Children.Add(Section(source.Key, "Accent"));
            foreach (var sensor in source.GroupBy(x => x.r.Sensor))
            {
                var wrap = new WrapPanel();
                foreach (var (r, i) in sensor)
                {
                    var stat = K.Stat(r.Label, out vals[i], 14, BrushOf(r.Unit));
                    stat.Width = 190; stat.Margin = new Thickness(0, 2, 10, 6); stat.ToolTip = r.Label;
                    wrap.Children.Add(stat);
                }
                var title = K.T(sensor.Key == "" ? source.Key : sensor.Key, 13, "Text", FontWeights.SemiBold);
                _sources.Children.Add(K.M(K.Card(K.Col(K.M(title, 0, 0, 0, 6), wrap), "Border", new Thickness(12, 8, 12, 4)), 0, 0, 0, 8));
            }
        }
        _keys.AddRange(rs.Select(r => (r.Source, r.Sensor, r.Label)));
        _vals.AddRange(vals);
    }

    static string BrushOf(string unit) => unit switch { "°C" => "Temp", "W" => "Power", "MHz" => "Clock", _ => "Text" };

    static string Volts(double v) => double.IsNaN(v) ? "—" : v.ToString("0.000") + " V";

    static string Format(Sensors.Reading r) => r.Unit switch
    {
        "°C" => Fmt.Temp(r.Value),
        "W" => Fmt.Watts(r.Value),
        "V" => Volts(r.Value),
        "MHz" => Fmt.MHz(r.Value),
        "%" => Fmt.Pct(r.Value),
        _ => (r.Value.ToString("0.##") + " " + r.Unit).TrimEnd(),
    };
}
