/*
 * Checks each sample from a Sampler against user rules and raises alerts when a condition has held
 * long enough. Each rule names a key in Metrics, whose Check turns a Snapshot into a hit flag plus
 * a message, and whose Describe builds the rule's text. Evaluate keeps two maps keyed by rule Id:
 * when the current run of hits began, and when the rule last fired. A firing adds an Event to the
 * history, raises Fired, and can schedule a trace save 15 s later. Init loads rules from
 * alerts.json, falling back to defaults, and subscribes Evaluate to the sampler.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PulseTM.Core;

/// <summary>
/// Alert RULES: "tell me once CPU is >95 % for 30 s" — and, on the trigger, a
/// small trace is written around THAT moment, not just a toast saying it happened.
/// </summary>
public static class Alerts
{
    /// <summary>Metric → how to read it and how to describe it.</summary>
    public static readonly Dictionary<string, (string Label, string Unit, Func<Rule,string> Describe,
        Func<Rule,Snapshot,(bool Hit,string What)> Check)> Metrics = new()
    {
        ["CpuTotal"]    = ("CPU usage", "%", r => $"CPU usage above {r.Threshold:0}% for {r.Seconds:0} s",
            (r,s) => (s.Cpu > r.Threshold, $"CPU at {s.Cpu:0}%")),
        ["CpuTemp"]     = ("CPU temperature", "°C", r => $"CPU temperature above {r.Threshold:0} °C for {r.Seconds:0} s",
            (r,s) => { double t=!double.IsNaN(s.CpuTempSensor)?s.CpuTempSensor:s.TempC; return (t > r.Threshold, $"CPU at {t:0} °C"); }),
        ["GpuTemp"]     = ("GPU temperature", "°C", r => $"GPU temperature above {r.Threshold:0} °C for {r.Seconds:0} s",
            (r,s) => { double t=s.MainGpu?.TempC??double.NaN; return (t > r.Threshold, $"GPU at {t:0} °C"); }),
        ["GpuPower"]    = ("GPU power", "W", r => $"GPU power above {r.Threshold:0} W for {r.Seconds:0} s",
            (r,s) => { double w=s.MainGpu?.PowerW??double.NaN; return (w > r.Threshold, $"GPU drawing {w:0} W"); }),
        ["MemPct"]      = ("Memory usage", "%", r => $"Memory above {r.Threshold:0}% for {r.Seconds:0} s",
            (r,s) => (s.MemPct > r.Threshold, $"Memory at {s.MemPct:0}% ({Fmt.Bytes(s.MemUsed,1)})")),
        ["ProcMemGB"]   = ("A process's memory", "GB", r => $"Any process using more than {r.Threshold:0.#} GB",
            (r,s) => { var p=s.Procs.Where(x => Match(r,x)).OrderByDescending(x => x.PrivateWs).FirstOrDefault();
                       // Only the matching process with the largest private working set is tested.
                       // The threshold is in GB of 2^30 bytes, so Threshold = 8 hits above
                       // 8589934592 bytes.
                       return (p!=null && p.PrivateWs/1073741824.0 > r.Threshold, p==null?"":$"{p.Name} ({p.Pid}) uses {Fmt.Bytes(p.PrivateWs,1)}"); }),
        ["ProcCpu"]     = ("A process's CPU", "%", r => $"Any process above {r.Threshold:0}% CPU for {r.Seconds:0} s",
            (r,s) => { var p=s.Procs.Where(x => Match(r,x) && x.Pid>4).OrderByDescending(x => x.Cpu).FirstOrDefault();
                       // Processes with Pid 4 or below are left out, and only the busiest
                       // remaining match is compared.
                       return (p!=null && p.Cpu > r.Threshold, p==null?"":$"{p.Name} ({p.Pid}) at {p.Cpu:0}% CPU"); }),
        ["DiskFreeGB"]  = ("Free disk space", "GB", r => $"Drive {(string.IsNullOrEmpty(r.Target)?"C":r.Target)}: below {r.Threshold:0} GB free",
            (r,s) => { var root = string.IsNullOrEmpty(r.Target)?"C":r.Target.Substring(0,1);
                       // Only the first character of Target is used as the drive letter. A missing
                       // or unreadable drive throws, and the catch turns that into no hit.
                       try { var d=new DriveInfo(root+":\\"); double gb=d.AvailableFreeSpace/1073741824.0; return (gb < r.Threshold, $"{d.Name} has {gb:0.0} GB free"); }
                       catch { return (false, ""); } }),
        ["NetMbps"]     = ("Network throughput", "Mbps", r => $"Network above {r.Threshold:0} Mbps for {r.Seconds:0} s",
            (r,s) => { double mbps = (s.NetTotalRecv + s.NetTotalSend) * 8 / 1e6; return (mbps > r.Threshold, $"Network at {mbps:0.0} Mbps"); }),
        ["FpsLow"]      = ("Game FPS drop", "FPS", r => $"Game FPS below {r.Threshold:0} for {r.Seconds:0} s",
            (r,s) => { var p=s.Procs.Where(x => x.Fps>5).OrderByDescending(x => x.Fps).FirstOrDefault();
                       // The process reporting the highest frame rate above 5 is taken as the
                       // game. With no such process the rule never hits.
                       return (p!=null && p.Fps < r.Threshold, p==null?"":$"{p.Name} at {p.Fps:0} FPS (1% low {p.LowFps:0})"); }),
        ["RiskyProcess"]= ("Suspicious process starts", "level", r => $"A new suspicious process starts",
            (r,s) => { var p = s.Procs.FirstOrDefault(x => x.RiskLevel >= Math.Max(2,r.Threshold) && (DateTime.Now - DateTime.FromFileTime(x.CreateTime)).TotalSeconds < 20);
                       // A threshold below 2 still acts as 2. The process must also have started
                       // less than 20 s ago, with CreateTime read as a Windows file time.
                       return (p!=null, p==null?"":$"{p.Name} ({p.Pid}): {p.RiskText}"); }),
    };

    /// <summary>
    /// An empty Target matches every process. Otherwise this is a case-insensitive substring test,
    /// so "chrome" also matches "chromedriver".
    /// </summary>
    private static bool Match(Rule r, ProcInfo p) =>
        string.IsNullOrEmpty(r.Target) || p.Name.IndexOf(r.Target, StringComparison.OrdinalIgnoreCase) >= 0;

    public sealed class Rule
    {
        /// <summary>
        /// Evaluate keys its duration and cooldown state by this Id, so each rule needs a distinct
        /// value.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public bool Enabled { get; set; } = true;
        public string Metric { get; set; } = "CpuTotal";
        public double Threshold { get; set; }
        public double Seconds { get; set; } = 10;
        public bool Notify { get; set; } = true;
        public bool SaveTrace { get; set; } = true;
        /// <summary>Process name filter, or drive letter for disk alerts.</summary>
        public string Target { get; set; } = "";
        /// <summary>Minutes to wait before the SAME rule fires again.</summary>
        public int CooldownMinutes { get; set; } = 5;

        public string Describe()
        {
            // If the metric key is unknown, the raw key is returned instead of a description.
            if (!Metrics.TryGetValue(Metric, out var m)) return Metric;
            return m.Describe(this);
        }
    }

    public sealed class Event
    {
        public DateTime Time { get; set; }
        public bool Notify { get; set; }
        public string Rule { get; set; }
        public string Message { get; set; }
        public string? TracePath { get; set; }
        public string TimeText => Time.ToString("g");
        /// <summary>
        /// Shows "saving…" until the delayed trace write in Evaluate has created the file.
        /// </summary>
        public string TraceText => TracePath is null ? "" : (File.Exists(TracePath) ? Path.GetFileName(TracePath) : "saving…");
    }

    public static List<Rule> Rules = new();
    public static readonly List<Event> Events = new();   // history

    private static string FilePath => Path.Combine(App.DataDir, "alerts.json");
    public static string TraceDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PulseTM Traces");

    public static event Action<Event>? Fired;

    public static void Init(Sampler s)
    {
        Load();
        s.Sampled += Evaluate;
    }

    public static void Load()
    {
        try
        {
            if (File.Exists(FilePath))
                Rules = JsonSerializer.Deserialize<List<Rule>>(File.ReadAllText(FilePath)) ?? Defaults();
            else
            {
                // A missing file, a file holding JSON null, or a parse failure all leave Rules set
                // to Defaults().
                Rules = Defaults();      // ship sensible defaults so it protects you out of the box
            }
        }
        catch { Rules = Defaults(); }
    }

    public static void Save()
    {
        // Write failures are swallowed, so a failed save leaves no trace beyond the file staying
        // unchanged.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(Rules, new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }

    public static List<Rule> Defaults() => new()
    {
        new Rule { Metric = "CpuTotal",    Threshold = 95,   Seconds = 30 },
        new Rule { Metric = "CpuTemp",     Threshold = 90,   Seconds = 10 },
        new Rule { Metric = "GpuTemp",     Threshold = 85,   Seconds = 10 },
        new Rule { Metric = "MemPct",      Threshold = 90,   Seconds = 30 },
        new Rule { Metric = "ProcMemGB",   Threshold = 8,    Seconds = 5 },
        new Rule { Metric = "DiskFreeGB",  Threshold = 10,   Seconds = 0, Target = "C", SaveTrace = false, CooldownMinutes = 360 },
        new Rule { Metric = "FpsLow",      Threshold = 30,   Seconds = 3,  Enabled = false },
        new Rule { Metric = "RiskyProcess",Threshold = 2,    Seconds = 0, SaveTrace = false, CooldownMinutes = 1 },
    };

    private static readonly Dictionary<string, DateTime> _since = new();     // when the condition started
    private static readonly Dictionary<string, DateTime> _lastFired = new(); // cooldown

    private static void Evaluate(Snapshot s)
    {
        // Iterates over a copy, so replacing or editing Rules during a pass cannot break the loop.
        foreach (var r in Rules.ToList())          // snapshot while the user may be editing
        {
            if (!r.Enabled || !Metrics.TryGetValue(r.Metric, out var m)) continue;
            (bool hit, string what) c;
            // A throwing Check skips the rule and leaves its start time untouched, so one bad
            // sample does not reset the duration.
            try { c = m.Check(r, s); } catch { continue; }
            // Any miss clears the start time, so the condition has to hold without a break.
            if (!c.hit) { _since.Remove(r.Id); continue; }
            if (!_since.TryGetValue(r.Id, out var start)) _since[r.Id] = start = s.Time;
            // The interval is added so the first hitting sample already counts as one interval.
            // With a 1 s interval and Seconds = 30, the rule passes at 29 s elapsed, which is the
            // 30th straight hit. With Seconds = 0 it passes on the first hit.
            if ((s.Time - start).TotalSeconds + s.Interval < r.Seconds) continue; // not long enough yet
            // _since is not cleared after firing. A condition that keeps holding therefore fires
            // again once each cooldown ends, for example every 5 minutes with the default.
            if (_lastFired.TryGetValue(r.Id, out var last) && (s.Time - last).TotalMinutes < r.CooldownMinutes) continue;
            // The fire time is stored before the event is built, so the cooldown applies even if
            // the trace save later fails.
            _lastFired[r.Id] = s.Time;

            var ev = new Event { Time = s.Time, Notify = r.Notify, Rule = r.Describe(), Message = c.what };
            if (r.SaveTrace)
            {
                // Save the window leading UP TO the trigger, then keep recording 15 s more so the
                // trace ends a little after the event.
                Directory.CreateDirectory(TraceDir);
                // The file name uses the trigger time to the second plus the metric label.
                ev.TracePath = Path.Combine(TraceDir, $"Alert {s.Time:yyyy-MM-dd HHmmss} {m.Label}.pulsetrace");
                string path = ev.TracePath;
                // The save waits 15 s so the recorder buffer also covers the moments after the
                // trigger. It runs on the thread pool, and its errors only go to the log.
                _ = Task.Delay(15000).ContinueWith(_ =>
                {
                    try { Recorder.Save(App.Recorder.Buffer(), path); }
                    catch (Exception ex) { App.Log("Alert trace: " + ex.Message); }
                });
            }
            // The newest event goes first, and the list is capped at 500 by dropping the oldest.
            // The lock is the list object itself.
            lock (Events) { Events.Insert(0, ev); if (Events.Count > 500) Events.RemoveAt(Events.Count - 1); }
            // Handlers run on the thread that raised Sampled, after the event is already in the
            // history.
            Fired?.Invoke(ev);
        }
    }
}
