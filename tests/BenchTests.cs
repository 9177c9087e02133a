/*
 * Checks Bench.Run and the saved results. Run goes through fixed phases: single-thread CPU,
 * all-thread CPU, memory, disk write, then disk read. It reports each phase name through a
 * callback and takes a CPU name, a time per test and a cancellation token. Bench.Save and
 * Bench.Load keep results in a JSON file.
 */
using System.Diagnostics;
using PulseTM.Core;
using Xunit;

namespace PulseTM.Tests;

public class BenchTests
{
    [Fact]
    public void ShortRunMeasuresEverythingAndRemovesItsFile()
    {
        var phases = new List<string>();
        // The callback may fire many times in one phase, so only the first report of each phase
        // name is recorded.
        var r = Bench.Run("Test CPU", TimeSpan.FromMilliseconds(20), (p, _) => { if (!phases.Contains(p)) phases.Add(p); }, CancellationToken.None);

        Assert.Equal(new[] { Bench.CpuOne, Bench.CpuAll, Bench.Memory, Bench.DiskWrite, Bench.DiskRead }, phases);
        // Every score and throughput must be positive and finite even when each phase lasts only
        // 20 ms.
        Assert.All(new[] { r.SingleScore, r.MultiScore, r.MemBps, r.WriteBps, r.ReadBps }, v => Assert.True(v > 0 && double.IsFinite(v)));
        Assert.Equal("Test CPU", r.Cpu);
        Assert.Equal(Environment.ProcessorCount, r.Threads);
        Assert.False(File.Exists(Bench.TempFile));
    }

    // Cancelled as each phase starts: nothing is reported after that, the run stops well before
    // the CPU threads' time is up, and the disk test's temporary file is still deleted. The disk
    // loops report every block, so they need no long phases before them.
    [Theory]
    [InlineData(Bench.CpuAll, 200)]
    [InlineData(Bench.DiskWrite, 10)]
    [InlineData(Bench.DiskRead, 10)]
    public void CancelStopsTheRun(string at, int perTestMs)
    {
        var perTest = TimeSpan.FromMilliseconds(perTestMs);
        using var cts = new CancellationTokenSource();
        var sw = new Stopwatch();
        int reportsAfter = 0;
        // The callback cancels and starts the clock on the first report of the chosen phase. Any
        // report after that is counted.
        Assert.ThrowsAny<OperationCanceledException>(() => Bench.Run("x", perTest, (p, _) =>
        {
            if (cts.IsCancellationRequested) reportsAfter++;
            else if (p == at) { cts.Cancel(); sw.Start(); }
        }, cts.Token));
        Assert.True(sw.IsRunning, "the phase was reached");
        Assert.Equal(0, reportsAfter);
        // 100 ms is below the 200 ms per test in the CPU case, so stopping must not wait for the
        // threads' time to run out.
        Assert.True(sw.Elapsed < TimeSpan.FromMilliseconds(100), $"stopped after {sw.Elapsed.TotalMilliseconds} ms");
        Assert.False(File.Exists(Bench.TempFile));
    }

    [Fact]
    public void SavedResultsListNewestFirst()
    {
        var dir = Directory.CreateTempSubdirectory("pulsetm-bench-").FullName;
        try
        {
            var path = Path.Combine(dir, "benchmarks.json");
            Assert.Empty(Bench.Load(path));
            var t0 = new DateTime(2024, 5, 1, 12, 0, 0);
            Bench.Save(path, new Bench.Result { Time = t0, Cpu = "A", SingleScore = 1 });
            Bench.Save(path, new Bench.Result { Time = t0.AddDays(2), Cpu = "C", MemBps = 3e9 });
            // Save returns the stored list, which is later compared with what Load reads back.
            var saved = Bench.Save(path, new Bench.Result { Time = t0.AddDays(1), Cpu = "B" });

            var loaded = Bench.Load(path);
            // Results come back ordered by Time, newest first, not in the order they were saved.
            Assert.Equal(new[] { "C", "B", "A" }, loaded.Select(r => r.Cpu));
            Assert.Equal(saved.Select(r => r.Cpu), loaded.Select(r => r.Cpu));
            Assert.Equal(3e9, loaded[0].MemBps);

            File.WriteAllText(path, "{ not json");
            // A file that isn't valid JSON loads as an empty list instead of throwing.
            Assert.Empty(Bench.Load(path));
        }
        finally { Directory.Delete(dir, true); }
    }
}
