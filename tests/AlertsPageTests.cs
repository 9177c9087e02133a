/*
 * Checks RuleForm.Apply, which copies the editor's text fields into an Alerts.Rule and returns
 * null when it accepts them.
 */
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
        // The arguments are metric, threshold, seconds, target, notify, save-trace and cooldown,
        // and the target is stored trimmed.
        Assert.Null(RuleForm.Apply(r, "ProcCpu", "80", "15", " chrome ", false, false, "30"));
        Assert.Equal(("ProcCpu", 80.0, 15.0, "chrome", false, false, 30),
            (r.Metric, r.Threshold, r.Seconds, r.Target, r.Notify, r.SaveTrace, r.CooldownMinutes));
    }

    [Fact]
    public void NoMetricPickedLeavesTheRuleAlone()
    {
        var r = new Alerts.Rule { Threshold = 95 };
        // With a null metric no field changes. Notify and save-trace keep true despite the false
        // inputs, and the threshold stays 95 rather than 90.
        Assert.NotNull(RuleForm.Apply(r, null, "90", "10", "", false, false, "5"));
        Assert.Equal(("CpuTotal", 95.0, 10.0, "", true, true, 5),
            (r.Metric, r.Threshold, r.Seconds, r.Target, r.Notify, r.SaveTrace, r.CooldownMinutes));
    }
}
