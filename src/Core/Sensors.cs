namespace PulseTM.Core;

/// <summary>CPU sensors from HWiNFO, AIDA64 or LibreHardwareMonitor (filled by the sensors issue).</summary>
public static class Sensors
{
    public static double CpuTemp { get; private set; } = double.NaN;
    public static double CpuPower { get; private set; } = double.NaN;
    public static double CpuVcore { get; private set; } = double.NaN;
    public static string Sources { get; private set; } = "";
    public static void Poll() { }
}
