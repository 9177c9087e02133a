/*
 * Shows the active power plan, power source, battery, CPU clocks and frequency limit,
 * per-logical-processor clocks and main-GPU figures, with two history graphs. The constructor
 * builds the layout once. OnShown and a 15-second refresh inside OnSample rebuild the plan buttons
 * through LoadPlans, which uses PlanName for labels. OnSample updates every figure from the
 * snapshot and from Windows power APIs, but only while the page is visible.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PulseTM.Core;
using static PulseTM.Core.Native;
using PulseTM.UI;
using H = PulseTM.UI.Hist;

namespace PulseTM.Pages;

public sealed class PowerPage : PageBase
{
    readonly WrapPanel _plans = new() { Margin = new Thickness(0,0,0,10) };
    readonly UniformGrid _cores = new() { Columns = 4 };
    /// <summary>
    /// One value label and bar per logical processor, kept in the same order as the snapshot's
    /// CoreMHz array so index i maps to CPU i.
    /// </summary>
    readonly List<(TextBlock val, HSegBar bar)> _coreRows = [];
    readonly Graph _clock = new() { Height = 130, BorderOf = p => p.Clock, TopLeftLabel = "Effective CPU clock (MHz)" };
    readonly Graph _gpuPower = new() { Height = 130, BorderOf = p => p.Power, TopLeftLabel = "GPU board power (W)", AutoScale = true, AutoMin = 50 };
    readonly TextBlock _cpuEff = V(), _cpuBase = V(), _cpuLimit = V(), _throttle = V(),
                       _gpuW = V(), _gpuLimit = V(), _gpuClk = V(), _gpuMem = V(), _gpuTemp = V(), _gpuFan = V(),
                       _battery = V(), _ac = V(), _plan = V();
    /// <summary>
    /// Time of the last plan reload, which OnSample compares against to decide when to enumerate
    /// plans again.
    /// </summary>
    DateTime _lastPlans;

    /// <summary>
    /// Each value label starts as a dash until the first sample fills it.
    /// </summary>
    static TextBlock V() => K.T("—", 17);

    public PowerPage()
    {
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });

        Children.Add(K.Header("\uE945", "Power & Freq",
            K.Btn("Power options", () => Safe.Shell("powercfg.cpl"), "\uE8A7"),
            K.Btn("Battery report", BatteryReport, "\uE83F")));

        // The clock graph's ceiling is 1.7 times the base clock, but never below 1000 MHz; a 2000
        // MHz base gives 3400, labelled 3.4G at the top and 1.7G in the middle. The per-core bars
        // reuse this ceiling.
        _clock.FixedMax = Math.Max(1000, App.Sampler.BaseMHz * 1.7);
        _clock.LeftTop = $"{_clock.FixedMax / 1000:0.#}G"; _clock.LeftMid = $"{_clock.FixedMax / 2000:0.#}G"; _clock.LeftBottom = "0";
        _clock.Series.Add(H.Clock);
        _gpuPower.Series.Add(H.GpuPower);

        var side = new Grid();
        side.ColumnDefinitions.Add(new ColumnDefinition()); side.ColumnDefinitions.Add(new ColumnDefinition());
        _clock.Margin = new Thickness(0, 0, 6, 0); _gpuPower.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(_gpuPower, 1);
        side.Children.Add(_clock); side.Children.Add(_gpuPower);

        var scroll = K.Scroll(K.Col(
            K.T("Power plan (click to switch)", 13, "TextDim"), _plans,
            FigureRow(("Active plan",_plan),("Power source",_ac),("Battery",_battery)),
            side,
            K.M(K.T("CPU", 15, "Clock", FontWeights.SemiBold), 0, 12, 0, 0),
            FigureRow(("Effective clock",_cpuEff),("Base clock",_cpuBase),("OS frequency limit",_cpuLimit),("Throttling",_throttle)),
            K.T("Per logical processor — effective clock", 12, "TextDim"),
            K.M(_cores, 0, 4, 0, 10),
            K.M(K.T("GPU", 15, "Gpu", FontWeights.SemiBold), 0, 6, 0, 0),
            FigureRow(("Board power",_gpuW),("Power limit",_gpuLimit),("Core clock",_gpuClk),("Memory clock",_gpuMem),("Temperature",_gpuTemp),("Fan",_gpuFan)),
            Note()));
        Grid.SetRow(scroll, 1); Children.Add(scroll);
    }

    static TextBlock Note()
    {
        var t = K.T("Clock speeds come from Windows' processor performance counters (works on Intel and AMD without drivers). The OS frequency limit drops below max when Windows or firmware throttles the CPU. CPU package power requires a kernel driver and isn't read; NVIDIA GPU power, clocks and fans come from NVML.", 11, "TextFaint");
        t.TextWrapping = TextWrapping.Wrap; t.TextTrimming = TextTrimming.None; t.Margin = new Thickness(0, 8, 0, 0);
        return t;
    }

    public override void OnShown() => LoadPlans();

    void LoadPlans()
    {
        _lastPlans = DateTime.Now;
        _plans.Children.Clear();
        Guid active = Guid.Empty;
        // The scheme GUID comes back in a buffer Windows allocates, so it is copied out and then
        // released with LocalFree. If the call fails, active stays Guid.Empty, no button is
        // highlighted and _plan keeps its previous text.
        if (Native.PowerGetActiveScheme(IntPtr.Zero, out var ap) == 0) { active = Marshal.PtrToStructure<Guid>(ap); Native.LocalFree(ap); }
        uint i = 0;
        while (true)
        {
            // The buffer holds exactly one 16-byte GUID per enumeration index.
            uint size = 16;
            var buf = Marshal.AllocHGlobal(16);
            try
            {
                // A nonzero result is how the loop detects the end of the plan list; the break
                // still runs the finally block that frees the buffer.
                if (Native.PowerEnumerate(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 16, i, buf, ref size) != 0) break;
                var g = Marshal.PtrToStructure<Guid>(buf);
                var name = PlanName(g);
                bool isActive = g == active;
                if (isActive) _plan.Text = name;
                // g is declared inside the loop, so each button's closure captures its own plan.
                // It is copied to a local because PowerSetActiveScheme takes it by ref. Plans are
                // reloaded whether or not the switch succeeded, so the highlighted button follows
                // the real state.
                var b = K.Btn(name, () => { var scheme = g; if (Native.PowerSetActiveScheme(IntPtr.Zero, ref scheme) != 0) Dialogs.Error("Couldn't switch power plan."); LoadPlans(); }, isActive ? "\uE73E" : "\uE945", isActive ? "AccentBtn" : "Btn");
                b.Margin = new Thickness(0, 0, 8, 6);
                _plans.Children.Add(b);
            }
            finally { Marshal.FreeHGlobal(buf); }
            i++;
        }
    }

    static string PlanName(Guid g)
    {
        uint cb = 0;
        // The first call passes no buffer and only asks for the required byte size; a size of zero
        // falls back to showing the GUID itself.
        Native.PowerReadFriendlyName(IntPtr.Zero, ref g, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ref cb);
        if (cb == 0) return g.ToString();
        var p = Marshal.AllocHGlobal((int)cb);
        try { Native.PowerReadFriendlyName(IntPtr.Zero, ref g, IntPtr.Zero, IntPtr.Zero, p, ref cb); return Marshal.PtrToStringUni(p); }
        finally { Marshal.FreeHGlobal(p); }
    }

    public override void OnSample(Snapshot s)
    {
        // Hidden pages skip the whole update, including the native calls below.
        if (!IsVisible) return;
        // Reloading every 15 seconds picks up plan changes made outside this page.
        if ((DateTime.Now - _lastPlans).TotalSeconds > 15) LoadPlans();

        _cpuEff.Text = Fmt.MHz(s.CpuMHz);
        _cpuBase.Text = Fmt.MHz(s.BaseMHz);

        int n = Environment.ProcessorCount;
        int sz = Marshal.SizeOf<PROCESSOR_POWER_INFORMATION>();
        // One PROCESSOR_POWER_INFORMATION record is allocated per logical processor and read back
        // at offset i * sz.
        var buf = Marshal.AllocHGlobal(sz * n);
        try
        {
            if (Native.CallNtPowerInformation(11, IntPtr.Zero, 0, buf, sz * n) == 0)
            {
                var pi = Enumerable.Range(0, n).Select(i => Marshal.PtrToStructure<PROCESSOR_POWER_INFORMATION>(buf + i * sz)).ToList();
                // Throttling is reported when the lowest current limit across all processors is
                // below the highest maximum; for example, 2800 against 3600 shows "2800 / 3600
                // MHz" and "Limited".
                uint max = pi.Max(x => x.MaxMhz), lim = pi.Min(x => x.MhzLimit);
                _cpuLimit.Text = $"{lim} / {max} MHz";
                bool throttled = lim < max;
                _throttle.Text = throttled ? "Limited" : "None";
                _throttle.SetResourceReference(TextBlock.ForegroundProperty, throttled ? "Warn" : "Good");
            }
        }
        finally { Marshal.FreeHGlobal(buf); }

        // The rows are rebuilt only when the processor count in the snapshot changes; otherwise
        // the existing labels and bars are reused.
        if (_coreRows.Count != s.CoreMHz.Length)
        {
            _cores.Children.Clear(); _coreRows.Clear();
            for (int i = 0; i < s.CoreMHz.Length; i++)
            {
                var v = K.T("", 11, "TextDim");
                var b = new HSegBar { ColorOf = p => p.Clock, Height = 10, SegW = 4, Gap = 2, Margin = new Thickness(0, 2, 12, 6) };
                _coreRows.Add((v, b));
                _cores.Children.Add(K.Col(v, b));
            }
        }
        // Clamping to at least 1 avoids dividing by zero; with a 3400 ceiling, a core at 1700 MHz
        // fills half its bar.
        double fmax = Math.Max(1, _clock.FixedMax);
        for (int i = 0; i < _coreRows.Count; i++)
        {
            _coreRows[i].val.Text = $"CPU {i}   {Fmt.MHz(s.CoreMHz[i])}   {s.CoreUtil[i]:0}%";
            _coreRows[i].bar.Value = s.CoreMHz[i] / fmax;
        }

        // When there is no main GPU, every figure is passed NaN so the formatters render their
        // empty form.
        var g = s.MainGpu;
        _gpuW.Text = Fmt.Watts(g?.PowerW ?? double.NaN);
        _gpuLimit.Text = Fmt.Watts(g?.PowerLimitW ?? double.NaN);
        _gpuClk.Text = Fmt.MHz(g?.CoreMHz ?? double.NaN);
        _gpuMem.Text = Fmt.MHz(g?.MemMHz ?? double.NaN);
        _gpuTemp.Text = Fmt.Temp(g?.TempC ?? double.NaN);
        _gpuFan.Text = Fmt.Pct(g?.FanPct ?? double.NaN, 0);

        if (Native.GetSystemPowerStatus(out var ps))
        {
            // ACLineStatus 1 means mains and 0 means battery; any other value is shown as unknown.
            _ac.Text = ps.ACLineStatus == 1 ? "AC power" : ps.ACLineStatus == 0 ? "Battery" : "Unknown";
            // Bit 128 of BatteryFlag is treated as "no battery". Otherwise a positive remaining
            // time is appended as h:mm, so 5400 seconds shows "1:30 left".
            _battery.Text = (ps.BatteryFlag & 128) != 0 ? "No battery" :
                $"{ps.BatteryLifePercent}%" + (ps.BatteryLifeTime > 0 ? $"  ({TimeSpan.FromSeconds((double)ps.BatteryLifeTime):h\\:mm} left)" : "");
        }

        _clock.Refresh();
        _gpuPower.Refresh();
    }

    void BatteryReport()
    {
        var p = Path.Combine(Path.GetTempPath(), "PulseTM-battery-report.html");
        Safe.Run(() =>
        {
            // The output path is quoted in case the temp folder contains spaces. The wait is
            // capped at 15 seconds, and pc may be null if no process was started.
            using (var pc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powercfg.exe", $"/batteryreport /output \"{p}\"") { CreateNoWindow = true, UseShellExecute = false })) pc?.WaitForExit(15000);
            // The existence of the output file is the only success check; when it is missing, the
            // user gets an explanatory dialog instead.
            if (File.Exists(p)) Safe.Shell(p);
            else Dialogs.Info("Battery report", "No battery report was produced (desktop PCs usually have no battery).");
        }, "Battery report");
    }

    /// <summary>
    /// Builds one equal-width column per label/value pair, with the dimmed label stacked above its
    /// value.
    /// </summary>
    internal static Grid FigureRow(params (string label, TextBlock val)[] items)
    {
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        for (int i = 0; i < items.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var col = K.Col(K.T(items[i].label, 11, "TextDim"), items[i].val);
            Grid.SetColumn(col, i);
            grid.Children.Add(col);
        }
        return grid;
    }
}
