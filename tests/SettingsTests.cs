using System.Text.Json;
using Xunit;

namespace PulseTM.Tests;

public class SettingsTests
{
    // A window never placed keeps Left and Top at NaN, and Save must still write them. Save and
    // Load build their path from App, which needs WPF, so the test uses their options directly.
    [Fact]
    public void UnsetWindowPositionIsWrittenAndReadBack()
    {
        var json = JsonSerializer.Serialize(new Settings { Theme = "Light", Width = 900 }, Settings.Json);
        var back = JsonSerializer.Deserialize<Settings>(json, Settings.Json)!;
        Assert.Equal(("Light", 900.0), (back.Theme, back.Width));
        Assert.True(double.IsNaN(back.Left) && double.IsNaN(back.Top));
    }
}
