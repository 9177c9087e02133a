using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PulseTM.Core;

/// <summary>
/// Quick built-in benchmarks (CPU on one and on all logical processors, memory copy, sequential
/// disk write and read) and the saved results. Free of App and WPF: the page passes in the CPU
/// name, the time per test, the progress callback and the results file.
/// </summary>
internal static class Bench
{
    public sealed class Result
    {
        public DateTime Time { get; set; }
        public string Cpu { get; set; } = "";
        public int Threads { get; set; }
        public double SingleScore { get; set; }   // million workload steps per second, one thread
        public double MultiScore { get; set; }    // the same, summed over every logical processor
        public double MemBps { get; set; }        // bytes copied per second
        public string Drive { get; set; } = "";
        public double WriteBps { get; set; }
        public double ReadBps { get; set; }

        [JsonIgnore] public string TimeText => Time.ToString("yyyy-MM-dd HH:mm");
        [JsonIgnore] public string SingleText => SingleScore.ToString("N0");
        [JsonIgnore] public string MultiText => MultiScore.ToString("N0");
        [JsonIgnore] public string MemText => Fmt.Rate(MemBps);
        [JsonIgnore] public string WriteText => Fmt.Rate(WriteBps);
        [JsonIgnore] public string ReadText => Fmt.Rate(ReadBps);
    }

    public const string CpuOne = "CPU, one thread", CpuAll = "CPU, all threads", Memory = "Memory copy",
        DiskWrite = "Disk write", DiskRead = "Disk read";
    static readonly string[] Phases = { CpuOne, CpuAll, Memory, DiskWrite, DiskRead };

    const int Steps = 1 << 16;                    // workload steps per slice of CPU work
    const int MemBytes = 256 << 20;               // well past any CPU cache
    const int Block = 4 << 20;
    const long MaxDiskBytes = 1L << 30;           // the write stops at whichever comes first: this or the time
    const FileOptions NoBuffering = (FileOptions)0x20000000;
    static long _sink;                            // keeps the JIT from dropping the workload

    /// <summary>The temporary file of the disk test, in the temp folder (on the system drive).</summary>
    internal static string TempFile => Path.Combine(Path.GetTempPath(), $"PulseTM-bench-{Environment.ProcessId}.tmp");

    /// <summary>
    /// Runs every test for about <paramref name="perTest"/> each. <paramref name="progress"/> gets the
    /// phase name and the fraction of the whole run done. Cancelling throws OperationCanceledException.
    /// </summary>
    public static Result Run(string cpuName, TimeSpan perTest, Action<string, double>? progress, CancellationToken tok)
    {
        void Report(string phase, double within) =>
            progress?.Invoke(phase, (Array.IndexOf(Phases, phase) + Math.Clamp(within, 0, 1)) / Phases.Length);

        var r = new Result { Cpu = cpuName, Threads = Environment.ProcessorCount };
        r.SingleScore = Cpu(CpuOne, 1, perTest, Report, tok);
        r.MultiScore = Cpu(CpuAll, r.Threads, perTest, Report, tok);
        r.MemBps = MemCopy(perTest, Report, tok);
        (r.WriteBps, r.ReadBps) = Disk(TempFile, perTest, Report, tok);
        r.Drive = Path.GetPathRoot(TempFile) ?? "";
        r.Time = DateTime.Now;
        Report(DiskRead, 1);
        return r;
    }

    // A fixed integer workload (xorshift plus a multiply-add) in slices; the score is steps per second.
    static double Cpu(string phase, int threads, TimeSpan dur, Action<string, double> report, CancellationToken tok)
    {
        report(phase, 0);
        long total = 0;
        var sw = Stopwatch.StartNew();
        void Loop()
        {
            ulong x = 88172645463325252UL; long n = 0;
            while (sw.Elapsed < dur && !tok.IsCancellationRequested)
            {
                for (int i = 0; i < Steps; i++) { x ^= x << 13; x ^= x >> 7; x ^= x << 17; x += (ulong)i * 0x9E3779B97F4A7C15UL; }
                n += Steps;
            }
            Interlocked.Add(ref total, n);
            Interlocked.Add(ref _sink, (long)x);
        }
        // Dedicated threads rather than the pool, so every logical processor is busy from the start.
        var ts = Enumerable.Range(0, threads).Select(_ => new Thread(Loop) { IsBackground = true }).ToList();
        ts.ForEach(t => t.Start());
        ts.ForEach(t => { while (!t.Join(100)) report(phase, sw.Elapsed / dur); });
        tok.ThrowIfCancellationRequested();
        return total / sw.Elapsed.TotalSeconds / 1e6;
    }

    static double MemCopy(TimeSpan dur, Action<string, double> report, CancellationToken tok)
    {
        report(Memory, 0);
        var src = GC.AllocateUninitializedArray<byte>(MemBytes);
        var dst = GC.AllocateUninitializedArray<byte>(MemBytes);
        // The first copy is not timed: it faults the pages of both buffers in.
        Random.Shared.NextBytes(src.AsSpan(0, Block));
        src.AsSpan().CopyTo(dst);
        long bytes = 0;
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < dur)
        {
            tok.ThrowIfCancellationRequested();
            src.AsSpan().CopyTo(dst);
            bytes += MemBytes;
            report(Memory, sw.Elapsed / dur);
        }
        return bytes / sw.Elapsed.TotalSeconds;
    }

    static (double write, double read) Disk(string path, TimeSpan dur, Action<string, double> report, CancellationToken tok)
    {
        // Random data, so a drive that compresses or deduplicates can't shortcut the write. The
        // block is a 4 KB-aligned slice of a pinned array, which the unbuffered read needs.
        var raw = GC.AllocateUninitializedArray<byte>(Block + 4096, pinned: true);
        var buf = raw.AsSpan((int)((4096 - Marshal.UnsafeAddrOfPinnedArrayElement(raw, 0) % 4096) % 4096), Block);
        Random.Shared.NextBytes(buf);
        try
        {
            report(DiskWrite, 0);
            long written = 0;
            var sw = Stopwatch.StartNew();
            // bufferSize 0: no FileStream buffer, each block goes straight to the OS; WriteThrough
            // makes the OS pass it on to the drive rather than its write cache.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 0, FileOptions.WriteThrough))
            {
                while (sw.Elapsed < dur && written < MaxDiskBytes)
                {
                    tok.ThrowIfCancellationRequested();
                    fs.Write(buf);
                    written += Block;
                    report(DiskWrite, sw.Elapsed / dur);
                }
                fs.Flush(true);
            }
            double write = written / sw.Elapsed.TotalSeconds;

            report(DiskRead, 0);
            long read = 0; int n;
            sw.Restart();
            // NoBuffering (FILE_FLAG_NO_BUFFERING) reads the drive, not the file cache that still
            // holds what was just written.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 0, FileOptions.SequentialScan | NoBuffering))
                while ((n = fs.Read(buf)) > 0)
                {
                    tok.ThrowIfCancellationRequested();
                    read += n;
                    report(DiskRead, (double)read / written);
                }
            return (write, read / sw.Elapsed.TotalSeconds);
        }
        finally { File.Delete(path); }
    }

    // Saved results: one JSON list in the data folder, which the uninstall offers to delete.

    /// <summary>The saved results, newest first; none when the file is missing or unreadable.</summary>
    public static List<Result> Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return (JsonSerializer.Deserialize<List<Result>>(File.ReadAllText(path)) ?? new()).OrderByDescending(r => r.Time).ToList();
        }
        catch (JsonException) { }
        return new();
    }

    /// <summary>Adds a result to the saved ones and returns them all, newest first.</summary>
    public static List<Result> Save(string path, Result r)
    {
        var all = Load(path);
        all.Add(r);
        all = all.OrderByDescending(x => x.Time).ToList();
        File.WriteAllText(path, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        return all;
    }
}
