using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PulseTM.Core;

/// <summary>
/// One sample of the whole machine. Plain fields only: Recorder serializes it with IncludeFields
/// and clones it with MemberwiseClone. A reading that can be missing starts as NaN.
/// </summary>
public sealed class Snapshot
{
    public long Seq;
    public DateTime Time;
    /// <summary>Seconds since the previous sample.</summary>
    public double Interval;

    // CPU (percent, MHz)
    public double Cpu = double.NaN, CpuKernel = double.NaN, CpuMHz = double.NaN, BaseMHz = double.NaN;
    public double[] CoreUtil = Array.Empty<double>(), CoreKernel = Array.Empty<double>(), CoreMHz = Array.Empty<double>();

    // Temperatures (°C) and CPU sensors from Sensors
    public Dictionary<string, double> Zones = new();
    public double TempC = double.NaN;
    public double CpuTempSensor = double.NaN, CpuPowerSensor = double.NaN, CpuVcore = double.NaN;

    // Memory (bytes, SwapPct in percent)
    public double MemTotal, MemAvail, MemUsed, MemCached;
    public double CommitUsed, CommitLimit;
    public double SwapPct = double.NaN, PagedPool, NonPagedPool;

    public int ProcessCount, ThreadCount, HandleCount;
    public TimeSpan Uptime;

    public List<DiskSample> Disks = new();
    public double DiskTotalActive, DiskTotalRead, DiskTotalWrite;

    public List<NetSample> Nets = new();
    public double NetTotalSend, NetTotalRecv, NetTotalLink;

    public List<ProcInfo> Procs = new();
    public List<GpuSample> Gpus = new();

    [JsonIgnore] public double MemPct => MemTotal > 0 ? MemUsed / MemTotal * 100 : double.NaN;
    /// <summary>Sampler orders Gpus by dedicated memory, so the first is the main one.</summary>
    [JsonIgnore] public GpuSample? MainGpu => Gpus.FirstOrDefault();
    /// <summary>The CPU sensor reading where a sensor source runs, else the hottest thermal zone.</summary>
    [JsonIgnore] public double CpuTempBest => double.IsNaN(CpuTempSensor) ? TempC : CpuTempSensor;
}
