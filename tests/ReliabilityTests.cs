using PulseTM.Core;
using Xunit;

namespace PulseTM.Tests;

public class ReliabilityTests
{
    [Fact]
    public void EachLogThatCannotBeReadBecomesANote()
    {
        // No Windows event log here: every scan fails, and each must come back as a note.
        var r = Reliability.Load(7);
        Assert.Empty(r.Items);
        Assert.Empty(r.Boots);
        foreach (var what in new[] { "App crashes", "App hangs", "Blue screens", "Unexpected shutdowns", "Hardware errors", "Service crashes", "Boot times", "Boot history" })
            Assert.Contains(r.Notes, n => n.StartsWith(what + ": "));
    }
}
