/*
 * Keeps a rolling time window of trimmed snapshots and, while recording, a growing trace of the
 * same frames. Each Sampled event from the Sampler is trimmed by Slim and then, under one lock,
 * appended to the ring, old frames are pruned, and the frame is added to the current Trace. Start
 * and Stop flip Recording under that lock and raise StateChanged outside it. Buffer copies the
 * window into a new Trace, and Save and Load store traces as gzip-compressed JSON.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;

namespace PulseTM.Core;

/// <summary>
/// Session ring buffer + optional trace record. Frames keep only slim per-process data trimmed to the
/// CPU, memory and I/O "leaders" to bound memory while preserving root cause data.
/// </summary>
public sealed class Recorder
{
    /// <summary>
    /// Raised after Start and after Stop, outside the lock.
    /// </summary>
    public event Action? StateChanged;
    public bool Recording { get; private set; }
    public DateTime RecordStart { get; private set; }
    public Trace? Current { get; private set; }

    /// <summary>
    /// Oldest frame at the front, newest at the back.
    /// </summary>
    private readonly LinkedList<Snapshot> _ring = new();
    private readonly object _lock = new();

    public Recorder(Sampler s)
    {
        s.Sampled += OnSample;
    }

    private void OnSample(Snapshot s)
    {
        // Trimming happens before taking the lock, so the lock covers only the list updates.
        var slim = Slim(s);
        lock (_lock)
        {
            _ring.AddLast(slim);
            // The setting is in minutes, with 10 when there are no settings and never less than 1;
            // 10 gives a 600-second window.
            double maxSec = Math.Max(1, App.Settings?.RecorderBufferMinutes ?? 10) * 60;
            // With a 600 s window and frames at 0 s and 601 s, the 0 s frame is removed; at least
            // two frames always stay.
            while (_ring.Count > 2 && (slim.Time - _ring.First!.Value.Time).TotalSeconds > maxSec)
                _ring.RemoveFirst();
            // Once the trace holds MaxRecordFrames, later frames are dropped while Recording stays
            // true.
            if (Recording && Current != null && Current.Frames.Count < MaxRecordFrames)
                Current.Frames.Add(slim);
        }
    }

    private static Snapshot Slim(Snapshot s)
    {
        // A shallow copy through the protected MemberwiseClone, so only Procs differs from the
        // original snapshot.
        var c = (Snapshot)typeof(Snapshot).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(s, null)!;
        // Keeps the top 25 by CPU, 10 by private working set and 10 by read plus write rate;
        // Distinct removes repeats, so at most 45 entries remain, each replaced by its Clone.
        var keep = s.Procs.OrderByDescending(p => p.Cpu).Take(25)
            .Concat(s.Procs.OrderByDescending(p => p.PrivateWs).Take(10))
            .Concat(s.Procs.OrderByDescending(p => p.ReadRate + p.WriteRate).Take(10))
            .Distinct()
            .Select(p => p.Clone()).ToList();
        c.Procs = keep;
        return c;
    }

    /// <summary>Bound on trace size: ~12 hours at 1 Hz.</summary>
    public const int MaxRecordFrames = 12 * 3600;

    public void Start()
    {
        lock (_lock)
        {
            // Replaces any earlier trace; frames from before Start are not copied in.
            Current = new Trace { Cpu = Sampler.Instance?.CpuName, Started = DateTime.Now };
            Recording = true;
            RecordStart = DateTime.Now;
        }
        StateChanged?.Invoke();
    }

    public Trace? Stop()
    {
        // Current is left in place, so Stop called again returns the same trace.
        lock (_lock) { Recording = false; }
        StateChanged?.Invoke();
        return Current;
    }

    /// <summary>
    /// The Frames list is new, but it holds the same Snapshot objects as the ring.
    /// </summary>
    public Trace Buffer()
    {
        lock (_lock)
            return new Trace
            {
                Cpu = Sampler.Instance?.CpuName,
                Started = _ring.First?.Value.Time ?? DateTime.Now,
                Frames = _ring.ToList()
            };
    }

    // Traces are stored as gzip-compressed JSON.

    public static void Save(Trace t, string path)
    {
        // File.Create overwrites any existing file at the path.
        using var fs = File.Create(path);
        using var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionLevel.Optimal);
        JsonSerializer.Serialize(gz, t, Json);
    }

    public static Trace Load(string path)
    {
        using var fs = File.OpenRead(path);
        using var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress);
        return JsonSerializer.Deserialize<Trace>(gz, Json)!;
    }

    /// <summary>
    /// Fields are serialized as well as properties, and NaN or Infinity values are written as named
    /// literals so they load back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public sealed class Trace
    {
        public string? Cpu { get; set; }
        public DateTime Started { get; set; }
        /// <summary>
        /// Set from the local machine on construction; Load replaces it with the value stored in
        /// the file.
        /// </summary>
        public string Machine { get; set; } = Environment.MachineName;
        public List<Snapshot> Frames { get; set; } = new();
    }
}
