/*
 * Checks alert metrics through Alerts.Metrics, a lookup by metric name. Each entry's Check returns
 * whether a rule fires on a Snapshot and a text naming what fired. Rule.Describe, which writes a
 * rule as a sentence, is checked too.
 */
using PulseTM.Core;
using Xunit;

namespace PulseTM.Tests;

public class AlertsTests
{
    static (bool Hit, string What) Check(string metric, Alerts.Rule r, Snapshot s) => Alerts.Metrics[metric].Check(r, s);

    [Fact]
    public void CpuTemperaturePrefersTheSensorOverTheThermalZone()
    {
        var rule = new Alerts.Rule { Metric = "CpuTemp", Threshold = 90 };
        // The sensor value of 80 is below the threshold of 90, so the rule stays quiet even though
        // TempC is 95. With no sensor value, TempC decides.
        Assert.False(Check("CpuTemp", rule, new Snapshot { CpuTempSensor = 80, TempC = 95 }).Hit);
        Assert.True(Check("CpuTemp", rule, new Snapshot { TempC = 95 }).Hit);
    }

    [Fact]
    public void ProcessRulesFilterByTargetAndSkipSystemPids()
    {
        var s = new Snapshot();
        s.Procs.Add(new ProcInfo { Pid = 4, Name = "System", Cpu = 99 });
        s.Procs.Add(new ProcInfo { Pid = 100, Name = "chrome.exe", Cpu = 90 });
        s.Procs.Add(new ProcInfo { Pid = 200, Name = "Game.exe", Cpu = 50 });
        // The target "game" matches Game.exe without regard to case, and its 50% is above 40.
        var game = Check("ProcCpu", new Alerts.Rule { Metric = "ProcCpu", Threshold = 40, Target = "game" }, s);
        Assert.True(game.Hit);
        Assert.Equal("Game.exe (200) at 50% CPU", game.What);
        // Only PID 4 is above 95, and it is skipped, so nothing fires.
        Assert.False(Check("ProcCpu", new Alerts.Rule { Metric = "ProcCpu", Threshold = 95 }, s).Hit);
    }

    [Fact]
    public void DescribeNamesAnUnknownMetricAsItIs()
    {
        // An unknown metric name comes back as it stands.
        Assert.Equal("Nope", new Alerts.Rule { Metric = "Nope" }.Describe());
        Assert.Equal("CPU usage above 95% for 30 s", new Alerts.Rule { Metric = "CpuTotal", Threshold = 95, Seconds = 30 }.Describe());
    }
}
