/*
 * Collects system-wide and per-process metrics on a dedicated background thread and publishes each
 * result as a Snapshot. Loop runs Init once, then repeatedly calls Sample. Sample reads PDH
 * counters, Win32 memory and performance info, network interfaces and a raw process list from
 * NtQuerySystemInformation, then adds sensor, ETW and security data, stores the result in Last and
 * raises Sampled. Rates such as CPU percent, bytes per second and network throughput come from
 * differencing against state kept between ticks (_prev, _prevNet, _lastT), and only the sampler
 * thread touches that state. Start must be called after construction, Poke ends the current wait
 * early, and Dispose stops and joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace PulseTM.Core;

/// <summary>Background sampling thread. Produces a Snapshot each tick; UI subscribes to Sampled.</summary>
public sealed class Sampler : IDisposable
{
    /// <summary>
    /// Set by the constructor, so the most recently constructed sampler wins; PrimaryIPv4 reads
    /// through it.
    /// </summary>
    public static Sampler Instance { get; private set; } = default!;
    /// <summary>
    /// Invoked synchronously on the sampler thread, so a handler that touches UI objects has to
    /// marshal to the UI thread itself.
    /// </summary>
    public event Action<Snapshot>? Sampled;
    /// <summary>
    /// Assigned just before Sampled is raised, so a handler that reads Last sees the same snapshot
    /// it was passed.
    /// </summary>
    public Snapshot? Last { get; private set; }
    public bool Paused { get; set; }
    /// <summary>
    /// Loop floors the wait at 0.25 s. The wait starts after a sample finishes, so the real period
    /// is the sample time plus this value.
    /// </summary>
    public double IntervalSec { get; set; } = 1.0;
    /// <summary>
    /// When false, processes whose pid is in _selfPids (only this process's own id is added) are
    /// left out of the snapshot.
    /// </summary>
    public bool IncludeSelf { get; set; } = true;
    public int LogicalCount { get; } = Environment.ProcessorCount;
    public string CpuName { get; private set; } = "CPU";
    /// <summary>
    /// Stays NaN when the registry has no ~MHz value, and then every derived clock figure in a
    /// snapshot is NaN too.
    /// </summary>
    public double BaseMHz { get; private set; } = double.NaN;
    public string ProviderStatus { get; private set; } = "Starting";
    public bool ProvidersHealthy { get; private set; } = true;

    private readonly Thread _thread;
    private volatile bool _stop;
    /// <summary>
    /// Auto-reset, so one Poke or Dispose call ends exactly one pending wait in Loop.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    private PdhQuery? _pdh;
    /// <summary>
    /// The previous tick's ProcInfo for each process Key, used to turn cumulative CPU time and I/O
    /// counters into rates; keys not seen in a tick are removed.
    /// </summary>
    private readonly Dictionary<string, ProcInfo> _prev = new();
    /// <summary>
    /// Cumulative sent and received byte counts per interface Id from the previous tick.
    /// </summary>
    private readonly Dictionary<string, (long tx, long rx)> _prevNet = new();
    private readonly Dictionary<int, string> _users = new();
    private readonly Dictionary<string, string> _paths = new();
    /// <summary>
    /// Path to file description, with null results stored too so a file without version info is
    /// read only once.
    /// </summary>
    private readonly Dictionary<string, string> _descs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by an adapter LUID string in the same 21-character form that SampleGpu cuts out of PDH
    /// instance names.
    /// </summary>
    private readonly Dictionary<string, (string name, double total)> _gpuNames = new();
    private DateTime _lastUserScan = DateTime.MinValue;
    private Stopwatch _sw = Stopwatch.StartNew();
    private long _seq;
    /// <summary>
    /// Unmanaged buffer for the process list, reused across ticks and enlarged on demand; Dispose
    /// frees it.
    /// </summary>
    private IntPtr _buf = IntPtr.Zero; private int _bufLen;
    private readonly HashSet<int> _selfPids = new();
    private string _winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    /// <summary>
    /// Risk assessment per process Key, with whether its signature check had finished and when it
    /// was assessed; entries for processes gone from a tick are removed.
    /// </summary>
    private readonly Dictionary<string, (RiskInfo r, bool sigDone, DateTime t)> _riskCache = new();
    /// <summary>
    /// Process ids reported by NetTables, refreshed at most every 5 seconds in Enrich.
    /// </summary>
    private HashSet<int> _internetPids = new();
    private DateTime _lastInternetScan = DateTime.MinValue;

    public Sampler()
    {
        // Records this process's own id so that IncludeSelf can hide it.
        Instance = this;
        _selfPids.Add(Native.GetCurrentProcessId());
        // Created but not started; Start launches it. As a background thread it does not keep the
        // process alive on exit.
        _thread = new Thread(Loop) { IsBackground = true, Name = "PulseTM Sampler", Priority = ThreadPriority.AboveNormal };
    }
    public void Start() => _thread.Start();
    public void Poke() => _wake.Set();

    /// <summary>
    /// Runs on the sampler thread before the first tick. It reads the CPU name and base clock from
    /// the registry, loads GPU names, then registers PDH counters. Where Add returns false it tries
    /// an older counter under the same key. ProvidersHealthy depends only on the CPU utilisation
    /// counter.
    /// </summary>
    private void Init()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            CpuName = (k?.GetValue("ProcessorNameString") as string ?? "CPU").Trim();
            // The ~MHz registry value is a DWORD and comes back boxed as int; any other type
            // leaves BaseMHz as NaN.
            if (k?.GetValue("~MHz") is int mhz) BaseMHz = mhz;
        }
        catch { }
        LoadGpuNames();
        Nvml.Init();
        _pdh = new PdhQuery();
        // Short-circuit evaluation means % Processor Time is registered only when % Processor
        // Utility cannot be added.
        bool cpu = _pdh.Add("util", @"\Processor Information(*)\% Processor Utility")
                || _pdh.Add("util", @"\Processor Information(*)\% Processor Time");
        if (!_pdh.Add("kern", @"\Processor Information(*)\% Privileged Utility"))
            _pdh.Add("kern", @"\Processor Information(*)\% Privileged Time");
        _pdh.Add("perf", @"\Processor Information(*)\% Processor Performance");
        // The high-precision counter is preferred; Sample converts it differently (tenths of
        // kelvin) from the plain zone counter.
        if (!_pdh.Add("zoneHP", @"\Thermal Zone Information(*)\High Precision Temperature"))
            _pdh.Add("zone", @"\Thermal Zone Information(*)\Temperature");
        _pdh.Add("gpuEng", @"\GPU Engine(*)\Utilization Percentage");
        _pdh.Add("gpuDed", @"\GPU Adapter Memory(*)\Dedicated Usage");
        _pdh.Add("gpuShr", @"\GPU Adapter Memory(*)\Shared Usage");
        _pdh.Add("dIdle", @"\PhysicalDisk(*)\% Idle Time");
        _pdh.Add("dRead", @"\PhysicalDisk(*)\Disk Read Bytes/sec");
        _pdh.Add("dWrite", @"\PhysicalDisk(*)\Disk Write Bytes/sec");
        _pdh.Add("dResp", @"\PhysicalDisk(*)\Avg. Disk sec/Transfer");
        _pdh.Add("dQueue", @"\PhysicalDisk(*)\Current Disk Queue Length");
        _pdh.Add("cache", @"\Memory\Cache Bytes");
        _pdh.Add("swap", @"\Paging File(_Total)\% Usage");
        _pdh.Add("pool", @"\Memory\Pool Paged Bytes");
        _pdh.Add("npool", @"\Memory\Pool Nonpaged Bytes");
        // Rate and percentage counters need two collections to produce a value, so this first
        // Collect gives the first Sample a baseline.
        _pdh.Collect();
        ProvidersHealthy = cpu;
        ProviderStatus = cpu ? "Native providers healthy" : "CPU counters unavailable (fallback)";
    }

    /// <summary>DirectX adapter registry: human GPU names.</summary>
    private void LoadGpuNames()
    {
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\DirectX");
            if (root is null) return;
            foreach (var sub in root.GetSubKeyNames())
            {
                using var k = root.OpenSubKey(sub);
                // AdapterLuid is a QWORD and is boxed as long; subkeys without one are skipped.
                if (k?.GetValue("AdapterLuid") is long luid)
                {
                    var name = k.GetValue("Description") as string ?? "GPU";
                    double dedicated = Convert.ToDouble(k.GetValue("DedicatedVideoMemory") ?? 0L);
                    // Formats high and low 32 bits separately, e.g. 0x0000000100002A3C becomes
                    // "0x00000001_0x00002A3C", 21 characters, the length SampleGpu takes after
                    // "luid_".
                    string l = $"0x{(uint)(luid >> 32):X8}_0x{(uint)(luid & 0xFFFFFFFFL):X8}";
                    _gpuNames[l] = (name, dedicated);
                }
            }
        }
        catch { }
    }

    private void Loop()
    {
        // If Init throws, the status records the message and the loop still runs; any exception
        // from Sample is then logged per tick.
        try { Init(); }
        catch (Exception ex) { ProviderStatus = "Init error: " + ex.Message; ProvidersHealthy = false; }
        // Seeds _lastT so the first dt covers the time since Init, including the sleep below.
        _lastT = _sw.Elapsed.TotalSeconds;
        // Leaves a gap after Init's Collect so the first sample's rate counters span a measurable
        // interval.
        Thread.Sleep(400);
        while (!_stop)
        {
            if (!Paused)
            {
                try
                {
                    var snap = Sample();
                    Last = snap;
                    Sampled?.Invoke(snap);
                }
                catch (Exception ex) { App.Log("Sample failed: " + ex); }
            }
            // Returns early when Poke or Dispose sets _wake. Otherwise it waits IntervalSec, but
            // at least 0.25 s.
            _wake.WaitOne(TimeSpan.FromSeconds(Math.Max(0.25, IntervalSec)));
        }
    }

    private double _lastT;

    private Snapshot Sample()
    {
        double t = _sw.Elapsed.TotalSeconds;
        // dt is the measured time since the last tick, floored at 0.05 s so the rate divisions
        // below never divide by near-zero intervals.
        double dt = Math.Max(0.05, t - _lastT);
        _lastT = t;
        var s = new Snapshot { Seq = ++_seq, Time = DateTime.Now, Interval = dt };
        _pdh!.Collect();

        // ---- CPU
        var util = _pdh.Read("util");
        var kern = _pdh.Read("kern");
        var perf = _pdh.Read("perf");
        // Instance names look like "0,3" (group, core). Anything containing "_Total", including
        // per-group totals, is dropped, and CoreOrder sorts the rest numerically.
        var cores = util.Keys.Where(k => !k.Contains("_Total")).OrderBy(k => CoreOrder(k)).ToList();
        s.CoreUtil = cores.Select(k => Clamp(util[k])).ToArray();
        s.CoreKernel = cores.Select(k => kern.TryGetValue(k, out var v) ? Clamp(v) : double.NaN).ToArray();
        s.BaseMHz = BaseMHz;
        // Performance is a percentage of base clock, e.g. BaseMHz 3000 and 120 % gives 3600 MHz.
        // It is NaN when the counter or the base clock is missing.
        s.CoreMHz = cores.Select(k => perf.TryGetValue(k, out var pf) && !double.IsNaN(BaseMHz) ? BaseMHz * pf / 100.0 : double.NaN).ToArray();
        // Uses the _Total instance when present, otherwise the mean of the cores, or NaN if there
        // are no cores.
        s.Cpu = util.TryGetValue("_Total", out var cu) ? Clamp(cu) : (s.CoreUtil.Length > 0 ? s.CoreUtil.Average() : double.NaN);
        s.CpuKernel = kern.TryGetValue("_Total", out var ck) ? Clamp(ck) : double.NaN;
        if (perf.TryGetValue("_Total", out var tp) && !double.IsNaN(BaseMHz)) s.CpuMHz = BaseMHz * tp / 100.0;

        // ---- Thermal zones
        var zones = _pdh.Has("zoneHP")
            ? _pdh.Read("zoneHP").ToDictionary(k => k.Key, k => k.Value / 10.0 - 273.15)
            : _pdh.Read("zone").ToDictionary(k => k.Key, k => k.Value - 273.15);
        // High-precision readings are in tenths of kelvin, e.g. 3182 becomes 318.2 K, about 45.05
        // °C. Plain readings are whole kelvin.
        foreach (var z in zones)
        {
            // Drops readings outside -50..150 °C; a zone reporting 0 K would come out near -273
            // and be skipped.
            if (z.Value > -50 && z.Value < 150)
                s.Zones[CleanZone(z.Key)] = Math.Round(z.Value, 1);
        }
        // TempC is the hottest accepted zone and is left unset when none pass the filter.
        if (s.Zones.Count > 0) s.TempC = s.Zones.Values.Max();

        // ---- Memory
        var ms = new Native.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<Native.MEMORYSTATUSEX>() };
        // GlobalMemoryStatusEx requires dwLength to be set to the struct size before the call; on
        // failure the memory fields keep their defaults.
        if (Native.GlobalMemoryStatusEx(ref ms))
        {
            s.MemTotal = (double)ms.ullTotalPhys; s.MemAvail = (double)ms.ullAvailPhys; s.MemUsed = s.MemTotal - s.MemAvail;
        }
        var pi = new Native.PERFORMANCE_INFORMATION();
        if (Native.GetPerformanceInfo(out pi, (uint)Marshal.SizeOf<Native.PERFORMANCE_INFORMATION>()))
        {
            // GetPerformanceInfo reports commit and cache in pages, so each value is multiplied by
            // the page size to give bytes.
            double page = pi.PageSize;
            s.CommitUsed = pi.CommitTotal * page; s.CommitLimit = pi.CommitLimit * page;
            s.ProcessCount = (int)pi.ProcessCount; s.ThreadCount = (int)pi.ThreadCount; s.HandleCount = (int)pi.HandleCount;
            s.MemCached = pi.SystemCache * page;
        }
        double cache = _pdh.ReadOne("cache", double.NaN);
        // Keeps the larger of the PDH cache figure and the page-based system cache.
        if (!double.IsNaN(cache)) s.MemCached = Math.Max(s.MemCached, cache);
        s.SwapPct = _pdh.ReadOne("swap", double.NaN);
        // Pool sizes default to 0 when the counter is missing, while the swap percentage defaults
        // to NaN.
        s.PagedPool = _pdh.ReadOne("pool", 0);
        s.NonPagedPool = _pdh.ReadOne("npool", 0);
        s.Uptime = TimeSpan.FromMilliseconds(Native.GetTickCount64());

        // ---- GPU
        var gpuPids = SampleGpu(s);

        // ---- Disks
        var idle = _pdh.Read("dIdle");
        // Disk counters share instance names, so lookups by the idle counter's keys line up across
        // all five readings.
        var rd = _pdh.Read("dRead"); var wr = _pdh.Read("dWrite");
        var resp = _pdh.Read("dResp"); var q = _pdh.Read("dQueue");
        // Iterates physical disks in name order; the "_Total" instance is excluded.
        foreach (var k in idle.Keys.Where(k => k != "_Total").OrderBy(k => k))
        {
            var d = new DiskSample { Name = k };
            // Splits "0 C:" at the first space into Index 0 and Label "C:". A name with no number
            // leaves Index 0, because TryParse writes 0 on failure.
            var parts = k.Split(' ', 2);
            int.TryParse(parts[0], out d.Index); d.Label = parts.Length > 1 ? parts[1] : "";
            // Busy percentage is the complement of idle time, clamped to 0..100.
            d.Active = Clamp(100.0 - idle[k]);
            d.ReadBps = rd.TryGetValue(k, out var a) ? a : 0;
            d.WriteBps = wr.TryGetValue(k, out var b) ? b : 0;
            // The counter is in seconds per transfer, so it is multiplied by 1000 to give
            // milliseconds.
            d.ResponseMs = resp.TryGetValue(k, out var c) ? c * 1000.0 : 0;
            d.QueueLen = q.TryGetValue(k, out var qq) ? qq : 0;
            s.Disks.Add(d);
        }
        if (s.Disks.Count > 0)
        {
            // Overall activity is the busiest disk rather than an average, while throughput is
            // summed over disks.
            s.DiskTotalActive = s.Disks.Max(x => x.Active);
            s.DiskTotalRead = s.Disks.Sum(x => x.ReadBps);
            s.DiskTotalWrite = s.Disks.Sum(x => x.WriteBps);
        }

        // ---- Network
        SampleNet(s, dt);

        // ---- Processes
        SampleProcs(s, dt, gpuPids);

        // ---- ETW / security enrichment
        Enrich(s, dt);

        return s;
    }

    /// <summary>
    /// Runs after SampleProcs because it works on s.Procs. It adds sensor readings, ETW network and
    /// frame statistics, internet activity, signature status and a cached risk assessment to each
    /// process.
    /// </summary>
    private void Enrich(Snapshot s, double dt)
    {
        // Sensor failures are ignored and the snapshot keeps its default sensor values.
        try { Sensors.Poll(); s.CpuTempSensor = Sensors.CpuTemp; s.CpuPowerSensor = Sensors.CpuPower; s.CpuVcore = Sensors.CpuVcore; } catch { }
        // Per-process network and frame data are filled in only while the matching ETW source is
        // active.
        var net = Etw.NetworkActive ? Etw.TakeNetRates(dt) : null;
        var frames = Etw.FramesActive ? Etw.TakeFrameStats() : null;
        if ((DateTime.Now - _lastInternetScan).TotalSeconds > 5)
        {
            _lastInternetScan = DateTime.Now;
            // On failure the previous set is kept until the next scan 5 seconds later.
            try { _internetPids = NetTables.InternetPids(); } catch { }
        }
        // Pid lookup used to find each process's parent for the risk assessment.
        var byPid = new Dictionary<int, ProcInfo>();
        foreach (var x in s.Procs) byPid[x.Pid] = x;
        var now = DateTime.Now;
        var alive = new HashSet<string>();
        foreach (var p in s.Procs)
        {
            if (net != null && net.TryGetValue(p.Pid, out var nv)) { p.NetSend = nv.send; p.NetRecv = nv.recv; }
            if (frames != null && frames.TryGetValue(p.Pid, out var fr)) { p.Fps = fr.Fps; p.FrameMs = fr.AvgMs; p.LowFps = fr.LowFps; }
            p.HasInternet = _internetPids.Contains(p.Pid);
            if (p.Path != null)
            {
                var sg = Security.GetSignature(p.Path);
                p.SigStatus = sg.Status; p.Signer = sg.Signer;
            }
            alive.Add(p.Key);
            // Reassesses when there is no cached entry, when the signature check has finished
            // since the last assessment, or when the entry is over 10 seconds old. Processes
            // without a path count as finished.
            if (!_riskCache.TryGetValue(p.Key, out _) || _riskCache[p.Key].sigDone != (p.Path == null || Security.GetSignature(p.Path).Done)
                || (now - _riskCache[p.Key].t).TotalSeconds > 10)
            {
                byPid.TryGetValue(p.ParentPid, out var par);
                bool sig = p.Path == null || Security.GetSignature(p.Path).Done;
                // The parent's name is passed only if the parent was created no later than the
                // child, so a newer process that reused the parent pid is not treated as its
                // parent.
                _riskCache[p.Key] = (Security.Assess(p, par != null && par.CreateTime <= p.CreateTime ? par.Name : null, p.HasInternet), sig, now);
            }
            var risk = _riskCache[p.Key].r;
            p.RiskLevel = risk.Level; p.RiskText = risk.Text;
        }
        // prune dead
        foreach (var k in _riskCache.Keys.Where(k => !alive.Contains(k)).ToList()) _riskCache.Remove(k);
    }

    /// <summary>
    /// Returns the first interface of the latest snapshot (sorted by lifetime traffic) that has an
    /// IPv4 address and has received data, or "" if there is none or no sample yet.
    /// </summary>
    public static string PrimaryIPv4() => Instance?.Last?.Nets.FirstOrDefault(n => !string.IsNullOrEmpty(n.IPv4) && n.TotalRecv > 0)?.IPv4 ?? "";

    /// <summary>
    /// Sort key for CPU instance names, e.g. "1,5" gives 1005 and "7" gives 7. Anything else gives
    /// 99999 and sorts last.
    /// </summary>
    private static int CoreOrder(string k)
    {
        // "group,core" or "core"
        var p = k.Split(',');
        if (p.Length == 2 && int.TryParse(p[0], out int g) && int.TryParse(p[1], out int c)) return g * 1000 + c;
        return int.TryParse(k, out int x) ? x : 99999;
    }
    /// <summary>
    /// NaN passes through unchanged so a missing reading stays distinguishable from 0.
    /// </summary>
    private static double Clamp(double v) => double.IsNaN(v) ? v : Math.Max(0, Math.Min(100, v));
    private static string CleanZone(string z)
    {
        // "\_TZ.CPU" or "\\_TZ.CPU" -> "CPU"
        return z.Replace(@"\_TZ.", "").Replace(@"\_TZ.", "").Trim('\\');
    }

    // ------------------------------------------------------------------ GPU
    private Dictionary<int, double> SampleGpu(Snapshot s)
    {
        // Parses GPU engine instance names to get per-engine and per-process load. Each name
        // yields a key of LUID plus engine ("...|eng_0"). luidEngPid sums all pids on an engine,
        // and luidPid sums per (pid, engine). The returned map gives each pid its busiest engine,
        // capped at 100.
        var perPid = new Dictionary<int, double>();
        var eng = _pdh!.Read("gpuEng");
        // key: luid_0x........_eng_0_engtype_3D
        var luidEngPid = new Dictionary<string, double>();
        var luidEngType = new Dictionary<string, string>();
        var luidPid = new Dictionary<(int, string), double>();
        foreach (var kv in eng)
        {
            var name = kv.Key;
            int li = name.IndexOf("luid_", StringComparison.Ordinal);
            int engi = name.IndexOf("_eng_", StringComparison.Ordinal);
            int typei = name.IndexOf("engtype_", StringComparison.Ordinal);
            if (li < 0 || engi < 0) continue;
            // Takes the 21 characters after "luid_", which matches the format LoadGpuNames uses
            // for its keys.
            string luid = name.Substring(li + 5, 21);
            // Reads the digits between the 4-character prefix and "_luid", e.g. "pid_1234_luid..."
            // gives 1234. Unparsable names count as pid 0.
            int pid = int.TryParse(name.Substring(4, Math.Max(0, name.IndexOf("_luid", StringComparison.Ordinal) - 4)), out var x) ? x : 0;
            // The engine part runs from "eng_" up to the underscore before "engtype_", e.g.
            // "eng_0", or to the end of the name when there is no type.
            string key = luid + "|" + name.Substring(engi + 1, (typei > 0 ? typei - 1 : name.Length) - (engi + 1));
            luidEngPid[key] = (luidEngPid.TryGetValue(key, out var a) ? a : 0) + kv.Value;
            if (typei > 0) luidEngType[key] = name.Substring(typei + 8);
            var pk = (pid, key);
            luidPid[pk] = (luidPid.TryGetValue(pk, out var lp) ? lp : 0) + kv.Value;
        }
        foreach (var (pk, util) in luidPid)
        {
            var u = perPid.TryGetValue(pk.Item1, out var c) ? c : 0;
            // A process's load is its busiest single engine, not the sum over engines.
            perPid[pk.Item1] = Math.Min(100, Math.Max(u, util));
        }

        var ded = _pdh.Read("gpuDed");
        var shr = _pdh.Read("gpuShr");
        // The adapter set combines LUIDs seen in engine counters and in dedicated-memory counters,
        // so an idle adapter with memory still appears.
        var luids = new HashSet<string>(luidEngPid.Keys.Select(k => k.Split('|')[0]));
        foreach (var k in ded.Keys)
        {
            int li = k.IndexOf("luid_", StringComparison.Ordinal);
            // The length check keeps Substring from running past the end of a short instance name.
            if (li >= 0 && k.Length >= li + 5 + 21) luids.Add(k.Substring(li + 5, 21));
        }
        var list = new List<GpuSample>();
        foreach (var luid in luids)
        {
            var g = new GpuSample { Luid = luid };
            // Adapters missing from the DirectX registry list are dropped, as is the Basic Render
            // adapter.
            if (!_gpuNames.TryGetValue(luid, out var nm)) continue;
            g.Name = nm.name; g.DedicatedTotal = nm.total;
            if (g.Name.Contains("Basic Render")) continue;
            double best = 0;
            // Engine keys begin with the LUID, so a prefix match selects this adapter's engines.
            foreach (var kv in luidEngPid.Where(x => x.Key.StartsWith(luid)))
            {
                double u = Math.Min(100, kv.Value);
                string type = luidEngType.TryGetValue(kv.Key, out var t) ? t : "Engine";
                // Several engines of the same type collapse to their maximum; overall Util is the
                // busiest engine of any type.
                g.Engines[type] = Math.Max(g.Engines.TryGetValue(type, out var e) ? e : 0, u);
                best = Math.Max(best, u);
            }
            g.Util = best;
            // Memory usage is summed over every instance name containing this LUID.
            g.DedicatedUsed = ded.Where(x => x.Key.Contains(luid)).Sum(x => x.Value);
            g.SharedUsed = shr.Where(x => x.Key.Contains(luid)).Sum(x => x.Value);
            list.Add(g);
        }
        // Sorting by dedicated memory puts adapters with more video memory first; NaN sizes sort
        // as 0.
        list = list.OrderByDescending(x => double.IsNaN(x.DedicatedTotal) ? 0 : x.DedicatedTotal).ToList();

        // ---- NVIDIA direct: sensors, clocks and memory size per adapter
        if (Nvml.Available)
        {
            Nvml.Poll();
            foreach (var nv in Nvml.Gpus)
            {
                // Matches an NVML GPU by its name without "NVIDIA ", e.g. "NVIDIA GeForce X"
                // matches a description containing "GeForce X". Failing that it takes the first
                // adapter named NVIDIA, and as a last resort it appends a new entry.
                var g = list.FirstOrDefault(x => x.Name.IndexOf(nv.Name.Replace("NVIDIA ", ""), StringComparison.OrdinalIgnoreCase) >= 0)
                     ?? list.FirstOrDefault(x => x.Name.Contains("NVIDIA"));
                if (g == null)
                {
                    g = new GpuSample { Name = nv.Name, Util = nv.UtilPct };
                    list.Add(g);
                }
                g.TempC = nv.TempC; g.PowerW = nv.PowerW; g.PowerLimitW = nv.PowerLimitW;
                g.CoreMHz = nv.CoreMHz; g.MemMHz = nv.MemMHz; g.FanPct = nv.FanPct;
                // NVML reports memory in MB; 8192 MB becomes 8,589,934,592 bytes. It is used only
                // when the registry gave no usable size.
                if (double.IsNaN(g.DedicatedTotal) || g.DedicatedTotal <= 0) g.DedicatedTotal = nv.MemTotalMB * 1048576.0;
            }
        }

        s.Gpus = list;
        return perPid;
    }

    // ------------------------------------------------------------------ NET
    private void SampleNet(Snapshot s, double dt)
    {
        // Reads interfaces that are up, excluding loopback, tunnel and filter/QoS/WFP interfaces.
        // A failure on one interface skips only that interface.
        NetworkInterface[] ifs;
        try { ifs = NetworkInterface.GetAllNetworkInterfaces(); } catch { return; }
        foreach (var ni in ifs)
        {
            try
            {
                if (ni.OperationalStatus != OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                if (ni.Description.Contains("Filter") || ni.Description.Contains("QoS") || ni.Description.Contains("WFP")) continue;
                var st = ni.GetIPStatistics();
                long tx = st.BytesSent, rx = st.BytesReceived;
                var n = new NetSample
                {
                    Id = ni.Id, Name = ni.Name, Description = ni.Description, Type = ni.NetworkInterfaceType.ToString(),
                    LinkBps = ni.Speed > 0 ? ni.Speed : 0, TotalSent = tx, TotalRecv = rx
                };
                // Rates need a previous reading, so an interface's first tick leaves them at their
                // defaults. E.g. 1,000,000 to 1,250,000 bytes over 0.5 s gives 500,000 B/s.
                // Negative deltas clamp to 0.
                if (_prevNet.TryGetValue(ni.Id, out var p))
                {
                    n.SendBps = Math.Max(0, (tx - p.tx) / dt);
                    n.RecvBps = Math.Max(0, (rx - p.rx) / dt);
                }
                _prevNet[ni.Id] = (tx, rx);
                try
                {
                    foreach (var ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        // Keeps only the first IPv4 and the first non-link-local IPv6 address
                        // while each field is still empty.
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && n.IPv4 == "") n.IPv4 = ip.Address.ToString();
                        else if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && n.IPv6 == "" && !ip.Address.IsIPv6LinkLocal) n.IPv6 = ip.Address.ToString();
                    }
                }
                catch { }
                s.Nets.Add(n);
            }
            catch { }
        }
        // Ordering by lifetime traffic is what makes PrimaryIPv4 prefer the busiest interface.
        s.Nets = s.Nets.OrderByDescending(x => x.TotalRecv + x.TotalSent).ToList();
        s.NetTotalSend = s.Nets.Sum(x => x.SendBps); s.NetTotalRecv = s.Nets.Sum(x => x.RecvBps);
        s.NetTotalLink = s.Nets.Sum(x => x.LinkBps);
    }

    // ------------------------------------------------------------ Processes
    private unsafe void SampleProcs(Snapshot s, double dt, Dictionary<int, double> gpu)
    {
        // Queries the process list into _buf, up to six attempts. On a nonzero status the buffer
        // is freed and regrown to at least double its size or the reported length plus 64 KB, e.g.
        // 1 MB failing with retLen 1.5 MB grows to 2 MB.
        int retLen = 0;
        for (int attempt = 0; attempt < 6; attempt++)
        {
            if (_buf == IntPtr.Zero) { _bufLen = 1024 * 1024; _buf = Marshal.AllocHGlobal(_bufLen); }
            int status = Native.NtQuerySystemInformation(5, _buf, _bufLen, out retLen);
            if (status == 0) break;
            Marshal.FreeHGlobal(_buf);
            _bufLen = Math.Max(_bufLen * 2, retLen + 64 * 1024);
            _buf = Marshal.AllocHGlobal(_bufLen);
        }

        // User names are rescanned at most every 3 seconds; between scans, new processes get
        // whatever the last map holds.
        if ((DateTime.Now - _lastUserScan).TotalSeconds > 3)
        {
            ScanUsers();
            _lastUserScan = DateTime.Now;
        }

        // windows
        var windows = ScanWindows();

        double logical = LogicalCount;
        var seen = new HashSet<string>();
        // Records are walked from the buffer start. Each begins with the offset to the next
        // record, and 0 marks the last one.
        byte* basePtr = (byte*)_buf;
        var procs = new List<ProcInfo>(400);
        while (true)
        {
            uint nextOff = *(uint*)(basePtr + 0);
            var p = new ProcInfo();
            p.Threads = (int)*(uint*)(basePtr + 4);
            p.PrivateWs = *(long*)(basePtr + 8);
            p.CreateTime = *(long*)(basePtr + 32);
            p.CpuTime100ns = *(long*)(basePtr + 40) + *(long*)(basePtr + 48);
            p.BasePriority = *(int*)(basePtr + 72);
            p.Pid = (int)*(long*)(basePtr + 80);
            p.ParentPid = (int)*(long*)(basePtr + 88);
            p.Handles = (int)*(uint*)(basePtr + 96);
            p.SessionId = (int)*(uint*)(basePtr + 100);
            p.PageFaults = *(uint*)(basePtr + 128);
            p.PeakWs = *(long*)(basePtr + 136);
            p.WorkingSet = *(long*)(basePtr + 144);
            p.Commit = *(long*)(basePtr + 184);
            p.ReadBytes = *(long*)(basePtr + 232);
            p.WriteBytes = *(long*)(basePtr + 240);
            p.OtherBytes = *(long*)(basePtr + 248);
            ushort nameLen = *(ushort*)(basePtr + 56);
            IntPtr namePtr = *(IntPtr*)(basePtr + 64);
            // The name length is in bytes, hence /2 for UTF-16 chars. Pid 0 is named explicitly,
            // and a null name pointer becomes "System".
            p.Name = p.Pid == 0 ? "System Idle Process" : (namePtr != IntPtr.Zero ? new string((char*)namePtr, 0, nameLen / 2) : "System");

            // threads Waiting+Suspended -> frozen
            int threadCount = p.Threads;
            // Thread entries of 80 bytes follow the process record at offset 256. A process with
            // no threads is never marked suspended, and any thread not matching both values clears
            // the flag.
            bool allSusp = threadCount > 0;
            long ctxTotal = 0;
            byte* th = basePtr + 256;
            for (int i = 0; i < threadCount; i++)
            {
                ctxTotal += *(uint*)(th + 64);
                uint state = *(uint*)(th + 68), wr = *(uint*)(th + 72);
                if (!(state == 5 && wr == 5)) allSusp = false;
                th += 80;
            }
            p.ContextSwitches = ctxTotal;
            // Pids up to 4 are never reported as suspended.
            p.Suspended = allSusp && p.Pid > 4;
            // Pid 0 is not added to the list, but its record is still walked to reach the next
            // offset.
            if (p.Pid != 0 && (IncludeSelf || !_selfPids.Contains(p.Pid)))
            {
                var key = p.Key; seen.Add(key);
                if (_prev.TryGetValue(key, out var old))
                {
                    // CPU percent is the CPU-time delta over the wall-time capacity of all logical
                    // processors, e.g. 5,000,000 units (0.5 s) over dt 1 s on 8 processors gives
                    // 6.25 %.
                    p.Cpu = Math.Max(0, Math.Min(100, (p.CpuTime100ns - old.CpuTime100ns) / (dt * 1e7 * logical) * 100.0));
                    p.ReadRate = Math.Max(0, (p.ReadBytes - old.ReadBytes) / dt);
                    p.WriteRate = Math.Max(0, (p.WriteBytes - old.WriteBytes) / dt);
                    p.OtherRate = Math.Max(0, (p.OtherBytes - old.OtherBytes) / dt);
                    p.CtxSwitchRate = Math.Max(0, (p.ContextSwitches - old.ContextSwitches) / dt);
                    // Path and description carry over from the previous tick, so the lookups run
                    // once per process Key.
                    p.Path = old.Path; p.Description = old.Description;
                }
                else
                {
                    p.Path = Native.GetProcessPath(p.Pid);
                    p.Description = Describe(p.Path);
                }
                p.User = _users.TryGetValue(p.Pid, out var u) ? u : null;
                p.Gpu = gpu.TryGetValue(p.Pid, out var g) ? g : 0;
                if (windows.TryGetValue(p.Pid, out var w)) { p.HasWindow = true; p.MainWindow = w.hwnd; p.WindowTitle = w.title; p.Hung = w.hung; }
                p.Kind = Classify(p);
                // The current record becomes next tick's baseline.
                _prev[key] = p;
                procs.Add(p);
            }

            if (nextOff == 0) break;
            basePtr += nextOff;
        }
        // prune
        foreach (var dead in _prev.Keys.Where(k => !seen.Contains(k)).ToList()) _prev.Remove(dead);
        s.Procs = procs;
    }

    /// <summary>
    /// Order matters: a visible window in a non-zero session makes a process an App even inside the
    /// Windows directory. Then fixed low pids and kernel names, paths under the Windows directory,
    /// and pathless session-0 processes count as Windows. Everything else is Background.
    /// </summary>
    private ProcKind Classify(ProcInfo p)
    {
        if (p.HasWindow && p.SessionId != 0) return ProcKind.App;
        if (p.Pid <= 4 || p.Name == "Registry" || p.Name == "Memory Compression" || p.Name == "Secure System") return ProcKind.Windows;
        if (p.Path != null && p.Path.StartsWith(_winDir, StringComparison.OrdinalIgnoreCase)) return ProcKind.Windows;
        if (p.Path == null && p.SessionId == 0) return ProcKind.Windows;
        return ProcKind.Background;
    }

    /// <summary>
    /// Returns the trimmed file description, or null for an empty path, a missing description or a
    /// read error.
    /// </summary>
    private string? Describe(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (_descs.TryGetValue(path, out var d)) return d;
        try { d = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim(); } catch { d = null; }
        if (string.IsNullOrEmpty(d)) d = null;
        _descs[path] = d; return d;
    }

    /// <summary>
    /// Maps process ids to account names. _users is cleared only after enumeration succeeds, so a
    /// failed call keeps the previous map. A per-scan SID-string cache resolves each account once,
    /// and WTSFreeMemoryEx in finally releases the buffer.
    /// </summary>
    private void ScanUsers()
    {
        int level = 1;
        if (!Native.WTSEnumerateProcessesEx(IntPtr.Zero, ref level, -2, out IntPtr buf, out int cnt)) return;
        try
        {
            _users.Clear();
            int sz = Marshal.SizeOf<Native.WTS_PROCESS_INFO_EX>();
            var sids = new Dictionary<string, string>();
            for (int i = 0; i < cnt; i++)
            {
                var info = Marshal.PtrToStructure<Native.WTS_PROCESS_INFO_EX>(buf + i * sz);
                if (info.pUserSid == IntPtr.Zero) continue;
                var str = SidString(info.pUserSid);
                string? name;
                if (str == null || !sids.TryGetValue(str, out name))
                {
                    name = Native.SidToAccount(info.pUserSid);
                    // When the SID cannot be turned into a string, the account is still resolved
                    // but not cached.
                    if (str != null) sids[str] = name;
                }
                if (name != null) _users[info.ProcessId] = name;
            }
        }
        finally { Native.WTSFreeMemoryEx(1, buf, cnt); }
    }

    /// <summary>
    /// Returns the string form of a SID, freeing the native string with LocalFree after copying it,
    /// or null if conversion fails.
    /// </summary>
    private static string? SidString(IntPtr sid)
    {
        if (Native.ConvertSidToStringSid(sid, out IntPtr p))
        {
            var s = Marshal.PtrToStringUni(p);
            Native.LocalFree(p);
            return s;
        }
        return null;
    }

    /// <summary>
    /// Records one top-level window per pid: the first one enumerated that is visible, unowned, not
    /// a tool window, has a non-empty title and is not "Program Manager", along with its hung
    /// state. The callback returns true to keep enumerating.
    /// </summary>
    private Dictionary<int, (IntPtr hwnd, string title, bool hung)> ScanWindows()
    {
        var res = new Dictionary<int, (IntPtr, string, bool)>();
        Native.EnumWindows((h, l) =>
        {
            if (!Native.IsWindowVisible(h)) return true;
            if (Native.GetWindow(h, 4) != IntPtr.Zero) return true; // owned
            int ex = Native.GetWindowLong(h, Native.GWL_EXSTYLE);
            if ((ex & Native.WS_EX_TOOLWINDOW) != 0) return true;
            int len = Native.GetWindowTextLength(h); if (len == 0) return true;
            Native.GetWindowThreadProcessId(h, out int pid);
            if (res.ContainsKey(pid)) return true;
            // Capacity is the title length plus one for the terminating null GetWindowText writes.
            var sb = new StringBuilder(len + 1); Native.GetWindowText(h, sb, sb.Capacity);
            var t = sb.ToString();
            if (t == "Program Manager") return true;
            res[pid] = (h, t, Native.IsHungAppWindow(h));
            return true;
        }, IntPtr.Zero);
        return res;
    }

    public void Dispose()
    {
        // Setting _stop and waking the loop lets the thread exit after the current tick instead of
        // waiting out the interval; it is joined so the query, buffer and event are freed only
        // once no tick uses them.
        _stop = true; _wake.Set(); if (_thread.IsAlive) _thread.Join(); try { _pdh?.Dispose(); } catch { }
        if (_buf != IntPtr.Zero) { Marshal.FreeHGlobal(_buf); _buf = IntPtr.Zero; }
        _wake.Dispose();
    }
}
