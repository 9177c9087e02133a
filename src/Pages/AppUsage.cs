using System.Text.Json;
using PulseTM.Core;

namespace PulseTM.Pages;

/// <summary>
/// Per-app usage kept across runs in the data folder: the CPU time, disk and network bytes each
/// process name used while PulseTM was sampling, and when it was last seen running.
/// </summary>
public static class AppUsage
{
    public sealed class Record
    {
        public string Name { get; set; } = "";
        public string? Path { get; set; }
        public string? Description { get; set; }
        public double CpuSeconds { get; set; }
        public double DiskBytes { get; set; }
        public double NetBytes { get; set; }
        public DateTime LastUsed { get; set; }
        internal Record Copy() => (Record)MemberwiseClone();
    }

    /// <summary>The history as it is saved. Plain data, so it can be driven without a Sampler.</summary>
    internal sealed class History
    {
        Dictionary<string, Record> _apps = new(StringComparer.OrdinalIgnoreCase);

        public DateTime Since { get; set; } = DateTime.Now;
        // Windows process names ignore case. The setter keeps that for a loaded history, which
        // the serializer would otherwise give an ordinal dictionary.
        public Dictionary<string, Record> Apps { get => _apps; set => _apps = new(value, StringComparer.OrdinalIgnoreCase); }

        /// <summary>Adds what each process used during the sample's interval to its app's record.</summary>
        internal void Add(Snapshot s, int logical)
        {
            foreach (var p in s.Procs)
            {
                if (!_apps.TryGetValue(p.Name, out var r)) _apps[p.Name] = r = new Record { Name = p.Name };
                // A process whose path can't be read (another user's, a protected one) doesn't
                // wipe what an earlier one of that name gave.
                r.Path = p.Path ?? r.Path;
                r.Description = p.Description ?? r.Description;
                // Cpu is a share of all logical processors, so this gives processor seconds.
                r.CpuSeconds += p.Cpu / 100 * logical * s.Interval;
                // Reads and writes only: "other" I/O counts control calls, not data moved. This
                // matches the disk figure the Recorder ranks processes by.
                r.DiskBytes += (p.ReadRate + p.WriteRate) * s.Interval;
                r.NetBytes += (p.NetSend + p.NetRecv) * s.Interval;
                r.LastUsed = s.Time;
            }
        }

        internal string ToJson() => JsonSerializer.Serialize(this);
        internal static History FromJson(string json) => JsonSerializer.Deserialize<History>(json) ?? new History();
    }

    // The sampler thread adds to the history while the UI thread reads and clears it.
    static readonly object _lock = new();
    static History _history = new();

    static string FilePath => Path.Combine(App.DataDir, "apphistory.json");

    public static void Init(Sampler sampler)
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var h = History.FromJson(File.ReadAllText(FilePath));
                lock (_lock) _history = h;
            }
        }
        // An unreadable file starts a new history; the next Save replaces it.
        catch (Exception ex) { App.Log("App history load: " + ex.Message); }
        sampler.Sampled += s => { lock (_lock) _history.Add(s, sampler.LogicalCount); };
    }

    public static void Save()
    {
        string json;
        lock (_lock) json = _history.ToJson();
        try { File.WriteAllText(FilePath, json); }
        catch (Exception ex) { App.Log("App history save: " + ex.Message); }
    }

    public static DateTime Since { get { lock (_lock) return _history.Since; } }

    /// <summary>Copies, so the page can read them while sampling goes on.</summary>
    public static List<Record> Records()
    {
        lock (_lock) return _history.Apps.Values.Select(r => r.Copy()).ToList();
    }
}
