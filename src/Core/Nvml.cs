using System.Runtime.InteropServices;
using System.Text;

namespace PulseTM.Core;

/// <summary>
/// NVIDIA management library readings: one entry per NVIDIA GPU with its load, temperature,
/// power, clocks, fan and memory size. Init and Poll run on the sampler thread only.
/// </summary>
public static class Nvml
{
    public sealed class Gpu
    {
        public string Name = "";
        public double UtilPct = double.NaN, TempC = double.NaN, PowerW = double.NaN, PowerLimitW = double.NaN,
                      CoreMHz = double.NaN, MemMHz = double.NaN, FanPct = double.NaN, MemTotalMB = double.NaN;
        internal IntPtr Handle;
    }
    public static bool Available { get; private set; }
    public static List<Gpu> Gpus { get; } = new();
    static bool _inited;

    /// <summary>
    /// Loads the library and lists the devices once. Without an NVIDIA driver the library is
    /// missing, and Available simply stays false.
    /// </summary>
    public static void Init()
    {
        if (_inited) return;
        _inited = true;
        try
        {
            // Drivers before 2019 keep nvml.dll only in the NVSMI folder, off the search path.
            // Once loaded by full path, the import below binds to the same module by name.
            if (!NativeLibrary.TryLoad("nvml.dll", out _))
                NativeLibrary.TryLoad(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"NVIDIA Corporation\NVSMI\nvml.dll"), out _);
            if (nvmlInit_v2() != 0 || nvmlDeviceGetCount_v2(out uint count) != 0) return;
            var name = new byte[96];
            for (uint i = 0; i < count; i++)
            {
                if (nvmlDeviceGetHandleByIndex_v2(i, out var h) != 0) continue;
                var g = new Gpu { Handle = h };
                if (nvmlDeviceGetName(h, name, (uint)name.Length) == 0)
                    g.Name = Encoding.UTF8.GetString(name, 0, Math.Max(0, Array.IndexOf(name, (byte)0)));
                Gpus.Add(g);
            }
            Available = Gpus.Count > 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { }
    }

    /// <summary>
    /// Reads every device. A call the GPU does not support (fan speed on most laptops, for
    /// example) leaves that reading NaN.
    /// </summary>
    public static void Poll()
    {
        if (!Available) return;
        foreach (var g in Gpus)
        {
            var h = g.Handle;
            g.UtilPct = nvmlDeviceGetUtilizationRates(h, out var u) == 0 ? u.Gpu : double.NaN;
            g.TempC = nvmlDeviceGetTemperature(h, 0, out uint t) == 0 ? t : double.NaN;
            // Power figures come in milliwatts and memory in bytes.
            g.PowerW = nvmlDeviceGetPowerUsage(h, out uint mw) == 0 ? mw / 1000.0 : double.NaN;
            g.PowerLimitW = nvmlDeviceGetEnforcedPowerLimit(h, out uint lim) == 0 ? lim / 1000.0 : double.NaN;
            g.CoreMHz = nvmlDeviceGetClockInfo(h, 0, out uint core) == 0 ? core : double.NaN;
            g.MemMHz = nvmlDeviceGetClockInfo(h, 2, out uint mem) == 0 ? mem : double.NaN;
            g.FanPct = nvmlDeviceGetFanSpeed(h, out uint fan) == 0 ? fan : double.NaN;
            g.MemTotalMB = nvmlDeviceGetMemoryInfo(h, out var mi) == 0 ? mi.Total / 1048576.0 : double.NaN;
        }
    }

    [StructLayout(LayoutKind.Sequential)] struct Utilization { public uint Gpu, Memory; }
    [StructLayout(LayoutKind.Sequential)] struct Memory { public ulong Total, Free, Used; }

    // Every call returns nvmlReturn_t, where 0 is success. The header declares no calling
    // convention, so the functions are cdecl, which differs from the default on 32-bit Windows.
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlInit_v2();
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetCount_v2(out uint count);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr device);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetName(IntPtr device, byte[] name, uint length);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetUtilizationRates(IntPtr device, out Utilization util);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetTemperature(IntPtr device, int sensor, out uint temp);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetPowerUsage(IntPtr device, out uint milliwatts);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetEnforcedPowerLimit(IntPtr device, out uint milliwatts);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetClockInfo(IntPtr device, int type, out uint mhz);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetFanSpeed(IntPtr device, out uint pct);
    [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetMemoryInfo(IntPtr device, out Memory mem);
}
