using PulseTM.Core;
using Xunit;

namespace PulseTM.Tests;

public class ReliabilityTests
{
    [Fact]
    public void EachLogThatCannotBeReadBecomesANote()
    {
        var r = Reliability.Load(7);
        // Only where there is no Windows event log does every scan fail; each must then come back as a note.
        if (OperatingSystem.IsWindows()) return;
        Assert.Empty(r.Items);
        Assert.Empty(r.Boots);
        foreach (var what in new[] { "App crashes", "App hangs", "Blue screens", "Unexpected shutdowns", "Hardware errors", "Service crashes", "Boot times", "Boot history" })
            Assert.Contains(r.Notes, n => n.StartsWith(what + ": "));
    }
}
