/*
 * Checks AppUsage.History, which folds Snapshots into per-app totals keyed by process name without
 * regard to case, and its JSON round trip. Add takes a count of logical processors and uses the
 * snapshot's Interval to turn CPU percentages and byte rates into totals.
 */
using PulseTM.Core;
using PulseTM.Pages;
using Xunit;

namespace PulseTM.Tests;

public class AppUsageTests
{
    /// <summary>
    /// Interval 2 makes each sample stand for two seconds.
    /// </summary>
    static Snapshot Sample(DateTime time, params ProcInfo[] procs) => new() { Time = time, Interval = 2, Procs = procs.ToList() };

    [Fact]
    public void Add_SumsWhatEachAppUsedOverTheInterval()
    {
        var h = new AppUsage.History();
        var t0 = new DateTime(2025, 3, 1, 12, 0, 0);
        h.Add(Sample(t0,
            new ProcInfo { Name = "chrome.exe", Path = @"C:\Chrome\chrome.exe", Description = "Chrome", Cpu = 25, ReadRate = 100, WriteRate = 50, OtherRate = 1000, NetSend = 10, NetRecv = 20 },
            // Same app in another case and without a path: summed into one record, keeps the path.
            new ProcInfo { Name = "Chrome.EXE", Cpu = 12.5 },
            new ProcInfo { Name = "idle.exe" }), logical: 4);
        h.Add(Sample(t0.AddSeconds(2), new ProcInfo { Name = "chrome.exe", Cpu = 50 }), logical: 4);

        Assert.Equal(2, h.Apps.Count);
        var c = h.Apps["chrome.exe"];
        // 25% + 12.5% of 4 processors for 2 s, then 50% of 4 for 2 s.
        Assert.Equal(3 + 4, c.CpuSeconds, 6);
        // Disk bytes count read and write rates only, so OtherRate adds nothing: (100 + 50) * 2 =
        // 300.
        Assert.Equal((100 + 50) * 2, c.DiskBytes, 6);
        // Network bytes are send plus receive times the interval: (10 + 20) * 2 = 60.
        Assert.Equal((10 + 20) * 2, c.NetBytes, 6);
        Assert.Equal(@"C:\Chrome\chrome.exe", c.Path);
        Assert.Equal("Chrome", c.Description);
        // LastUsed is the time of the latest sample that names the app. idle.exe gets t0 even
        // though all its usage is zero.
        Assert.Equal(t0.AddSeconds(2), c.LastUsed);
        Assert.Equal(t0, h.Apps["idle.exe"].LastUsed);
    }

    [Fact]
    public void History_SurvivesSaveAndLoad()
    {
        var h = new AppUsage.History { Since = new DateTime(2025, 1, 2) };
        h.Add(Sample(new DateTime(2025, 3, 1), new ProcInfo { Name = "Code.exe", Cpu = 50 }), logical: 2);

        var back = AppUsage.History.FromJson(h.ToJson());
        back.Add(Sample(new DateTime(2025, 3, 2), new ProcInfo { Name = "code.exe", Cpu = 50 }), logical: 2);

        Assert.Equal(new DateTime(2025, 1, 2), back.Since);
        // Still one record after the load: the name lookup ignores case as before.
        var r = Assert.Single(back.Apps.Values);
        // Two samples at 50% of 2 processors for 2 s give 2 + 2 = 4 CPU seconds.
        Assert.Equal(4, r.CpuSeconds, 6);
    }
}
