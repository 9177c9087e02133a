using System.Management;
using System.Runtime.InteropServices;

namespace PulseTM.Core;

/// <summary>Keeps a rolling log of processes starting and exiting during this session.</summary>
public static class Activity
{
    static ManagementEventWatcher? _watcher;

    public static void Init(Sampler s)
    {
        s.Sampled += OnSample;
        if (App.IsAdmin)
        {
            // Real start events — catches processes that live < 2 s and so never show up in a snapshot.
            try
            {
                // A start trace event needs administrator rights, which is why this only runs when
                // App.IsAdmin is set.
                _watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
                _watcher.EventArrived += (_, e) =>
                {
                    try
                    {
                        int pid = Convert.ToInt32(e.NewEvent["ProcessID"]);
                        int ppid = Convert.ToInt32(e.NewEvent["ParentProcessID"]);
                        string? name = e.NewEvent["ProcessName"]?.ToString();
                        // The command line is read at once, because a short-lived process may be
                        // gone by the next snapshot.
                        string? cmd = Native.GetCommandLine(pid);
                        if (cmd != null) _cmdCache[pid] = cmd;
                        _pendingTrace[pid] = (name, ppid, DateTime.Now, cmd, Native.GetProcessPath(pid));
                    }
                    catch { }
                };
                _watcher.Start();
            }
            catch (Exception ex) { App.Log("ProcessStartTrace: " + ex.Message); }
        }
    }

    /// <summary>Command line of a process, if this session saw it start/exit (used by the detail page).</summary>
    public static string? CommandLineOf(int pid) => _cmdCache.TryGetValue(pid, out var c) ? c : null;

    /// <summary>Ancestor chain for a running process, e.g. `explorer.exe (560) → POWERPNT.EXE (9892) → …`.</summary>
    public static string ChainOf(int pid, IEnumerable<ProcInfo> procs)
    {
        // A live PID can be recycled by a different process while this snapshot is in flight — without
        // rejecting parents that started *after* the child, the chain can loop (A's parent is B, B's parent
        // is A) for a few hundred ms that way. Guard with the same "parent ≤ child, by create time" check.
        var byPid = procs.GroupBy(x => x.Pid).ToDictionary(g => g.Key, g => g.First());
        var parts = new List<string>();
        int cur = pid;
        var seen = new HashSet<int>();
        // The seen set and the 12-entry cap both stop the walk if PIDs form a loop.
        while (byPid.TryGetValue(cur, out var p) && seen.Add(cur) && parts.Count < 12)
        {
            parts.Add($"{p.Name} ({p.Pid})");
            // A parent that was created after the child must be a reused PID, so the walk stops
            // there.
            if (byPid.TryGetValue(p.ParentPid, out var par) && par.CreateTime <= p.CreateTime) cur = p.ParentPid;
            else { if (p.ParentPid > 0 && !byPid.ContainsKey(p.ParentPid)) parts.Add($"[exited] ({p.ParentPid})"); break; }
        }
        // The list is built child first, so reversing it puts the oldest ancestor on the left.
        parts.Reverse();
        return string.Join("  →  ", parts);
    }

    public sealed class Entry
    {
        public DateTime Time { get; set; }
        public string Kind { get; set; } = "";      // "Started" | "Exited" | "Started + exited"
        public string Name { get; set; } = "";
        public int Pid { get; set; }
        public string? Parent { get; set; }
        public int ParentPid { get; set; }
        public string? User { get; set; }
        public string CommandLine { get; set; } = "";
        public string? Path { get; set; }
        public string? Lifetime { get; set; }
        public string? Chain { get; set; }
    }

    public static readonly List<Entry> Log = new();
    static readonly object _lock = new();
    static readonly Dictionary<string, (ProcInfo p, DateTime seen)> _known = new();
    static readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> _cmdCache = new();
    static bool _first = true;
    public static event Action<Entry>? Added;
    // (name, parentPid, when it started, command line, path) — real start events we haven't yet matched
    // against a snapshot; lets us log processes that lived < 2 s (a batch of ffmpeg/cmd runs fill this).
    static readonly System.Collections.Concurrent.ConcurrentDictionary<int, (string? name, int ppid, DateTime when, string? cmd, string? path)> _pendingTrace = new();

    static void OnSample(Snapshot s)
    {
        var now = s.Time;
        var current = new HashSet<string>();
        var byPid = s.Procs.GroupBy(x => x.Pid).ToDictionary(g => g.Key, g => g.First());
        var evts = new List<Entry>();

        foreach (var p in s.Procs)
        {
            // Keys are compared instead of PIDs, so a reused PID still counts as a new process
            // when its key differs.
            current.Add(p.Key);
            if (!_known.ContainsKey(p.Key))
            {
                _known[p.Key] = (p, now);
                // The first snapshot only fills _known; it would otherwise log every running
                // process as just started.
                if (!_first)
                {
                    var cmd = Native.GetCommandLine(p.Pid);
                    if (cmd != null) _cmdCache[p.Pid] = cmd;
                    byPid.TryGetValue(p.ParentPid, out var parent);
                    evts.Add(new Entry
                    {
                        Time = DateTime.FromFileTime(p.CreateTime),
                        Kind = "Started",
                        Name = p.Name,
                        Pid = p.Pid,
                        Parent = parent != null && parent.CreateTime <= p.CreateTime ? parent.Name : "(exited)",
                        ParentPid = p.ParentPid,
                        User = p.User,
                        CommandLine = cmd ?? "",
                        Path = p.Path,
                        Chain = ChainOf(p.Pid, s.Procs),
                    });
                    _pendingTrace.TryRemove(p.Pid, out _); // already logged as a normal start
                }
            }
        }

        // Start events for processes that came and went without ever appearing in a snapshot (< ~2 s).
        foreach (var kv in _pendingTrace.ToArray())
        {
            // Trace events under 2 s old are left in place so the next snapshot can log them as a
            // normal start.
            if ((now - kv.Value.when).TotalSeconds < 2) continue;          // give the snapshot a chance to see it
            _pendingTrace.TryRemove(kv.Key, out _);
            // A live PID here means the snapshot saw the process, and its start was already
            // logged.
            if (byPid.ContainsKey(kv.Key)) continue;                        // it did catch one — Started already logged
            _cmdCache.TryRemove(kv.Key, out _);                             // gone, so no Exited will drop it
            byPid.TryGetValue(kv.Value.ppid, out var par);
            evts.Add(new Entry
            {
                Time = kv.Value.when,
                Kind = "Started + exited",
                Name = kv.Value.name!,
                Pid = kv.Key,
                Parent = par?.Name ?? "(unknown)",
                ParentPid = kv.Value.ppid,
                CommandLine = kv.Value.cmd ?? "",
                Path = kv.Value.path,
                Lifetime = "< 1 s",
            });
        }

        foreach (var k in _known.Keys.Where(k => !current.Contains(k)).ToList())
        {
            var (p, _) = _known[k];
            _known.Remove(k);
            if (_first) continue;
            var life = now - DateTime.FromFileTime(p.CreateTime);
            evts.Add(new Entry
            {
                Time = now,
                Kind = "Exited",
                Name = p.Name,
                Pid = p.Pid,
                ParentPid = p.ParentPid,
                User = p.User,
                Path = p.Path,
                CommandLine = _cmdCache.TryGetValue(p.Pid, out var c) ? c : "",
                Lifetime = life.TotalHours >= 1 ? $"{(int)life.TotalHours}h {life.Minutes}m" : life.TotalMinutes >= 1 ? $"{(int)life.TotalMinutes}m {life.Seconds}s" : $"{life.TotalSeconds:0}s",
            });
            // The cached command line is dropped on exit so a later process reusing the PID does
            // not inherit it.
            _cmdCache.TryRemove(p.Pid, out _);
        }
        _first = false;
        if (evts.Count == 0) return;

        lock (_lock)
        {
            Log.AddRange(evts.OrderBy(a => a.Time));
            // Once the log passes 20000 entries the oldest 5000 are dropped, so memory stays
            // bounded without trimming on every sample.
            if (Log.Count > 20000) Log.RemoveRange(0, 5000);
        }
        // Handlers run outside the lock so a slow handler does not block Snapshot or Clear.
        foreach (var e in evts) Added?.Invoke(e);
    }

    public static List<Entry> Snapshot()
    {
        // A copy is returned so callers can enumerate it while samples keep adding entries.
        lock (_lock) return Log.ToList();
    }

    public static void Clear()
    {
        lock (_lock) Log.Clear();
    }
}
