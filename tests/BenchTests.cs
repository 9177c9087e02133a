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
        var r = Bench.Run("Test CPU", TimeSpan.FromMilliseconds(60), (p, _) => { if (!phases.Contains(p)) phases.Add(p); }, CancellationToken.None);

        Assert.Equal(new[] { Bench.CpuOne, Bench.CpuAll, Bench.Memory, Bench.DiskWrite, Bench.DiskRead }, phases);
        Assert.All(new[] { r.SingleScore, r.MultiScore, r.MemBps, r.WriteBps, r.ReadBps }, v => Assert.True(v > 0 && double.IsFinite(v)));
        Assert.Equal("Test CPU", r.Cpu);
        Assert.Equal(Environment.ProcessorCount, r.Threads);
        Assert.False(File.Exists(Bench.TempFile));
    }

    // Cancelled as each phase starts: the run stops well before that phase's time is up, and the
    // disk test's temporary file is still deleted.
    [Theory]
    [InlineData(Bench.CpuAll)]
    [InlineData(Bench.DiskWrite)]
    [InlineData(Bench.DiskRead)]
    public void CancelStopsTheRun(string at)
    {
        var perTest = TimeSpan.FromMilliseconds(200);
        using var cts = new CancellationTokenSource();
        var sw = new Stopwatch();
        int reportsAfter = 0;
        Assert.ThrowsAny<OperationCanceledException>(() => Bench.Run("x", perTest, (p, _) =>
        {
            if (cts.IsCancellationRequested) reportsAfter++;
            else if (p == at) { cts.Cancel(); sw.Start(); }
        }, cts.Token));
        Assert.True(sw.IsRunning, "the phase was reached");
        Assert.Equal(0, reportsAfter);
        Assert.True(sw.Elapsed < perTest, $"stopped after {sw.Elapsed.TotalMilliseconds} ms");
        Assert.False(File.Exists(Bench.TempFile));
    }

    [Fact]
    public void SavedResultsListNewestFirstAndClear()
    {
        var dir = Directory.CreateTempSubdirectory("pulsetm-bench-").FullName;
        try
        {
            var path = Path.Combine(dir, "benchmarks.json");
            Assert.Empty(Bench.Load(path));
            var t0 = new DateTime(2024, 5, 1, 12, 0, 0);
            Bench.Save(path, new Bench.Result { Time = t0, Cpu = "A", SingleScore = 1 });
            Bench.Save(path, new Bench.Result { Time = t0.AddDays(2), Cpu = "C", MemBps = 3e9 });
            var saved = Bench.Save(path, new Bench.Result { Time = t0.AddDays(1), Cpu = "B" });

            var loaded = Bench.Load(path);
            Assert.Equal(new[] { "C", "B", "A" }, loaded.Select(r => r.Cpu));
            Assert.Equal(saved.Select(r => r.Cpu), loaded.Select(r => r.Cpu));
            Assert.Equal(3e9, loaded[0].MemBps);

            Bench.Clear(path);
            Assert.Empty(Bench.Load(path));
            Assert.Single(Bench.Save(path, new Bench.Result { Time = t0 }));

            File.WriteAllText(path, "{ not json");
            Assert.Empty(Bench.Load(path));
        }
        finally { Directory.Delete(dir, true); }
    }
}
