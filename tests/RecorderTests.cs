/*
 * Checks that Recorder.Save and Recorder.Load round-trip a Trace through a file, including a
 * Snapshot's zones, processes and GPU samples.
 */
using PulseTM.Core;
using Xunit;

namespace PulseTM.Tests;

public class RecorderTests
{
    [Fact]
    public void SaveThenLoadKeepsNaNReadingsAndProcesses()
    {
        var frame = new Snapshot { Seq = 7, Time = new DateTime(2026, 1, 2, 3, 4, 5), Cpu = 42.5, MemTotal = 8e9, MemUsed = 2e9 };
        frame.Zones["CPU"] = 61;
        frame.Procs.Add(new ProcInfo { Pid = 1234, Name = "game.exe", Cpu = 33, PrivateWs = 123456 });
        frame.Gpus.Add(new GpuSample { Name = "GPU", Util = 5 });
        var trace = new Recorder.Trace { Cpu = "Test CPU", Started = frame.Time, Frames = { frame } };
        // GetTempFileName creates the file, and the finally block deletes it even when an
        // assertion fails.
        var path = Path.GetTempFileName();
        try
        {
            Recorder.Save(trace, path);
            var back = Recorder.Load(path);
            Assert.Equal("Test CPU", back.Cpu);
            var f = Assert.Single(back.Frames);
            Assert.Equal(7, f.Seq);
            Assert.Equal(42.5, f.Cpu);
            // TempC was never set, so it starts as NaN and must still be NaN after the round trip.
            Assert.True(double.IsNaN(f.TempC));
            Assert.True(double.IsNaN(f.Gpus[0].TempC));
            // 2e9 used out of 8e9 total gives 25.
            Assert.Equal(25, f.MemPct);
            Assert.Equal(61, f.Zones["CPU"]);
            var p = Assert.Single(f.Procs);
            Assert.Equal(("game.exe", 1234, 33.0, 123456L), (p.Name, p.Pid, p.Cpu, p.PrivateWs));
        }
        finally { File.Delete(path); }
    }
}
