using PulseTM.Core;
using PulseTM.UI;

namespace PulseTM.Pages;

/// <summary>
/// Runs the quick benchmarks in Core.Bench and lists the saved results, which live in the data
/// folder so the uninstall can offer to delete them.
/// </summary>
public sealed class BenchmarksPage : PageBase
{
    static readonly TimeSpan PerTest = TimeSpan.FromSeconds(3);
    static string FilePath => Path.Combine(App.DataDir, "benchmarks.json");

    readonly Button _run, _cancel;
    readonly HSegBar _bar = new() { ColorOf = p => p.Accent, Height = 12, SegW = 6, Gap = 2, Visibility = Visibility.Collapsed };
    readonly TextBlock _status = K.T("", 11, "TextDim"),
                       _single = V(), _multi = V(), _mem = V(), _write = V(), _read = V(), _multiLabel = K.T("All threads", 11, "TextDim");
    readonly DataGrid _grid = new();
    List<Bench.Result>? _results;
    CancellationTokenSource? _cts;

    static TextBlock V() => K.T("—", 17);

    public BenchmarksPage()
    {
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });

        _run = K.Btn("Run benchmarks", Start, "\uE768", "AccentBtn");
        _cancel = K.Btn("Cancel", () => _cts?.Cancel(), "\uE711");
        _cancel.IsEnabled = false;
        Children.Add(K.Header("\uE916", "Benchmarks", _run, _cancel));

        var latest = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        foreach (var (label, value) in new[] { (K.T("CPU, one thread", 11, "TextDim"), _single), (_multiLabel, _multi),
                     (K.T("Memory copy", 11, "TextDim"), _mem), (K.T("Disk write", 11, "TextDim"), _write), (K.T("Disk read", 11, "TextDim"), _read) })
        {
            latest.ColumnDefinitions.Add(new ColumnDefinition());
            var col = K.Col(label, value);
            Grid.SetColumn(col, latest.ColumnDefinitions.Count - 1); latest.Children.Add(col);
        }
        var top = K.Col(K.T("Latest run", 13, "TextDim"), latest, _bar, _status.M(0, 4, 0, 8));
        _status.TextWrapping = TextWrapping.Wrap;
        Grid.SetRow(top, 1); Children.Add(top);

        var note = K.T($"Each test runs for about {PerTest.TotalSeconds:0} seconds. CPU scores are millions of steps per second of a fixed integer workload, "
            + "on one thread and on every logical processor. Memory copy moves a 256 MB buffer. The disk test writes a temporary file "
            + "in the temp folder (write-through, up to 1 GB), reads it back past the file cache and deletes it. "
            + "Close busy programs for steady numbers.", 11, "TextFaint");
        note.TextWrapping = TextWrapping.Wrap; note.TextTrimming = TextTrimming.None; note.Margin = new Thickness(0, 0, 0, 10);
        Grid.SetRow(note, 2); Children.Add(note);

        _grid.Columns.Add(K.GC("Time", "TimeText", 130));
        _grid.Columns.Add(K.GC("CPU", "Cpu", 260));
        _grid.Columns.Add(K.GC("Threads", "Threads", 65, true));
        Col("One thread", "SingleText", "SingleScore", 95);
        Col("All threads", "MultiText", "MultiScore", 95);
        Col("Memory copy", "MemText", "MemBps", 105);
        _grid.Columns.Add(K.GC("Drive", "Drive", 55));
        Col("Disk write", "WriteText", "WriteBps", 95);
        Col("Disk read", "ReadText", "ReadBps", 95);
        Grid.SetRow(_grid, 3); Children.Add(_grid);
    }

    // Text columns sort by the number behind them.
    void Col(string header, string text, string number, double width)
    {
        var c = K.GC(header, text, width, true); c.SortMemberPath = number; _grid.Columns.Add(c);
    }

    public override void OnShown() { if (_results == null) Safe.Run(() => Show(Bench.Load(FilePath)), "Load benchmark results"); }

    void Start()
    {
        if (_cts != null) return;
        var cts = _cts = new CancellationTokenSource();
        string cpu = App.Sampler.CpuName;
        _run.IsEnabled = false; _cancel.IsEnabled = true;
        _bar.Value = 0; _bar.Visibility = Visibility.Visible;
        _status.Text = "Starting…";
        // The disk phases report after every block: pass on a new phase at once, but the same one at most ten times a second.
        string lastPhase = ""; long lastTick = 0;
        void Progress(string phase, double done)
        {
            long now = Environment.TickCount64;
            if (phase == lastPhase && now - lastTick < 100) return;
            lastPhase = phase; lastTick = now;
            Dispatcher.BeginInvoke(() => { _bar.Value = done; _status.Text = $"{phase}…   {done * 100:0}%"; });
        }
        Task.Run(() => Bench.Run(cpu, PerTest, Progress, cts.Token)).ContinueWith(t => Dispatcher.BeginInvoke(() => Done(t, cts)));
    }

    void Done(Task<Bench.Result> t, CancellationTokenSource cts)
    {
        cts.Dispose(); _cts = null;
        _run.IsEnabled = true; _cancel.IsEnabled = false;
        _bar.Visibility = Visibility.Collapsed;
        var err = t.Exception?.GetBaseException();
        if (err is OperationCanceledException) { _status.Text = "Cancelled: nothing was saved."; return; }
        if (err != null) { App.Log("Benchmark: " + err); _status.Text = "The run failed: " + err.Message; return; }
        _status.Text = $"Finished at {t.Result.Time:HH:mm}.";
        Safe.Run(() => Show(Bench.Save(FilePath, t.Result)), "Save benchmark result");
    }

    void Show(List<Bench.Result> results)
    {
        _results = results;
        _grid.ItemsSource = results;
        var r = results.FirstOrDefault();
        _single.Text = r?.SingleText ?? "—";
        _multi.Text = r?.MultiText ?? "—";
        _multiLabel.Text = r != null ? $"All {r.Threads} threads" : "All threads";
        _mem.Text = r?.MemText ?? "—";
        _write.Text = r != null ? $"{r.WriteText}  ({r.Drive.TrimEnd('\\')})" : "—";
        _read.Text = r?.ReadText ?? "—";
        if (_cts == null && r == null) _status.Text = "No saved results yet.";
    }
}
