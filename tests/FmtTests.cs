/*
 * Checks the Fmt formatters for sizes, bit rates, percentages, clock speeds, watts and durations.
 * An em dash stands for a value with nothing to show.
 */
using PulseTM.Core;
using Xunit;

namespace PulseTM.Tests;

public class FmtTests
{
    [Fact]
    public void BytesStepsBy1024AndKeepsSignAndNaN()
    {
        Assert.Equal("512 B", Fmt.Bytes(512));
        // 123456789 / 1024 / 1024 = 117.74, shown with one decimal by default and two when asked.
        Assert.Equal("117.7 MB", Fmt.Bytes(123456789));
        Assert.Equal("117.74 MB", Fmt.Bytes(123456789, 2));
        Assert.Equal("-1.5 KB", Fmt.Bytes(-1536));
        // The units stop at PB, so larger values stay in PB.
        Assert.Equal("2048.0 PB", Fmt.Bytes(2048.0 * Math.Pow(1024, 5)));
        Assert.Equal("—", Fmt.Bytes(double.NaN));
        Assert.Equal("1.0 KB/s", Fmt.Rate(1024));
    }

    [Fact]
    public void BitsStepBy1000AndShowNothingForZero()
    {
        Assert.Equal("54 Mbps", Fmt.Bits(54_000_000));
        // Bits step by 1000: 1,500,000,000 is 1.5 Gbps.
        Assert.Equal("1.5 Gbps", Fmt.Bits(1_500_000_000));
        Assert.Equal("—", Fmt.Bits(0));
        Assert.Equal("—", Fmt.Bits(double.NaN));
    }

    [Fact]
    public void PercentClockPowerAndTimes()
    {
        Assert.Equal("12.3%", Fmt.Pct(12.34));
        Assert.Equal("12%", Fmt.Pct(12.34, 0));
        Assert.Equal("—", Fmt.Pct(double.NaN));
        Assert.Equal("3.40 GHz", Fmt.MHz(3400));
        Assert.Equal("800 MHz", Fmt.MHz(800));
        Assert.Equal("—", Fmt.Watts(double.NaN));
        // Span shows days:hours:minutes:seconds.
        Assert.Equal("2:03:04:05", Fmt.Span(new TimeSpan(2, 3, 4, 5)));
        // CpuTime takes ticks. Under an hour it shows minutes:seconds with hundredths; from an
        // hour on, hours:minutes:seconds.
        Assert.Equal("1:05.43", Fmt.CpuTime(TimeSpan.FromSeconds(65.43).Ticks));
        Assert.Equal("1:02:05", Fmt.CpuTime(TimeSpan.FromSeconds(3725).Ticks));
    }
}
