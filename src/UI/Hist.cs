/*
 * Keeps a shared history of system metrics for the UI. Each Snapshot passed to Push is spread over
 * three kinds of series: fixed series for totals, per-core series arrays, and dictionaries of
 * per-device series that are created the first time a device appears. Push stores the snapshot in
 * Last, adds one value to every series it touches, then raises Updated, so handlers read series
 * that already hold the new point. ClearAll empties the fixed series and the per-core utilization
 * series. All members are static, so every caller shares one history.
 */
namespace PulseTM.UI;

using PulseTM.Core;
using System;
using System.Collections.Generic;
using System.Linq;

// Rolling metric history; Push appends one snapshot to every series.
public static class Hist
{
    /// <summary>
    /// Capacity passed to each fixed and per-device series; per-core series use half of it, 60.
    /// </summary>
    public const int N = 120;

    public static readonly Series Cpu = new(N, P => P.Cpu) { Name = "Utilization" };
    public static readonly Series Kernel = new(N, P => P.Kernel, false) { Name = "Kernel" };
    public static readonly Series Temp = new(N, P => P.Temp, false) { Name = "Temperature", Max = 110 };
    public static readonly Series Clock = new(N, P => P.Clock, false) { Name = "Clock" };
    public static readonly Series Mem = new(N, P => P.Mem) { Name = "Memory" };
    public static readonly Series Commit = new(N, P => P.Temp, false) { Name = "Committed" };
    public static readonly Series Gpu = new(N, P => P.Gpu) { Name = "GPU" };
    public static readonly Series GpuTemp = new(N, P => P.Temp, false) { Name = "GPU Temp", Max = 110 };
    public static readonly Series GpuPower = new(N, P => P.Power) { Name = "GPU Power" };
    public static readonly Series DiskActive = new(N, P => P.Disk) { Name = "Active" };
    public static readonly Series DiskRead = new(N, P => P.Disk) { Name = "Read" };
    public static readonly Series DiskWrite = new(N, P => P.Temp, false) { Name = "Write" };
    public static readonly Series NetRecv = new(N, P => P.Net) { Name = "Receive" };
    public static readonly Series NetSend = new(N, P => P.Temp, false) { Name = "Send" };
    /// <summary>
    /// These are reassigned, not readonly: Push replaces all three arrays whenever the core count
    /// in a snapshot differs from Cores.Length.
    /// </summary>
    public static Series[] Cores = Array.Empty<Series>(), CoresKernel = Array.Empty<Series>(), CoresMHz = Array.Empty<Series>();
    /// <summary>
    /// Per-device series are keyed by disk name, network Id, GPU Luid and zone key; Push adds an
    /// entry the first time a key appears, and the shown code never removes one.
    /// </summary>
    public static readonly Dictionary<string, (Series Active, Series Read, Series Write)> Disks = new();
    public static readonly Dictionary<string, (Series D, Series U)> Nets = new();
    public static readonly Dictionary<string, (Series Util, Series Mem)> Gpus = new();
    public static readonly Dictionary<string, Series> Zones = new();
    public static Snapshot? Last;
    public static event Action<Snapshot>? Updated;

    public static void Push(Snapshot s)
    {
        Last = s;
        Cpu.Add(s.Cpu); Kernel.Add(s.CpuKernel); Temp.Add(s.TempC); Clock.Add(s.CpuMHz); Mem.Add(s.MemPct);
        // Committed memory as a percentage, e.g. 8 used of a 16 limit gives 50; a limit of zero or
        // below records NaN instead of dividing.
        Commit.Add(s.CommitLimit > 0 ? s.CommitUsed / s.CommitLimit * 100 : double.NaN);
        var g = s.MainGpu;
        // When MainGpu is null, all three GPU series get NaN, so each series still advances by one
        // point per snapshot.
        Gpu.Add(g?.Util ?? double.NaN); GpuTemp.Add(g?.TempC ?? double.NaN); GpuPower.Add(g?.PowerW ?? double.NaN);
        DiskActive.Add(s.DiskTotalActive); DiskRead.Add(s.DiskTotalRead); DiskWrite.Add(s.DiskTotalWrite);
        // Network rates are stored multiplied by 8, e.g. 1000 becomes 8000.
        NetRecv.Add(s.NetTotalRecv * 8); NetSend.Add(s.NetTotalSend * 8);
        // A change in core count discards all per-core history and starts fresh arrays sized to
        // the new count; the first snapshot with a nonzero count also lands here.
        if (Cores.Length != s.CoreUtil.Length)
        {
            Cores = s.CoreUtil.Select(_ => new Series(N / 2, P => P.Cpu)).ToArray();
            CoresKernel = s.CoreUtil.Select(_ => new Series(N / 2, P => P.Kernel, false)).ToArray();
            CoresMHz = s.CoreUtil.Select(_ => new Series(N / 2, P => P.Clock)).ToArray();
        }
        for (int i = 0; i < s.CoreUtil.Length; i++)
        {
            Cores[i].Add(s.CoreUtil[i]);
            // CoreKernel and CoreMHz may be shorter than CoreUtil; missing cores get NaN so the
            // indexes stay aligned across the three arrays.
            CoresKernel[i].Add(i < s.CoreKernel.Length ? s.CoreKernel[i] : double.NaN);
            CoresMHz[i].Add(i < s.CoreMHz.Length ? s.CoreMHz[i] : double.NaN);
        }
        foreach (var d in s.Disks)
        {
            if (!Disks.TryGetValue(d.Name, out var ds))
                Disks[d.Name] = ds = (new Series(N, P => P.Disk), new Series(N, P => P.Disk), new Series(N, P => P.Temp, false));
            ds.Active.Add(d.Active); ds.Read.Add(d.ReadBps); ds.Write.Add(d.WriteBps);
        }
        foreach (var n in s.Nets)
        {
            if (!Nets.TryGetValue(n.Id, out var ns)) Nets[n.Id] = ns = (new Series(N, P => P.Net), new Series(N, P => P.Temp, false));
            ns.D.Add(n.RecvBps * 8); ns.U.Add(n.SendBps * 8);
        }
        foreach (var gpu in s.Gpus)
        {
            if (!Gpus.TryGetValue(gpu.Luid, out var gs)) Gpus[gpu.Luid] = gs = (new Series(N, P => P.Gpu), new Series(N, P => P.Mem));
            // Dedicated GPU memory as a percentage, NaN when the total is zero or below.
            gs.Util.Add(gpu.Util); gs.Mem.Add(gpu.DedicatedTotal > 0 ? gpu.DedicatedUsed / gpu.DedicatedTotal * 100 : double.NaN);
        }
        foreach (var (k, v) in s.Zones)
        {
            if (!Zones.TryGetValue(k, out var zs)) Zones[k] = zs = new Series(N, P => P.Temp, false) { Max = 110 };
            zs.Add(v);
        }
        // Raised last, after every series has its new value.
        Updated?.Invoke(s);
    }

    public static void ClearAll()
    {
        foreach (var s in new[] { Cpu, Kernel, Temp, Clock, Mem, Commit, Gpu, GpuTemp, GpuPower, DiskActive, DiskRead, DiskWrite, NetRecv, NetSend })
            s.Clear();
        foreach (var c in Cores) c.Clear();
    }
}
