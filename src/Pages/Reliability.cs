/*
 * Two WPF pages built on a shared grid layout. One summarises reliability events read from the
 * Windows event logs over a chosen range of days. The other lists the process start and exit
 * events that Core.Activity holds. Each page builds its controls once in its constructor, and
 * every filter change, refresh or new data set goes through one Apply method that recomputes the
 * grids and labels. The reliability page reads its data on a background task and applies it
 * through the Dispatcher, dropping stale loads. The activity page marks itself dirty when an entry
 * is added and rebuilds on the next sample while it is visible.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Media;
using PulseTM.Core; using PulseTM.UI;

namespace PulseTM.Pages
{
    /// Windows Reliability Monitor data: app crashes and hangs, blue screens, unexpected shutdowns, hardware errors (WHEA), service crashes and boot times.
    public sealed class ReliabilityPage : PageBase
    {
        public ReliabilityPage()
        {
            // Rows from top: header, summary strip, boot chart with the per-app table, filter bar
            // with notes, and the main event grid, which takes the remaining height.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // The 30-day chip starts selected to match the initial _days of 30. Changing the range
            // needs a fresh event-log read, so these chips call Load, while the kind chips only
            // re-run Apply.
            var days = K.Row(K.Chip("7 days", "reldays", false, () => { _days = 7; Load(); }), K.Chip("30 days", "reldays", true, () => { _days = 30; Load(); }), K.Chip("90 days", "reldays", false, () => { _days = 90; Load(); }));
            Children.Add(K.Header("\uE8C9", "Reliability", days, K.Btn("Reliability Monitor", () => Safe.Shell("perfmon.exe", "/rel"), "\uE8A7", "Btn"), K.Btn("Refresh", Load, "\uE72C", "Btn")));

            var strip = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // The value TextBlocks are the fields themselves, so Apply can later write their Text
            // directly. Each tuple adds one column, giving five cards.
            foreach (var (name, value) in new[] { ("App crashes", _cCrash), ("App hangs", _cHang), ("Blue screens", _cBsod), ("Unexpected shutdowns", _cPower), ("Average boot", _cBoot) })
            {
                strip.ColumnDefinitions.Add(new ColumnDefinition());
                var label = K.T(name, 11, "TextDim");
                // Kept so Apply can rename this card to "Boots recorded" when boots exist but none
                // has a usable time.
                if (name == "Average boot") _bootLabel = label;
                var card = K.Card(K.Col(label, value), "Border", new Thickness(12, 8, 12, 8));
                // The first card has no left margin and the last has no right margin. Inner edges
                // get 4 on each side, so neighbouring cards sit 8 apart.
                card.Margin = new Thickness(name == "App crashes" ? 0 : 4, 0, name == "Average boot" ? 0 : 4, 0);
                // The column was just added, so Count - 1 is its index.
                Grid.SetColumn(card, strip.ColumnDefinitions.Count - 1); strip.Children.Add(card);
            }
            Grid.SetRow(strip, 1); Children.Add(strip);

            var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // The boot chart gets 1.4 of the 2.4 star units and the per-app table gets the rest.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(_boots);
            _boots.Margin = new Thickness(0, 0, 8, 0);
            _byApp.Height = 130; _byApp.Columns.Add(K.GC("Most crashes / hangs", "App", 220)); _byApp.Columns.Add(K.GC("Crashes", "Crashes", 70, true)); _byApp.Columns.Add(K.GC("Hangs", "Hangs", 70, true)); _byApp.Columns.Add(K.GC("Last", "Last", 120));
            Grid.SetColumn(_byApp, 1); row.Children.Add(_byApp);
            Grid.SetRow(row, 2); Children.Add(row);

            var filter = K.Row();
            // No item Kind equals "Shutdowns". Apply maps that chip to any kind containing
            // "shutdown" or "Power loss".
            foreach (var f in new[] { "All", "App crash", "App hang", "Blue screen", "Shutdowns", "Hardware error (WHEA)", "Service crashed" })
            { filter.Children.Add(K.Chip(f, "relchip", f == "All", () => { _kind = f; Apply(); })); }
            var bar = K.Col(filter, K.M(_notes, 2, 6, 0, 6));
            _notes.TextWrapping = TextWrapping.Wrap;
            Grid.SetRow(bar, 3); Children.Add(bar);

            _grid.Columns.Add(K.GC("Time", "TimeText", 150)); _grid.Columns.Add(K.GC("Type", "Kind", 170)); _grid.Columns.Add(K.GC("Program", "App", 200)); _grid.Columns.Add(K.GC("Details", "Detail", 600));
            _grid.ContextMenu = K.Menu(K.MI("Search this error online", () => { if (_grid.SelectedItem is Reliability.Item it) ProcOps.SearchOnline($"{it.App} {it.Kind} {it.Detail}"); }, multi: true), K.MI("Copy", () => { if (_grid.SelectedItem is Reliability.Item it) Clipboard.SetText($"{it.TimeText}\t{it.Kind}\t{it.App}\t{it.Detail}"); }, multi: true));
            Grid.SetRow(_grid, 4); Children.Add(_grid);
        }

        /// <summary>
        /// Loads only on first display. Later showings reuse the previous result until Refresh is
        /// used.
        /// </summary>
        public override void OnShown() { if (_res == null) Load(); }
        public override void OnRefresh() => Load();

        private void Load()
        {
            _notes.Text = "Reading event logs…";
            var days = _days;
            // Reads the event logs off the UI thread. The day count is copied first, so a chip
            // clicked mid-load doesn't change this request. The result is applied through the
            // Dispatcher because Apply touches controls. A load whose day count is no longer the
            // chosen one is dropped, so an older range finishing last can't replace the newer.
            Task.Run(() => Reliability.Load(days)).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() => { if (days != _days) return; _res = t.Result; Apply(); })));
        }

        private void Apply()
        {
            // Chips can fire before the first load finishes, and there is nothing to show until
            // then.
            if (_res == null) return;
            var items = _res.Items;
            _cCrash.Text = items.Count(i => i.Kind == "App crash").ToString();
            _cHang.Text = items.Count(i => i.Kind == "App hang").ToString();
            _cBsod.Text = items.Count(i => i.Kind == "Blue screen").ToString();
            // Uses the same case-sensitive rule as the Shutdowns filter, so the card count and
            // that filter's rows agree.
            _cPower.Text = items.Count(i => i.Kind.Contains("shutdown") || i.Kind.Contains("Power loss")).ToString();

            // Boots whose seconds are NaN or not positive count as untimed and are left out of the
            // average and the chart.
            var timed = _res.Boots.Where(b => !double.IsNaN(b.BootSeconds) && b.BootSeconds > 0).ToList();
            // Example: timed boots of 20, 30 and 40 s show "30.0 s". Five boots with no timing
            // show "5", and the next line relabels the card. With no boots at all, a dash is
            // shown.
            _cBoot.Text = timed.Count > 0 ? timed.Average(b => b.BootSeconds).ToString("0.0") + " s" : _res.Boots.Count > 0 ? _res.Boots.Count.ToString() : "—";
            if (_bootLabel != null) _bootLabel.Text = timed.Count > 0 ? "Average boot" : _res.Boots.Count > 0 ? "Boots recorded" : "Average boot";

            var line = new Series(Math.Max(2, timed.Count), p => p.Accent, true);
            foreach (var b in timed) line.Add(b.BootSeconds);
            _boots.Series.Clear(); _boots.Series.Add(line);
            // timed keeps the order of _res.Boots, so [^1] is its last entry. With no timed boots,
            // the label explains why the chart is empty.
            _boots.TopLeftLabel = timed.Count > 0 ? $"Boot time — last {timed[^1].BootSeconds:0.0} s, best {timed.Min(b => b.BootSeconds):0.0} s, worst {timed.Max(b => b.BootSeconds):0.0} s" : "Boot times need administrator rights (Diagnostics-Performance log)";
            _boots.Refresh();

            // Groups crashes and hangs by app name, ignoring case, so differently cased names
            // merge under the first spelling seen. Groups are ranked by crashes plus hangs: 2
            // crashes and 1 hang (3) rank above 2 crashes alone. Last is the newest time in the
            // general short date/time pattern.
            _byApp.ItemsSource = items.Where(i => i.Kind == "App crash" || i.Kind == "App hang").GroupBy(i => i.App, StringComparer.OrdinalIgnoreCase).Select(g => new { App = g.Key, Crashes = g.Count(x => x.Kind == "App crash"), Hangs = g.Count(x => x.Kind == "App hang"), Last = g.Max(x => x.Time).ToString("g") }).OrderByDescending(x => x.Crashes + x.Hangs).ToList();
            // Rebuilt from the cached result on every chip click, without rereading the logs.
            _grid.ItemsSource = items.Where(i => _kind == "All" || i.Kind == _kind || (_kind == "Shutdowns" && (i.Kind.Contains("shutdown") || i.Kind.Contains("Power loss")))).ToList();
            // Distinct drops notes that repeat.
            _notes.Text = $"Last {_days} days from the Windows event logs." + (_res.Notes.Count > 0 ? "  " + string.Join("  ", _res.Notes.Distinct()) : "") + (App.IsAdmin ? "" : "  Run as administrator for boot times.");
        }

        private readonly DataGrid _grid = new DataGrid();
        private readonly DataGrid _byApp = new DataGrid();
        private readonly Graph _boots = new Graph { Height = 130, BorderOf = p => p.Accent, TopLeftLabel = "Boot time (seconds), oldest → newest", AutoScale = true, AutoMin = 10, EndDots = true };
        private readonly TextBlock _cCrash = K.T("—", 22, "Alert"), _cHang = K.T("—", 22, "Warn"), _cBsod = K.T("—", 22, "Alert"), _cPower = K.T("—", 22, "Warn"), _cBoot = K.T("—", 22, "Accent"), _notes = K.T("", 11, "TextFaint");
        /// <summary>
        /// Set in the constructor once the "Average boot" card is built.
        /// </summary>
        private TextBlock? _bootLabel;
        /// <summary>
        /// Null until the first load completes. OnShown and Apply test it.
        /// </summary>
        private Reliability.Result? _res;
        private string _kind = "All";
        /// <summary>
        /// Only the day chips change this, and each change is followed by a reload.
        /// </summary>
        private int _days = 30;
    }

    /// PulseTM's own process log — every process that started and exited since it began running, with the parent that launched it and how long it lived.
    public sealed class ActivityPage : PageBase
    {
        public ActivityPage()
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // The Short-lived chip filters on the kind text "Started + exited", which Apply
            // compares exactly.
            var types = K.Row(K.Chip("All", "actchip", true, () => { _kind = "All"; Apply(); }), K.Chip("Started", "actchip", false, () => { _kind = "Started"; Apply(); }), K.Chip("Exited", "actchip", false, () => { _kind = "Exited"; Apply(); }), K.Chip("Short-lived", "actchip", false, () => { _kind = "Started + exited"; Apply(); }));
            // The text is trimmed before filtering, so surrounding spaces don't block a match.
            var search = K.Search("Filter by name, parent, command line or PID", t => { _filter = t.Trim(); _dirty = true; Apply(); }, 280);
            // Clear empties the shared log itself, not just this view, and then redraws.
            Children.Add(K.Header("\uE916", "Activity", types, K.WithHint(search), K.Btn("Export CSV", Export, "\uE74E", "Btn"), K.Btn("Clear", () => { Core.Activity.Clear(); Apply(); }, "\uE74D", "Btn")));

            _info.Margin = new Thickness(2, 0, 0, 8); _info.TextWrapping = TextWrapping.Wrap;
            Grid.SetRow(_info, 1); Children.Add(_info);

            _grid.Columns.Add(K.GC("Time", "Time", 150, format: "{0:HH:mm:ss  MMM d}"));
            _grid.Columns.Add(K.GC("Event", "Kind", 110));
            _grid.Columns.Add(K.GC("Process", "Name", 190));
            _grid.Columns.Add(K.GC("PID", "Pid", 64, true));
            _grid.Columns.Add(K.GC("Parent", "Parent", 170));
            _grid.Columns.Add(K.GC("Lived", "Lifetime", 80, true));
            _grid.Columns.Add(K.GC("User", "User", 100));
            _grid.Columns.Add(K.GC("Command line", "CommandLine", 600));
            _grid.Columns.Add(K.GC("Ancestry", "Chain", 500));
            _grid.ContextMenu = K.Menu(
                K.MI("Copy command line", () => { if (_grid.SelectedItem is Core.Activity.Entry e) Clipboard.SetText(e.CommandLine ?? ""); }, multi: true),
                K.MI("Open file location", () => ProcOps.OpenLocation((_grid.SelectedItem as Core.Activity.Entry)?.Path), multi: true),
                K.MI("Check file on VirusTotal", () => Security.OpenVirusTotal((_grid.SelectedItem as Core.Activity.Entry)?.Path), multi: true),
                K.MI("Search online", () => ProcOps.SearchOnline((_grid.SelectedItem as Core.Activity.Entry)?.Name ?? ""), multi: true));
            Grid.SetRow(_grid, 2); Children.Add(_grid);

            // The handler only sets a flag. The rebuild waits for the next OnSample while the page
            // is visible, so a burst of new processes costs one rebuild.
            Core.Activity.Added += _ => _dirty = true;
        }

        /// <summary>
        /// Entries may have arrived while hidden, and OnSample skips hidden pages, so showing
        /// always rebuilds.
        /// </summary>
        public override void OnShown() { _dirty = true; Apply(); }
        public override void OnSample(Snapshot s) { if (IsVisible && _dirty) Apply(); }

        private void Apply()
        {
            // Cleared before reading the snapshot, so an Added event during the rebuild flags the
            // next sample again.
            _dirty = false;
            var all = Core.Activity.Snapshot();
            // A PID must match the filter text exactly. Name, parent and command line match on a
            // case-insensitive substring, and a null field never matches. Example: "12" matches
            // PID 12 and any name containing "12", but not PID 120 unless its name or command line
            // contains "12".
            var shown = all.Where(e =>
                    (_kind == "All" || e.Kind == _kind)
                    && (_filter.Length == 0 || e.Pid.ToString() == _filter || (e.Name?.IndexOf(_filter, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 || (e.Parent?.IndexOf(_filter, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 || (e.CommandLine?.IndexOf(_filter, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0))
                .OrderByDescending(e => e.Time).Take(3000).ToList();
            _grid.ItemsSource = shown;
            _info.Text = $"{all.Count} events since PulseTM started — every process start and exit with its parent, command line and full ancestry."
                + (App.IsAdmin ? " Administrator mode also catches processes that live less than a second." : " Run as administrator to also catch processes that live less than a second.");
        }

        private void Export()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog { FileName = $"PulseTM activity {DateTime.Now:yyyy-MM-dd HHmm}.csv", Filter = "CSV|*.csv" };
            if (dlg.ShowDialog() != true) return;
            // Exports the whole snapshot, ignoring the chips and the search. Numeric PIDs are
            // written bare and text fields go through Q. Failures are reported under the "Export
            // activity" label.
            Safe.Run(() => System.IO.File.WriteAllLines(dlg.FileName, new[] { "Time,Event,Process,PID,Parent,ParentPID,Lived,User,CommandLine,Path,Ancestry" }.Concat(Core.Activity.Snapshot().Select(e => string.Join(",", Q(e.Time.ToString("s")), Q(e.Kind), Q(e.Name), e.Pid, Q(e.Parent), e.ParentPid, Q(e.Lifetime), Q(e.User), Q(e.CommandLine), Q(e.Path), Q(e.Chain))))), "Export activity");
        }
        /// <summary>
        /// Quotes a CSV field by doubling inner quotes and wrapping it in quotes. Null becomes an
        /// empty quoted field. Example: say "hi" becomes "say ""hi""".
        /// </summary>
        internal static string Q(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

        private readonly DataGrid _grid = new DataGrid();
        private readonly TextBlock _info = K.T("", 11, "TextDim");
        private string _filter = "", _kind = "All";
        /// <summary>
        /// Starts true so the first visible sample builds the grid.
        /// </summary>
        private bool _dirty = true;
    }
}
