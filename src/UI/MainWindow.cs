/*
 * Builds the main window and routes the application's live data through it. The window holds a
 * menu row, a sidebar of navigation radio buttons, a content grid of pages created on first visit,
 * and a status bar with flight-recorder controls. Each sampler snapshot is queued onto the
 * window's dispatcher and pushed into Hist. It then goes to the visible page and to the Summary
 * and Performance pages, and is echoed into the status text, tray and mini window. Every page
 * switch passes through Navigate, and window bounds and the start page are written back to
 * App.Settings on closing.
 */
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using PulseTM.Pages;
using PulseTM.Core;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
#pragma warning disable CS0169,CS0414

namespace PulseTM.UI;

/// <summary>
/// Single top-level window; pages, tray and mini window are driven from here rather than
/// subscribing to the sampler themselves.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Set in the constructor, so it refers to the most recently constructed window; other code
    /// uses it to reach Go, PageOf or ToggleRecording.
    /// </summary>
    public static MainWindow? Instance { get; private set; }
    /// <summary>
    /// List order fixes the sidebar order, the Ctrl+digit mapping and the self-test capture order.
    /// </summary>
    private readonly List<NavDef> _nav = new();
    /// <summary>
    /// Pages are added here once and stay as children; switching pages only toggles their
    /// Visibility.
    /// </summary>
    private readonly Grid _content = new();
    /// <summary>
    /// Compared by reference in Navigate to skip re-showing the page already on screen.
    /// </summary>
    private NavDef? _current;
    private TextBlock? _status, _dot, _timer, _adminTag;
    private Button? _recBtn;
    private Ellipse? _recDot;
    /// <summary>
    /// Runs only while recording; it is started and stopped by UpdateRecorderUi.
    /// </summary>
    private readonly DispatcherTimer _clock;
    private Tray? _tray;

    public MainWindow()
    {
        Instance = this;
        Title = "PulseTM — Task Manager" + (App.IsAdmin ? " (Administrator)" : "");
        Width = App.Settings.Width; Height = App.Settings.Height;
        MinWidth = 980; MinHeight = 620;
        // The -10000 bound rejects a stored position far off-screen, such as a Left of -32000, and
        // falls back to centring.
        if (!double.IsNaN(App.Settings.Left) && !double.IsNaN(App.Settings.Top) && App.Settings.Left > -10000)
        {
            WindowStartupLocation = WindowStartupLocation.Manual; Left = App.Settings.Left; Top = App.Settings.Top;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Maximized is applied after Width and Height so that restoring the window uses the saved
        // normal size.
        if (App.Settings.Maximized) WindowState = WindowState.Maximized;
        Topmost = App.Settings.AlwaysOnTop;
        FontFamily = Theme.UiFont; FontSize = 12;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        // Resource references rather than fixed brushes, so applying another theme repaints the
        // window without rebuilding it.
        SetResourceReference(BackgroundProperty, "Bg");
        SetResourceReference(ForegroundProperty, "Text");
        try
        {
            // A missing or unreadable embedded icon is swallowed, and the window keeps its default
            // icon.
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(typeof(App).Assembly.GetManifestResourceStream("PulseTM.ico"));
        }
        catch { }

        // Must run before BuildLayout, because the sidebar is generated by iterating _nav.
        DefineNav();
        Content = BuildLayout();
        // The title-bar call needs a native handle, which exists only from SourceInitialized on;
        // the Theme.Changed handler repeats it and ignores failures.
        SourceInitialized += (_, _) => Native.UseDarkTitleBar(new WindowInteropHelper(this).Handle, Theme.Current.IsDark);
        Theme.Changed += () => { try { Native.UseDarkTitleBar(new WindowInteropHelper(this).Handle, Theme.Current.IsDark); } catch { } };

        // BeginInvoke at Background priority lets input and rendering run ahead of sample
        // processing on the UI thread.
        App.Sampler.Sampled += s => Dispatcher.BeginInvoke(new Action(() => OnSample(s)), DispatcherPriority.Background);
        App.Recorder.StateChanged += () => Dispatcher.BeginInvoke(new Action(UpdateRecorderUi));

        _clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        // Elapsed time is recomputed from RecordStart on each tick instead of counting ticks, so
        // late ticks don't make the display drift.
        _clock.Tick += (_, _) => { if (App.Recorder.Recording) _timer!.Text = FmtTimer(DateTime.Now - App.Recorder.RecordStart); };
        PreviewKeyDown += OnKey;
        Closing += (_, _) => SaveBounds();
        // With MinimizeToTray on, minimizing hides the window entirely; it stays reachable through
        // the tray icon created on Loaded.
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized && App.Settings.MinimizeToTray) Hide(); };
        Loaded += (_, _) =>
        {
            _tray = new Tray(this);
            // An unknown or empty StartPage falls back to the first entry; Navigate here checks
            // the button and lets its Checked handler do the actual switch.
            Navigate(_nav.FirstOrDefault(n => n.Key == App.Settings.StartPage) ?? _nav[0]);
            // self-test hook for unattended verification
            var flag = Path.Combine(App.DataDir, "selftest.flag");
            // The flag is deleted before the run so each flag triggers one self-test, and the
            // return skips the update check for that session.
            if (File.Exists(flag)) { try { File.Delete(flag); } catch { } RunSelfTest(); return; }
            // daily background update check
            if (App.Settings.CheckUpdates && (DateTime.Now - App.Settings.LastUpdateCheck).TotalDays >= 1)
                CheckUpdates(false);
        };
        // Disposing the tray on close removes its notification-area icon.
        Closed += (_, _) => _tray?.Dispose();
        // alert stream → tray notification
        Alerts.Fired += e => Dispatcher.BeginInvoke(() =>
        {
            // Only alerts with Notify set reach the tray, and the trace sentence is appended only
            // when a trace path was recorded.
            if (e.Notify) _tray?.Notify("PulseTM alert", e.Message + (e.TracePath != null ? "\nA trace of the moment was saved." : ""), true);
        });
    }

    /// <summary>
    /// Registration order matters: Ctrl+1 maps to Summary and Ctrl+9 to Power, the ninth entry;
    /// later entries have no digit shortcut.
    /// </summary>
    private void DefineNav()
    {
        // Make is a factory, so no page is constructed until its first visit.
        void N(string key, string title, string glyph, Func<PageBase> make) => _nav.Add(new NavDef { Key = key, Title = title, Glyph = glyph, Make = make });
        N("Summary", "Summary", "\uE80F", () => new SummaryPage());
        N("Performance", "Performance", "\uE9D9", () => new PerformancePage());
        N("Processes", "Processes", "\uE71D", () => new ProcessesPage());
        N("SystemInfo", "System Info", "\uE946", () => new SystemInfoPage());
        N("AppHistory", "App history", "\uE81C", () => new AppHistoryPage());
        N("Startup", "Startup apps", "\uE768", () => new StartupPage());
        N("Users", "Users", "\uE716", () => new UsersPage());
        N("Services", "Services", "\uE90F", () => new ServicesPage());
        N("Power", "Power & Freq", "\uE945", () => new PowerPage());
        N("Recorder", "Flight Recorder", "\uE7C8", () => new RecorderPage());
        N("Connections", "Connections", "\uE774", () => new ConnectionsPage());
        N("Installed", "Installed Apps", "\uE8F1", () => new InstalledAppsPage());
        N("Drivers", "Drivers", "\uE950", () => new DriversPage());
        N("DiskSpace", "Disk Space", "\uEDA2", () => new DiskSpacePage());
        N("Benchmarks", "Benchmarks", "\uE916", () => new BenchmarksPage());
        N("Alerts", "Alerts", "\uE916", () => new AlertsPage());
        N("Sensors", "Sensors", "\uE945", () => new SensorsPage());
        N("Reliability", "Reliability", "\uE774", () => new ReliabilityPage());
        N("Activity", "Activity", "\uE81C", () => new ActivityPage());
        // Settings is registered but left out of the sidebar loop, so it has no Button and is
        // reached only through Go.
        N("Settings", "Settings", "\uE713", () => new SettingsPage());
    }

    // ---------------------------------------------------------------- layout

    private UIElement BuildLayout()
    {
        // Three rows (menu auto-sized, content stretching, 32 px status bar) by two columns (210
        // px sidebar, content).
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var menu = BuildMenu();
        // The menu spans both columns in row 0.
        Grid.SetColumnSpan(menu, 2);
        root.Children.Add(menu);

        // sidebar
        var sideRoot = new DockPanel();
        sideRoot.SetResourceReference(Panel.BackgroundProperty, "Sidebar");
        // The sidebar spans the content and status rows, so the status bar sits only under the
        // content column.
        Grid.SetRow(sideRoot, 1); Grid.SetRowSpan(sideRoot, 2);
        var bottom = BuildSidebarBottom();
        // The bottom block is docked before the scroll viewer is added, so the viewer, as the last
        // child, fills the remaining height.
        DockPanel.SetDock(bottom, Dock.Bottom);
        sideRoot.Children.Add(bottom);
        var side = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var n in _nav)
        {
            if (n.Key == "Settings") continue;
            // A section header is inserted before Power and before Alerts, labelled TOOLS and
            // WATCH respectively.
            if (n.Key == "Power" || n.Key == "Alerts")
            {
                var sep = new DockPanel { Margin = new Thickness(16, 8, 16, 6) };
                sep.Children.Add(K.T(n.Key == "Power" ? "TOOLS" : "WATCH", 9.5, "Accent", FontWeights.SemiBold));
                var line = new System.Windows.Controls.Border { Height = 1, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                line.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Border");
                sep.Children.Add(line);
                side.Children.Add(sep);
            }
            // A shared GroupName makes checking one entry uncheck the others, so only one sidebar
            // item is selected at a time.
            var rb = new RadioButton { GroupName = "nav", Style = (Style)FindResource("Nav"), Content = K.Row(K.M<TextBlock>(K.Icon(n.Glyph, 14), 0, 0, 14, 0), new TextBlock { Text = n.Title, VerticalAlignment = VerticalAlignment.Center }) };
            // Checked fires only on a transition to checked, so clicking the already selected
            // entry does nothing.
            rb.Checked += (_, _) => Navigate(n);
            // Stored so that Go and Navigate can drive selection through the button instead of
            // switching pages directly.
            n.Button = rb;
            side.Children.Add(rb);
        }
        sideRoot.Children.Add(new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        root.Children.Add(sideRoot);

        // Content occupies row 1, column 1, beside the sidebar.
        Grid.SetRow(_content, 1); Grid.SetColumn(_content, 1);
        root.Children.Add(_content);

        var bar = BuildStatusBar();
        Grid.SetRow(bar, 2); Grid.SetColumn(bar, 1);
        root.Children.Add(bar);

        return root;
    }

    private Menu BuildMenu()
    {
        var menu = new Menu { Padding = new Thickness(4, 2, 4, 2), FontSize = 12 };
        menu.SetResourceReference(BackgroundProperty, "Bg");
        var file = new MenuItem { Header = "_File" };
        file.Items.Add(K.MI("Run new task...", RunNewTask, "Ctrl+N"));
        file.Items.Add(K.MI(App.IsAdmin ? "Running as administrator" : "Restart as administrator", App.RestartAsAdmin, enabled: !App.IsAdmin));
        // The install or update entry is shown only when this process is not the installed copy,
        // and its text depends on whether a copy is already installed.
        if (!Setup.RunningInstalled)
            file.Items.Add(K.MI(Setup.IsInstalled ? "Update the installed copy with this build…" : "Install PulseTM on this PC…", InstallFlow));
        file.Items.Add(new Separator());
        file.Items.Add(K.MI("Save rolling 10-min trace...", () => RecorderPage.SaveBuffer()));
        // Go runs first so the Recorder page exists; the null-conditional calls cover a failed
        // page construction.
        file.Items.Add(K.MI("Open trace...", () => { Go("Recorder"); (Find("Recorder")?.Page as RecorderPage)?.OpenTrace(); }));
        file.Items.Add(new Separator());
        file.Items.Add(K.MI("Exit", Close, "Alt+F4"));

        var view = new MenuItem { Header = "_View" };
        // Same action as the F5 branch in OnKey: wake the sampler, then let the visible page
        // refresh.
        view.Items.Add(K.MI("Refresh now", () => { App.Sampler.Poke(); _current?.Page?.OnRefresh(); }, "F5"));
        var speed = new MenuItem { Header = "Update speed" };
        foreach (var (label, sec) in new[] { ("High (0.5 s)", 0.5), ("Normal (1 s)", 1.0), ("Low (2 s)", 2.0), ("Very low (4 s)", 4.0) })
        {
            // A tolerance check marks the current rate; for example, a stored Interval of 1.0
            // checks only "Normal (1 s)".
            var mi = new MenuItem { Header = label, IsCheckable = true, IsChecked = Math.Abs(App.Settings.Interval - sec) < 0.01 };
            mi.Click += (_, _) =>
            {
                App.Settings.Interval = sec;
                App.Sampler.IntervalSec = sec;
                // The loop stops at the first non-MenuItem, which is the separator, so the Paused
                // item keeps its own check state.
                foreach (var item in speed.Items) { if (item is not MenuItem other) break; other.IsChecked = other == mi; }
                App.Settings.Save();
            };
            speed.Items.Add(mi);
        }
        var pause = new MenuItem { Header = "Paused", IsCheckable = true };
        // Pause is only set on the sampler and is not written to settings, so it does not survive
        // a restart.
        pause.Click += (_, _) => App.Sampler.Paused = pause.IsChecked;
        speed.Items.Add(new Separator());
        speed.Items.Add(pause);
        view.Items.Add(speed);
        var top = new MenuItem { Header = "Always on top", IsCheckable = true, IsChecked = App.Settings.AlwaysOnTop };
        // The chained assignment updates the persisted setting and the live Topmost value
        // together.
        top.Click += (_, _) => { Topmost = App.Settings.AlwaysOnTop = top.IsChecked; App.Settings.Save(); };
        view.Items.Add(top);
        var mini = new MenuItem { Header = "Mini overlay window" };
        mini.Click += (_, _) => MiniWindow.Toggle();
        view.Items.Add(mini);
        view.Items.Add(new Separator());
        var themes = new MenuItem { Header = "Theme" };
        foreach (var t in Theme.Names)
        {
            // foreach gives each lambda its own t, so each item applies its own theme.
            themes.Items.Add(K.MI(t, () => SetTheme(t)));
        }
        view.Items.Add(themes);

        var help = new MenuItem { Header = "_Help" };
        help.Items.Add(K.MI("Keyboard shortcuts", () => Dialogs.Info("Keyboard shortcuts",
            "Ctrl+1…9   Switch pages\nCtrl+F     Filter / search\nF5         Refresh\nDelete     End selected task (Processes)\nCtrl+N     Run new task\nCtrl+R     Start / stop flight recording\nCtrl+Shift+M  Mini overlay")));
        help.Items.Add(K.MI("Check for updates…", () => CheckUpdates(true)));
        help.Items.Add(K.MI("Open data folder", () => Safe.Shell(App.DataDir)));
        help.Items.Add(K.MI("About PulseTM", () => Dialogs.Info("About PulseTM",
            "PulseTM " + Setup.VersionText + " — a free, fully unlocked system monitor by Corvel Studio.\n\n" +
            "Every feature is included: no license, no tiers, no telemetry.\n\n" +
            "Fonts: Michroma and DSEG14 Classic, both under the SIL Open Font License 1.1.")));

        menu.Items.Add(file); menu.Items.Add(view); menu.Items.Add(help);
        return menu;
    }

    private UIElement BuildSidebarBottom()
    {
        // brand banner with the application logo
        var logo = new Logo { Height = 54, Margin = new Thickness(16, 10, 16, 10) };

        var settingsBtn = K.Btn("Settings", () => Go("Settings"), "\uE713", "FlatBtn");
        // No action is passed because the handler needs themeBtn itself as the popup's
        // PlacementTarget, so it is attached after construction.
        var themeBtn = K.Btn("Colors", null!, "\uE790", "FlatBtn");
        themeBtn.Click += (_, _) =>
        {
            // The menu is rebuilt on each click, so its check marks reflect the current theme and
            // glow setting.
            var cm = new ContextMenu { PlacementTarget = themeBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
            foreach (var t in Theme.Names)
            {
                var mi = new MenuItem { Header = t, IsCheckable = true, IsChecked = Theme.Current.Name == t };
                mi.Click += (_, _) => SetTheme(t);
                cm.Items.Add(mi);
            }
            cm.Items.Add(new Separator());
            var glow = new MenuItem { Header = "VFD glow", IsCheckable = true, IsChecked = App.Settings.Glow };
            // Re-applying the current theme makes the glow change take effect immediately.
            glow.Click += (_, _) => { App.Settings.Glow = glow.IsChecked; App.Settings.Save(); Theme.Apply(Theme.Current.Name); };
            cm.Items.Add(glow);
            cm.IsOpen = true;
        };
        var bottomRow = new Grid { Margin = new Thickness(6, 0, 6, 6) };
        bottomRow.ColumnDefinitions.Add(new ColumnDefinition()); bottomRow.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(themeBtn, 1);
        bottomRow.Children.Add(settingsBtn); bottomRow.Children.Add(themeBtn);
        _adminTag = K.T(App.IsAdmin ? "Administrator" : "Standard user — some actions need admin",
            10, App.IsAdmin ? "Good" : "TextFaint");
        _adminTag.Margin = new Thickness(18, 0, 10, 4);
        _adminTag.TextWrapping = TextWrapping.Wrap;
        // For standard users the tag becomes a clickable shortcut to the same elevation restart as
        // the File menu.
        if (!App.IsAdmin)   // click the tag, or the File ▸ Restart menu, to elevate
        {
            _adminTag.Cursor = System.Windows.Input.Cursors.Hand;
            _adminTag.ToolTip = "Click to restart as administrator";
            _adminTag.MouseLeftButtonUp += (_, _) => App.RestartAsAdmin();
        }
        // Stacked top to bottom: logo, privilege tag, then the Settings and Colors buttons.
        return K.Col(logo, _adminTag, bottomRow);
    }

    private UIElement BuildStatusBar()
    {
        var dock = new DockPanel { Margin = new Thickness(18, 0, 14, 0), LastChildFill = true };
        // right cluster: REC | STOP | SAVE BUFFER | timer
        var right = K.Row();
        right.VerticalAlignment = VerticalAlignment.Center;
        // The dim red marks idle; UpdateRecorderUi swaps in a brighter red while recording.
        _recDot = new Ellipse { Width = 11, Height = 11, Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 30, 30)) };
        _recBtn = new Button { Style = (Style)FindResource("FlatBtn"), Content = _recDot, ToolTip = "Start flight recording (Ctrl+R)", Padding = new Thickness(6, 3, 6, 3) };
        _recBtn.Click += (_, _) => ToggleRecording();
        // The guard makes this button stop-only, so it never starts a recording.
        var stopR = K.IconBtn("\uE71A", "Stop recording", () => { if (App.Recorder.Recording) ToggleRecording(); }, 11);
        var saveR = K.IconBtn("\uE74E", "Save the last minutes (rolling buffer) to a trace", () => RecorderPage.SaveBuffer(), 11);
        var timerBorder = new Border { CornerRadius = new CornerRadius(3), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 0, 0, 0) };
        timerBorder.SetResourceReference(Border.BackgroundProperty, "VfdBg");
        _timer = new TextBlock { Text = "00:00:00.00", FontFamily = Theme.VfdFont, FontSize = 13 };
        _timer.SetResourceReference(TextBlock.ForegroundProperty, "VfdText");
        timerBorder.Child = _timer;
        right.Children.Add(_recBtn); right.Children.Add(stopR); right.Children.Add(saveR); right.Children.Add(timerBorder);
        // Docked right before the status row is added, so the status row fills the remaining left
        // space.
        DockPanel.SetDock(right, Dock.Right);
        dock.Children.Add(right);

        _dot = K.T("●", 10, "Good"); _dot.Margin = new Thickness(0, 0, 8, 0);
        _status = K.T("Starting…", 11.5, "TextDim");
        dock.Children.Add(K.Row(_dot, _status));
        return dock;
    }

    /// <summary>
    /// TotalHours lets hours pass 24, and milliseconds are divided by 10 for centiseconds; for
    /// example, 1 h 2 min 3.456 s gives "01:02:03.45".
    /// </summary>
    private static string FmtTimer(TimeSpan t) => $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds / 10:00}";

    public void ToggleRecording()
    {
        // Stopping returns the recording, which OfferSave receives.
        if (App.Recorder.Recording) RecorderPage.OfferSave(App.Recorder.Stop());
        else App.Recorder.Start();
    }

    private void UpdateRecorderUi()
    {
        var on = App.Recorder.Recording;
        // Bright red while recording, dim red otherwise.
        _recDot!.Fill = new System.Windows.Media.SolidColorBrush(on ? System.Windows.Media.Color.FromRgb(255, 45, 45) : System.Windows.Media.Color.FromRgb(150, 30, 30));
        _recBtn!.ToolTip = on ? "Stop recording (Ctrl+R)" : "Start flight recording (Ctrl+R)";
        // Stopping resets the display to zero, because the tick handler writes only while
        // recording.
        if (on) _clock.Start(); else { _clock.Stop(); _timer!.Text = "00:00:00.00"; }
    }

    private void SetTheme(string name)
    {
        // Applies the theme live, then persists the choice so it is restored on the next start.
        Theme.Apply(name);
        App.Settings.Theme = name;
        App.Settings.Save();
    }

    // ---------------------------------------------------------------- nav

    private NavDef? Find(string key) => _nav.FirstOrDefault(n => n.Key == key);
    /// <summary>The page built for a nav key, or null before its first visit.</summary>
    public PageBase? PageOf(string key) => Find(key)?.Page;

    /// <summary>
    /// Unknown keys are ignored; for sidebar pages, checking the button raises Checked, which calls
    /// Navigate.
    /// </summary>
    public void Go(string key)
    {
        var n = Find(key);
        if (n == null) return;
        if (n.Button != null) n.Button.IsChecked = true;
        else Navigate(n);
    }

    private void Navigate(NavDef n)
    {
        // The early return on the same page also ends the re-entry that follows checking a button
        // below.
        if (_current == n) return;
        // If the target's button isn't checked yet, it is checked and this call returns; the
        // Checked handler re-enters Navigate with the button checked, and that call performs the
        // switch.
        if (n.Button != null) { if (n.Button.IsChecked != true) { n.Button.IsChecked = true; return; } }
        else
        {
            // For a page without a button (Settings), every sidebar button is unchecked, so
            // returning to any sidebar page raises Checked again.
            foreach (var other in _nav) if (other.Button != null) other.Button.IsChecked = false;
        }
        // The previous page is deactivated and collapsed but kept, so its state survives the next
        // visit.
        if (_current?.Page != null) { _current.Page.IsActive = false; _current.Page.OnHidden(); _current.Page.Visibility = Visibility.Collapsed; }
        _current = n;
        try
        {
            // The page is created and added to the grid on first visit only; later visits reuse
            // it.
            if (n.Page == null) { n.Page = n.Make(); _content.Children.Add(n.Page); }
            n.Page.Visibility = Visibility.Visible;
            n.Page.IsActive = true;
            n.Page.OnShown();
            // Feeding the latest snapshot right away avoids a blank page until the next sample
            // arrives.
            if (Hist.Last != null) n.Page.OnSample(Hist.Last);
        }
        catch (Exception ex) { App.Log("Navigate " + n.Key + ": " + ex); Dialogs.Error("Could not open " + n.Title + ":\n" + ex.Message); }
    }

    /// <summary>
    /// Runs on the UI thread for every sampler snapshot.
    /// </summary>
    private void OnSample(Snapshot s)
    {
        // The snapshot is stored in Hist first, which is also what Navigate reads for a newly
        // shown page.
        Hist.Push(s);
        // Hidden pages are skipped except Summary and Performance, which receive every sample; one
        // page throwing is logged and doesn't stop the others.
        foreach (var n in _nav)
            if (n.Page != null && (n.Page.IsActive || n.Page is SummaryPage || n.Page is PerformancePage))
                try { n.Page.OnSample(s); } catch (Exception ex) { App.Log("Page " + n.Key + ": " + ex); }
        var ip = Sampler.PrimaryIPv4();
        // The IP segment is left out when PrimaryIPv4 returns an empty string, and PAUSED is
        // appended while the sampler is paused.
        _status!.Text = $"{App.Sampler.ProviderStatus}  •  {Etw.Status}  •  {s.Procs.Count} processes  •  " +
                        (ip != "" ? "IP " + ip + "  •  " : "") +
                        $"Up {Fmt.Span(s.Uptime)}  •  Sample {s.Seq}" + (App.Sampler.Paused ? "  •  PAUSED" : "");
        // Dot colour: Good while the providers are healthy, Warn otherwise.
        _dot!.SetResourceReference(TextBlock.ForegroundProperty, App.Sampler.ProvidersHealthy ? "Good" : "Warn");
        _tray?.Update(s);
        MiniWindow.Current?.Update(s);
    }

    /// <summary>
    /// Attached to PreviewKeyDown, so these shortcuts run before the focused control sees the key.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        if (ctrl && e.Key >= Key.D1 && e.Key <= Key.D9)
        {
            // The digit key's offset from D1 indexes _nav; for example, Ctrl+3 gives i = 2, which
            // is Processes.
            int i = e.Key - Key.D1;
            if (i < _nav.Count) Go(_nav[i].Key);
            e.Handled = true; return;
        }
        if (ctrl && e.Key == Key.F) { _current?.Page?.OnFind(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.N) { RunNewTask(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.R) { ToggleRecording(); e.Handled = true; return; }
        if (ctrl && shift && e.Key == Key.M) { MiniWindow.Toggle(); e.Handled = true; return; }
        if (e.Key == Key.F5) { App.Sampler.Poke(); _current?.Page?.OnRefresh(); e.Handled = true; return; }
        // Delete is ignored while a TextBox has focus so text editing keeps working, and the event
        // is not marked handled.
        if (e.Key == Key.Delete && Keyboard.FocusedElement is not TextBox) _current?.Page?.OnDeleteKey();
    }

    // ---------------------------------------------------------------- actions

    public static void RunNewTask()
    {
        // Empty or whitespace input, including a cancelled dialog, returns without starting
        // anything.
        var t = Dialogs.Input("Create new task", "Type the name of a program, folder, document or Internet resource:", "");
        if (string.IsNullOrWhiteSpace(t)) return;
        try
        {
            // Respect a quoted path: "C:\Program Files\App\a.exe" --flag
            t = t.Trim();
            var fileName = t; var args = "";
            if (t.StartsWith("\""))
            {
                // For a quoted path, the text up to the next quote is the file and the rest is
                // arguments; for example, "C:\Program Files\App\a.exe" --flag gives --flag as
                // args. With no closing quote, the whole text is used as the file name.
                int close = t.IndexOf('"', 1);
                if (close > 0) { fileName = t.Substring(1, close - 1); args = t.Substring(close + 1).Trim(); }
            }
            else if (!File.Exists(t) && !Directory.Exists(t))
            {
                // maybe "program.exe argument" without quotes
                int sp = t.IndexOf(' ');
                // Input that isn't an existing path is split at the first space; for example,
                // "notepad.exe notes.txt" gives notepad.exe with notes.txt as its argument.
                // Existing paths containing spaces stay whole.
                if (sp > 0) { fileName = t.Substring(0, sp); args = t.Substring(sp + 1); }
            }
            // UseShellExecute lets folders, documents and URLs open through their associated
            // handlers, not only executables.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fileName, args) { UseShellExecute = true });
        }
        catch (Exception ex) { Dialogs.Error(ex.Message); }
    }

    /// <summary>Offer the installed build (updated from this package) or a fresh install.</summary>
    public void InstallFlow()
    {
        // Decides between upgrading an existing per-user install and installing fresh, which
        // changes the dialog text and the shortcut prompt.
        bool upgrade = Setup.IsInstalled;
        if (!Dialogs.Confirm(upgrade ? "Update installed copy" : "Install PulseTM",
            (upgrade ? "Replace the copy already installed for your account" : "Install PulseTM for your account") +
            " in\n" + Setup.InstallDir +
            "\n\nAdds a Start menu shortcut and an entry in Apps & features, so you can uninstall it from there any time. No administrator rights needed.",
            upgrade ? "Update" : "Install")) return;
        Safe.Run(() =>
        {
            // The desktop-shortcut question is asked only for a fresh install; && skips the dialog
            // when upgrading.
            var dest = Setup.Install(createDesktopShortcut: !upgrade &&
                Dialogs.Confirm("Desktop shortcut", "Also put a PulseTM shortcut on the desktop?", "Add it"));
            if (Dialogs.Confirm("Installed", $"PulseTM is installed. Start the installed copy now? This window will close.", "Start it"))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dest) { UseShellExecute = true });
                // The current process shuts down only after the installed copy has been launched.
                System.Windows.Application.Current.Shutdown();
            }
        }, "Install");
    }

    /// <summary>
    /// Unattended verification: render every page to a PNG so the UI can be checked.
    /// Triggered by a flag file in the data folder.
    /// </summary>
    private async void RunSelfTest()
    {
        // Captures go to a selftest folder under the data directory, which is created if missing.
        var dir = Path.Combine(App.DataDir, "selftest");
        Directory.CreateDirectory(dir);
        App.Log("Self-test start");
        // The initial wait gives the sampler time to deliver snapshots before the first capture.
        await Task.Delay(4000);
        int n = 0;
        // Iterates a copy of the navigation list; each page's capture is wrapped separately, so
        // one failure is logged and the run continues.
        foreach (var nav in _nav.ToList())
        {
            try
            {
                Go(nav.Key);
                // Benchmarks and DiskSpace get a 2.5 s settle time; every other page gets 4.5 s.
                await Task.Delay(nav.Key == "Benchmarks" || nav.Key == "DiskSpace" ? 2500 : 4500);
                var el = (FrameworkElement)Content!;
                var dpi = VisualTreeHelper.GetDpi(this);
                // Size is converted to device pixels; for example, 1200 DIP wide at 144 DPI gives
                // a bitmap 1800 px wide.
                var bmp = new RenderTargetBitmap((int)(el.ActualWidth * dpi.PixelsPerInchX / 96), (int)(el.ActualHeight * dpi.PixelsPerInchX / 96), dpi.PixelsPerInchX, dpi.PixelsPerInchX, System.Windows.Media.PixelFormats.Pbgra32);
                var dv = new System.Windows.Media.DrawingVisual();
                using (var ctx = dv.RenderOpen())
                {
                    // The theme background is painted first so transparent areas come out in the
                    // theme colour.
                    ctx.DrawRectangle((System.Windows.Media.Brush?)FindResource("Bg"), null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
                    ctx.DrawRectangle(new System.Windows.Media.VisualBrush(el), null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
                }
                bmp.Render(dv);
                var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
                png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                // Pre-increment numbers the files in capture order, such as 01_Summary.png.
                using var fs = File.Create(Path.Combine(dir, $"{++n:00}_{nav.Key}.png"));
                png.Save(fs);
                App.Log("Self-test OK: " + nav.Key);
            }
            catch (Exception ex) { App.Log("Self-test FAIL " + nav.Key + ": " + ex); }
        }
        // theme variations + tree view + other routes
        try
        {
            // The original theme is remembered so it can be re-applied after the three theme
            // captures.
            var orig = Theme.Current.Name;
            foreach (var t in new[] { "Green", "Light", "Classic" })
            {
                Theme.Apply(t); Go("Summary"); await Task.Delay(2500);
                Snap(dir, $"{++n:00}_Theme_{t}.png");
            }
            Theme.Apply(orig);
            App.Settings.ProcessView = "Tree";
            Go("Processes");
            var pp = Find("Processes")?.Page as PulseTM.Pages.ProcessesPage;
            if (pp != null)
            {
                // SetMode is non-public and found by reflection; if it is absent, mi is null and
                // the call is skipped.
                var mi = pp.GetType().GetMethod("SetMode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                mi?.Invoke(pp, new object[] { "Tree" });
            }
            await Task.Delay(3000);
            Snap(dir, $"{++n:00}_ProcessTree.png");
            var pp2 = Find("Processes")?.Page as PulseTM.Pages.ProcessesPage;
            // Switches the process view back to Grouped after the tree capture.
            if (pp2 != null) { var mi = pp2.GetType().GetMethod("SetMode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic); mi?.Invoke(pp2, new object[] { "Grouped" }); }
            Go("Users"); await Task.Delay(2500); Snap(dir, $"{++n:00}_Users2.png");
            // mini window
            MiniWindow.Toggle(); await Task.Delay(2000);
            // The mini window is opened, captured from its own content, then toggled closed again.
            if (MiniWindow.Current != null)
            {
                var el = MiniWindow.Current.Content as FrameworkElement;
                SnapEl(el!, Path.Combine(dir, $"{++n:00}_Mini.png"));
                MiniWindow.Toggle();
            }
        }
        catch (Exception ex) { App.Log("Self-test extra FAIL: " + ex); }
        App.Log("Self-test done");
        // The run ends on the Summary page.
        Go("Summary");
    }

    private void Snap(string dir, string name)
    {
        // Captures the whole window content: menu, sidebar, page and status bar.
        SnapEl((FrameworkElement)Content!, Path.Combine(dir, name));
    }

    /// <summary>
    /// Renders el at the window's DPI over the Bg brush and writes it as a PNG to the given file.
    /// </summary>
    private void SnapEl(FrameworkElement el, string file)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var bmp = new RenderTargetBitmap((int)(el.ActualWidth * dpi.PixelsPerInchX / 96), (int)(el.ActualHeight * dpi.PixelsPerInchX / 96), dpi.PixelsPerInchX, dpi.PixelsPerInchX, System.Windows.Media.PixelFormats.Pbgra32);
        var dv = new System.Windows.Media.DrawingVisual();
        using (var ctx = dv.RenderOpen())
        {
            ctx.DrawRectangle((System.Windows.Media.Brush?)FindResource("Bg"), null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
            ctx.DrawRectangle(new System.Windows.Media.VisualBrush(el), null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
        }
        bmp.Render(dv);
        var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
        png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var fs = File.Create(file);
        png.Save(fs);
    }

    /// <summary>
    /// Called from Closing, so the settings reflect the window as it last was.
    /// </summary>
    private void SaveBounds()
    {
        var s = App.Settings;
        s.Maximized = WindowState == WindowState.Maximized;
        // RestoreBounds holds the normal-state rectangle even while maximized, so un-maximizing
        // next time restores the real size.
        var rb = RestoreBounds;
        if (!rb.IsEmpty) { s.Left = rb.Left; s.Top = rb.Top; s.Width = rb.Width; s.Height = rb.Height; }
        // Settings is never saved as the start page, so the app reopens on the last other page
        // visited.
        if (_current != null && _current.Key != "Settings") s.StartPage = _current.Key;
        s.Save();
    }

    /// <summary>Check for a newer release; offer to open its download page.
    /// <paramref name="manual"/> means the user asked, so give a verdict either way.</summary>
    public async void CheckUpdates(bool manual)
    {
        // The timestamp is set before the request, so a failed automatic check still counts toward
        // the once-a-day limit.
        App.Settings.LastUpdateCheck = DateTime.Now;
        var (newer, info, error) = await Setup.CheckAsync();
        if (error != null)
        {
            // Automatic checks stay silent on errors and when already up to date; only a manual
            // check reports those outcomes.
            if (manual) Dialogs.Info("Check for updates", "Couldn't reach the update server:\n\n" + error);
            return;
        }
        if (!newer)
        {
            if (manual) Dialogs.Info("Check for updates", "You're up to date — PulseTM " + Setup.VersionText + " is the latest version.");
            return;
        }
        // The download page opens only if the user confirms and the release info carries a
        // non-empty URL.
        if (Dialogs.Confirm("Update available", $"PulseTM {info.version} is out (you have {Setup.VersionText}).\n\n{info.notes}\n\nOpen the download page?", "Open")
            && !string.IsNullOrEmpty(info.url))
            Safe.Shell(info.url);
    }

    /// <summary>
    /// Per-entry record: Page stays null until the first visit, and Button stays null for entries
    /// left out of the sidebar.
    /// </summary>
    private sealed class NavDef
    {
        public string Key = null!;
        public string Title = null!;
        public string Glyph = null!;
        public Func<PageBase> Make = null!;
        public PageBase? Page;
        public RadioButton? Button;
    }
}
