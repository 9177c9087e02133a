using PulseTM.Core;
using PulseTM.Pages;
using Xunit;

namespace PulseTM.Tests;

public class AlertsPageTests
{
    [Fact]
    public void EditorEntriesUpdateTheRule()
    {
        var r = new Alerts.Rule();
        Assert.Null(RuleForm.Apply(r, "ProcCpu", "80", "15", " chrome ", false, false, "30"));
        Assert.Equal(("ProcCpu", 80.0, 15.0, "chrome", false, false, 30),
            (r.Metric, r.Threshold, r.Seconds, r.Target, r.Notify, r.SaveTrace, r.CooldownMinutes));
        Assert.Equal("Any process above 80% CPU for 15 s", r.Describe());
    }

    [Theory]
    [InlineData(null, "90", "10", "", "5")]          // no metric picked
    [InlineData("CpuTotal", "lots", "10", "", "5")]  // threshold not a number
    [InlineData("CpuTotal", "90", "ten", "", "5")]   // duration not a number
    [InlineData("CpuTotal", "90", "10", "", "2.5")]  // cooldown not whole minutes
    public void InvalidEntriesLeaveTheRuleAlone(string? metric, string threshold, string seconds, string target, string cooldown)
    {
        var r = new Alerts.Rule { Threshold = 95 };
        Assert.NotNull(RuleForm.Apply(r, metric, threshold, seconds, target, false, false, cooldown));
        Assert.Equal(("CpuTotal", 95.0, 10.0, "", true, true, 5),
            (r.Metric, r.Threshold, r.Seconds, r.Target, r.Notify, r.SaveTrace, r.CooldownMinutes));
    }
}
