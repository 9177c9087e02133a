/*
 * Turns raw numbers into display strings, with NaN shown as a dash: byte sizes and rates step by
 * 1024, bit rates by 1000, and percentages, clock speeds, temperatures, durations and watts get
 * fixed formats.
 */
using System;

namespace PulseTM.Core;

/// <summary>Number/size/rate formatting shared by the UI.</summary>
public static class Fmt
{
    static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

    /// <summary>123456789 → "117.7 MB".</summary>
    public static string Bytes(double b, int dec = 1)
    {
        if (double.IsNaN(b)) return "—";
        int i = 0; double d = Math.Abs(b);
        // Divides by 1024 until the value is below that or the largest unit is reached, so 1536
        // gives "1.5 KB" and anything past petabytes stays in PB.
        while (d >= 1024 && i < Units.Length - 1) { d /= 1024; i++; }
        string sign = b < 0 ? "-" : "";
        // Plain bytes get no decimals, so 512 prints "512 B"; the sign comes from the original
        // value because d is absolute.
        return sign + d.ToString(i == 0 ? "0" : "0." + new string('0', dec)) + " " + Units[i];
    }
    public static string Rate(double bps) => double.IsNaN(bps) ? "—" : Bytes(bps) + "/s";

    /// <summary>bits/sec → "54 Mbps".</summary>
    public static string Bits(double bitsPerSec)
    {
        // Zero and negative rates also print as a dash; 54,000,000 divides twice by 1000 to "54
        // Mbps".
        if (double.IsNaN(bitsPerSec) || bitsPerSec <= 0) return "—";
        string[] u = { "bps", "Kbps", "Mbps", "Gbps", "Tbps" };
        int i = 0; double d = bitsPerSec;
        while (d >= 1000 && i < u.Length - 1) { d /= 1000; i++; }
        return d.ToString("0.#") + " " + u[i];
    }

    public static string Pct(double p, int dec = 1) =>
        double.IsNaN(p) ? "—" : p.ToString("0." + new string('0', dec)) + "%";

    public static string MHz(double m)
    {
        if (double.IsNaN(m)) return "—";
        return m >= 1000 ? (m / 1000).ToString("0.00") + " GHz" : m.ToString("0") + " MHz";
    }

    public static string Temp(double c)
    {
        if (double.IsNaN(c)) return "—";
        // Uses Celsius while settings are not loaded; 100 becomes "212°F" when Fahrenheit is on.
        return App.Settings == null || !App.Settings.Fahrenheit ? c.ToString("0") + "°C"
                                        : (c * 9 / 5 + 32).ToString("0") + "°F";
    }

    public static string Span(TimeSpan t) => $"{(int)t.TotalDays}:{t.Hours:00}:{t.Minutes:00}:{t.Seconds:00}";

    /// <summary>CPU time → "m:ss.cc"</summary>
    public static string CpuTime(long ticks100ns)
    {
        var t = TimeSpan.FromTicks(ticks100ns);
        // Below an hour the hundredths come from integer-divided milliseconds, so 75.43 s prints
        // "1:15.43"; from an hour on, hundredths are dropped.
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
                                 : $"{t.Minutes}:{t.Seconds:00}.{t.Milliseconds / 10:00}";
    }

    public static string Watts(double w) => double.IsNaN(w) ? "—" : w.ToString("0.0") + " W";
}
