/*
 * Collects static hardware details once on a thread-pool task. Processor topology comes from
 * GetLogicalProcessorInformationEx, and CPU, memory, disk, page-file and GPU-driver details come
 * from WMI; everything is written into public static fields. Topology and WMI are wrapped
 * separately, so a failure in one still lets the other run, and Loaded is set and Ready raised
 * either way. Ready fires on the worker thread, and readers should wait for it or for Loaded
 * before reading the collections. Missing or unparsable values leave defaults such as 0, an empty
 * string or "—".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PulseTM.Core;

/// <summary>
/// CPU 拓扑(核心数、能效等级、缓存)+ 物理磁盘 + 内存条 + GPU 驱动。
/// WMI 读取较慢,放在后台线程;拓扑通过 GetLogicalProcessorInformationEx 获取。
/// </summary>
public static class HwInfo
{
    public static int Sockets = 1;
    /// <summary>
    /// Logical starts from Environment.ProcessorCount and also sizes EfficiencyClass; Cores, PCores
    /// and ECores stay 0 until topology loads.
    /// </summary>
    public static int Cores, PCores, ECores, Logical = Environment.ProcessorCount;
    /// <summary>
    /// Summed over every cache record of that level across all cores, in bytes.
    /// </summary>
    public static long L1, L2, L3;          // 总量
    public static string Virtualization = "—", Hypervisor = "—";
    public static int MaxClock;
    public static string CpuMaker = "", CpuFamily = "", CpuSocket = "";
    /// <summary>逻辑核编号 → EfficiencyClass。峰值设为 PCore,0 为 ECore(Intel 混合架构)。</summary>
    public static byte[] EfficiencyClass = Array.Empty<byte>();
    /// <summary>已安装内存总量与系统可见内存之差(字节)。</summary>
    public static double HardwareReserved;

    /// <summary>
    /// Disks and Ram are filled in place by LoadWmi on the worker thread.
    /// </summary>
    public static List<DiskHw> Disks = new();
    public static List<RamStick> Ram = new();
    public static int RamSlots;
    public static Dictionary<string, string> GpuDriver = new();

    public sealed class DiskHw
    {
        public int Index;
        public string Model = "", Media = "", Bus = "", Health = "", Serial = "", Firmware = "";
        public double Size;
        public bool IsSystem, HasPageFile;
    }
    public sealed class RamStick
    {
        public double Capacity;
        public int Speed, ConfiguredSpeed;
        public string Bank = "", Maker = "", Part = "", FormFactor = "";
    }

    public static bool Loaded { get; private set; }
    public static event Action? Ready;

    public static void LoadAsync()
    {
        Task.Run(() =>
        {
            try { LoadTopology(); } catch (Exception e) { App.Log("Topology: " + e.Message); }
            try { LoadWmi(); } catch (Exception e) { App.Log("WMI: " + e.Message); }
            Loaded = true;
            Ready?.Invoke();
        });
    }

    // -------------------------------------------------------- topology

    static unsafe void LoadTopology()
    {
        // Two-call pattern: the first call, with a null buffer, only reports the needed size in
        // len, and the second call fills the buffer.
        int len = 0;
        Native.GetLogicalProcessorInformationEx(0xFFFF, IntPtr.Zero, ref len);   // RelationAll
        if (len <= 0) return;
        var buf = Marshal.AllocHGlobal(len);
        try
        {
            if (!Native.GetLogicalProcessorInformationEx(0xFFFF, buf, ref len)) return;

            byte* p = (byte*)buf, end = p + len;
            int nCores = 0, nPkg = 0;
            byte maxEff = 0;

            // 先收完核心与缓存,再给每个逻辑核赋 EfficiencyClass(能效峰值需要全局最大值)
            var cores = new List<(byte eff, List<int> threads)>();

            // Records vary in length. Each begins with Relationship at offset 0 and Size at offset
            // 4, and p advances by Size.
            while (p < end)
            {
                int rel = *(int*)p;
                int size = *(int*)(p + 4);

                if (rel == 0)   // RelationProcessorCore
                {
                    nCores++;
                    // EfficiencyClass is at offset 9 and GroupCount at offset 30. GROUP_AFFINITY
                    // entries start at offset 32 and are 16 bytes apart.
                    byte effClass = p[9];
                    ushort grpCount = *(ushort*)(p + 30);
                    var threads = new List<int>();
                    byte* ga = p + 32;
                    for (int i = 0; i < grpCount; i++)
                    {
                        ulong mask = (ulong)*(nuint*)ga;
                        ushort g = *(ushort*)(ga + 8);   // GROUP_AFFINITY.Group
                        // Each set mask bit is one logical processor numbered group × 64 + bit;
                        // for example, bit 3 of group 1 is processor 67.
                        for (int b = 0; b < 64; b++) if ((mask & (1UL << b)) != 0) threads.Add(g * 64 + b);
                        ga += 16;
                    }
                    cores.Add((effClass, threads));
                    if (effClass > maxEff) maxEff = effClass;
                }
                else if (rel == 3)   // RelationProcessorPackage
                {
                    nPkg++;
                }
                else if (rel == 2)   // RelationCache
                {
                    byte level = p[8];
                    uint cacheSize = *(uint*)(p + 12);
                    if (level == 1) L1 += cacheSize;
                    else if (level == 2) L2 += cacheSize;
                    else if (level == 3) L3 += cacheSize;
                }

                p += size;
            }

            Cores = nCores;
            Sockets = Math.Max(1, nPkg);
            var eff = new byte[Logical];
            // Processor numbers at or past Logical are skipped so eff cannot overflow; processors
            // not listed keep class 0.
            foreach (var (c, threads) in cores) foreach (var t in threads) if (t < eff.Length) eff[t] = c;
            EfficiencyClass = eff;

            // Example: 8 cores of class 1 and 16 of class 0 give maxEff 1, PCores 8 and ECores 16.
            if (maxEff > 0)
            {
                // 能效级数越大越快(Intel 混合架构里 PCore=1, ECore=0)
                PCores = cores.Count(c => c.eff == maxEff);
                ECores = nCores - PCores;
            }
            // 否则 PCores/ECores 保持 0,由 UI 回退到 Logical/Cores/Sockets
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    // -------------------------------------------------------- WMI

    static IEnumerable<ManagementObject> Query(string query, string? scope = null)
    {
        // Results are copied into a list inside a try, so a WMI error yields an empty or partial
        // list instead of an exception.
        var res = new List<ManagementObject>();
        try
        {
            using var s = scope is null ? new ManagementObjectSearcher(query) : new ManagementObjectSearcher(scope, query);
            foreach (ManagementObject o in s.Get()) res.Add(o);
        }
        catch { }
        return res;
    }

    /// <summary>
    /// Missing properties, null values and access errors all become an empty string, which the
    /// TryParse calls then turn into 0.
    /// </summary>
    static string Prop(ManagementObject o, string p) { try { return o[p]?.ToString()?.Trim() ?? ""; } catch { return ""; } }

    static void LoadWmi()
    {
        // CPU
        foreach (var o in Query("SELECT Manufacturer, VirtualizationFirmwareEnabled, MaxClockSpeed, SocketDesignation, Caption FROM Win32_Processor"))
        {
            // Only the first processor object is read; the break below skips any others.
            CpuMaker = Prop(o, "Manufacturer");
            CpuSocket = Prop(o, "SocketDesignation");
            CpuFamily = Prop(o, "Caption");
            int.TryParse(Prop(o, "MaxClockSpeed"), out MaxClock);
            // VirtualizationFirmwareEnabled:与系统语言无关的布尔值
            var v = Prop(o, "VirtualizationFirmwareEnabled");
            Virtualization = v == "True" ? "Enabled" : v == "False" ? "Disabled" : "—";
            break;
        }
        foreach (var o in Query("SELECT HypervisorPresent FROM Win32_ComputerSystem"))
        {
            // A running hypervisor overrides the firmware-based Virtualization text set above.
            bool hp = Prop(o, "HypervisorPresent") == "True";
            Hypervisor = hp ? "Yes" : "No";
            if (hp) Virtualization = "Enabled (in use by hypervisor)";
        }

        // 内存条
        foreach (var o in Query("SELECT BankLabel, DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, Manufacturer, PartNumber, FormFactor FROM Win32_PhysicalMemory"))
        {
            // A failed parse leaves 0, so a stick with unreadable capacity is still listed but
            // adds nothing to installed memory.
            double.TryParse(Prop(o, "Capacity"), out double cap);
            int.TryParse(Prop(o, "Speed"), out int spd);
            int.TryParse(Prop(o, "ConfiguredClockSpeed"), out int cfg);
            int.TryParse(Prop(o, "FormFactor"), out int ff);
            Ram.Add(new RamStick
            {
                Bank = Prop(o, "DeviceLocator"),
                Capacity = cap, Speed = spd, ConfiguredSpeed = cfg,
                Maker = Prop(o, "Manufacturer"), Part = Prop(o, "PartNumber"),
                FormFactor = ff == 8 ? "DIMM" : ff == 12 ? "SODIMM" : "—"
            });
        }
        foreach (var o in Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray"))
        {
            int.TryParse(Prop(o, "MemoryDevices"), out int d);
            // Summed across every memory array reported.
            RamSlots += d;
        }

        // The first character of the Windows folder path, which is the system drive letter, for
        // example "C".
        var sysDrive = Environment.GetFolderPath(Environment.SpecialFolder.Windows)[..1];
        var media = new Dictionary<int, (string media, string bus, string health)>();

        // Storage-namespace details are keyed by DeviceId and merged into Win32_DiskDrive rows by
        // matching Index; codes not in the switches map to "" or "Unknown".
        foreach (var o in Query("SELECT DeviceId, MediaType, BusType, HealthStatus FROM MSFT_PhysicalDisk", @"root\Microsoft\Windows\Storage"))
        {
            int.TryParse(Prop(o, "DeviceId"), out int id);
            string m = Prop(o, "MediaType"), b = Prop(o, "BusType"), h = Prop(o, "HealthStatus");
            string media_ = m switch { "3" => "HDD", "4" => "SSD", "5" => "SCM", _ => "" };
            string bus = b switch { "17" => "NVMe", "11" => "SATA", "7" => "USB", "10" => "SAS", "8" => "RAID", "3" => "ATA", "15" => "Virtual", _ => "" };
            string health = h switch { "0" => "Healthy", "1" => "Warning", "2" => "Unhealthy", _ => "Unknown" };
            media[id] = (media_, bus, health);
        }

        foreach (var o in Query("SELECT Index, Model, Size, SerialNumber, FirmwareRevision, InterfaceType FROM Win32_DiskDrive"))
        {
            int.TryParse(Prop(o, "Index"), out int idx);
            double.TryParse(Prop(o, "Size"), out double size);
            var d = new DiskHw { Index = idx, Model = Prop(o, "Model"), Size = size, Serial = Prop(o, "SerialNumber"),
                                  Firmware = Prop(o, "FirmwareRevision"), Bus = Prop(o, "InterfaceType") };
            if (media.TryGetValue(idx, out var mb))
            {
                d.Media = mb.media;
                // The storage-namespace bus name replaces InterfaceType only when its code was
                // recognised.
                if (mb.bus != "") d.Bus = mb.bus;
                d.Health = mb.health;
            }
            Disks.Add(d);
        }

        // 系统驱动器与页面文件:从磁盘映射推导物理磁盘索引
        foreach (var o in Query("SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition"))
        {
            var ant = Prop(o, "Antecedent");   // ...Win32_DiskPartition.DeviceID="Disk #0, Partition #1"
            var dep = Prop(o, "Dependent");    // ...Win32_LogicalDisk.DeviceID="C:"
            // The disk number lies between "Disk #" and the next comma, so "Disk #0, Partition #1"
            // yields "0".
            int pi = ant.IndexOf("Disk #", StringComparison.Ordinal);
            if (pi < 0) continue;
            int comma = ant.IndexOf(',', pi);
            if (!int.TryParse(ant[(pi + 6)..comma], out int idx)) continue;
            // Matching the quoted form, such as "C:", ties the check to exactly that drive letter.
            if (dep.Contains("\"" + sysDrive + ":\""))
            {
                var d = Disks.FirstOrDefault(x => x.Index == idx);
                if (d is not null) d.IsSystem = true;
            }
        }
        foreach (var o in Query("SELECT Name FROM Win32_PageFileUsage"))
        {
            var name = Prop(o, "Name");   // C:\pagefile.sys
            if (name.Length < 1) continue;
            // Re-reads the whole mapping for each page file and matches on the upper-cased first
            // letter of its path.
            foreach (var p in Query("SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition"))
            {
                if (!Prop(p, "Dependent").Contains("\"" + name[..1].ToUpper() + ":\"")) continue;
                var ant = Prop(p, "Antecedent");
                int pi = ant.IndexOf("Disk #", StringComparison.Ordinal), comma = ant.IndexOf(',', pi);
                if (pi >= 0 && int.TryParse(ant[(pi + 6)..comma], out int idx))
                {
                    var d = Disks.FirstOrDefault(x => x.Index == idx);
                    if (d is not null) d.HasPageFile = true;
                }
            }
        }

        // GPU 驱动
        foreach (var o in Query("SELECT Name, DriverVersion, DriverDate FROM Win32_VideoController"))
        {
            var date = Prop(o, "DriverDate");   // 20260403000000.000000-000
            // DriverDate is a WMI datetime string; its first eight digits are reformatted with
            // dashes after the year and the month.
            if (date.Length >= 8) date = $"{date[..4]}-{date[4..6]}-{date[6..8]}";
            // Keyed by adapter name, so adapters that share a name keep only the last driver
            // string.
            GpuDriver[Prop(o, "Name")] = Prop(o, "DriverVersion") + (date != "" ? "  (" + date + ")" : "");
        }

        // Hardware Reserved = 已安装内存总量 − 系统可见内存(TotalVisibleMemorySize 单位为 KB)。
        foreach (var o in Query("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem"))
        {
            double.TryParse(Prop(o, "TotalVisibleMemorySize"), out double visibleKB);
            double installedBytes = Ram.Sum(r => r.Capacity);
            // Example: 17,179,869,184 bytes installed minus 16,640,000 KB visible (17,039,360,000
            // bytes) leaves 140,509,184 bytes reserved.
            if (installedBytes > 0 && visibleKB > 0) HardwareReserved = Math.Max(0, installedBytes - visibleKB * 1024);
        }
    }

    /// <summary>
    /// Sizes of zero or less, where no cache of that level was found, show as a dash.
    /// </summary>
    public static string FmtCache(long b) => b <= 0 ? "—" : Fmt.Bytes(b, 1);
}
