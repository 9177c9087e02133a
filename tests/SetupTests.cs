/*
 * Checks Setup.ParseLatest and Setup.CheckAsync. ParseLatest reads a JSON reply of version, notes
 * and url and tells whether that version is newer than the current one. CheckAsync reports a
 * failed request as an error string instead of throwing.
 */
using System.Net.Http;
using Xunit;

namespace PulseTM.Tests;

public class SetupTests
{
    [Theory]
    [InlineData("1.1", "1.0", true)]
    [InlineData("1.0.0", "1.0", false)]   // a missing part counts as zero, not as older
    public void ParseLatest_ComparesVersions(string latest, string current, bool newer)
    {
        // ParseLatest returns a newer flag and a (version, notes, url) tuple.
        var (isNewer, info) = Setup.ParseLatest($$"""{"version":"{{latest}}","notes":"Faster","url":"https://updates.example/pulsetm"}""", current);
        Assert.Equal(newer, isNewer);
        Assert.Equal((latest, "Faster", "https://updates.example/pulsetm"), info);
    }

    /// <summary>
    /// A reply without a version, or one that isn't JSON, throws.
    /// </summary>
    [Theory]
    [InlineData("""{"notes":"no version"}""")]
    [InlineData("<html>captive portal</html>")]
    public void ParseLatest_ThrowsOnAnUnusableReply(string reply) =>
        Assert.ThrowsAny<Exception>(() => Setup.ParseLatest(reply, "1.0"));

    [Fact]
    public async Task CheckAsync_ReturnsTheErrorWhenTheServerCannotBeReached()
    {
        // updates.example never resolves; the short timeout bounds the test where DNS hangs.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        // When the request fails, newer is false and the error text is not empty.
        var (newer, _, error) = await Setup.CheckAsync(http);
        Assert.False(newer);
        Assert.False(string.IsNullOrEmpty(error));
    }
}
