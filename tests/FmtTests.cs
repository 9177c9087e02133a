using PulseTM.Core;
using Xunit;

namespace PulseTM.Tests;

public class FmtTests
{
    [Fact]
    public void Placeholder() => Assert.NotNull(typeof(Fmt));
}
