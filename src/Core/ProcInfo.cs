/*
 * Plain mutable data holders for one snapshot of a process, a GPU, a physical disk and a network
 * adapter. GPU readings start as NaN instead of 0, so an unread value can be told apart from a
 * real zero.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PulseTM.Core;

public sealed class ProcInfo
{
    public int Pid;
    public int ParentPid;
    public int SessionId;
    public int Threads;
    public int Handles;
    public int BasePriority;
    public long CreateTime;
    public string Name = "";
    public string User;
    public string Path;
    public string Description;
    public string WindowTitle;

    public long WorkingSet, PrivateWs, PeakWs, Commit;
    public long ReadBytes, WriteBytes, OtherBytes;
    public long CpuTime100ns, ContextSwitches;
    public uint PageFaults;

    public double Cpu;                      // 0..100/核(瞬时)
    public double ReadRate, WriteRate, OtherRate, Gpu;
    public double CtxSwitchRate;

    public bool HasWindow, Hung, Suspended;
    [JsonIgnore]
    public IntPtr MainWindow;
    public ProcKind Kind;
    public string RiskText = "";
    public int RiskLevel;                   // 0 正常, 1 注意, 2 可疑, 3 关键系统路径
    public string SigStatus = "";
    public string Signer = "";
    public bool HasInternet;
    public double NetSend, NetRecv;
    public double Fps, FrameMs, LowFps;

    [JsonIgnore]
    public string Key => Pid + ":" + CreateTime.ToString();

    /// <summary>
    /// The copy is shallow, but every field is a value type or an immutable string, so changing the
    /// copy leaves the original unchanged.
    /// </summary>
    public ProcInfo Clone() => (ProcInfo)MemberwiseClone();
}

public sealed class GpuSample
{
    public string Name = "GPU";
    public string Luid = "";
    /// <summary>
    /// Any of these NaN fields may stay NaN when the source supplies no reading.
    /// </summary>
    public double Util = double.NaN;
    public double DedicatedUsed = double.NaN;
    public double DedicatedTotal = double.NaN;
    public double SharedUsed = double.NaN;
    public double TempC = double.NaN;
    public double PowerW = double.NaN;
    public double PowerLimitW = double.NaN;
    public double CoreMHz = double.NaN;
    public double MemMHz = double.NaN;
    public double FanPct = double.NaN;
    public Dictionary<string, double> Engines = new();   // engtype → %
}

public sealed class DiskSample
{
    public int Index;
    public string Name = "";       // PhysicalDrive0 等
    public string Label = "";      // Win32_DiskDrive.Model + Media
    public double Active;          // %Disk Time
    public double ReadBps, WriteBps;
    public double ResponseMs;      // Avg. Disk sec/Transfer
    public double QueueLen;
}

public sealed class NetSample
{
    public string Id = "";
    public string Name = "";
    public string Description = "";
    public string Type = "";
    public string IPv4 = "";
    public string IPv6 = "";
    public double SendBps, RecvBps, LinkBps;
    public long TotalSent, TotalRecv;
}
