namespace PulseTM.Core;

/// <summary>NVIDIA management library readings (filled by the sensors issue).</summary>
public static class Nvml
{
    public sealed class Gpu
    {
        public string Name = "";
        public double UtilPct = double.NaN, TempC = double.NaN, PowerW = double.NaN, PowerLimitW = double.NaN,
                      CoreMHz = double.NaN, MemMHz = double.NaN, FanPct = double.NaN, MemTotalMB = double.NaN;
    }
    public static bool Available { get; private set; }
    public static List<Gpu> Gpus { get; } = new();
    public static void Init() { }
    public static void Poll() { }
}
