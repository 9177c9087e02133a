/*
 * Runs two real-time ETW sessions: a kernel logger for TCP/UDP send and receive events, and a
 * session for DXGI and D3D9 Present events. Each session is drained by its own background thread
 * running ProcessTrace. The native callbacks parse raw event records at fixed offsets and fill two
 * concurrent dictionaries keyed by PID, one of byte counters and one of frame timestamps. A
 * periodic caller drains these through TakeNetRates and TakeFrameStats, which turn them into
 * per-second rates and frame-time statistics.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace PulseTM.Core;

/// <summary>
/// 进程维度的网络统计与 FPS 统计:直接订阅内核 ETW 与 DXGI/D3D9 呈现事件,事件记录手写二进制解析。
///
/// 网络:内核 TCP/IP 与 UDP/IP 事件,按事件用户数据中的 PID 累计收发字节。
/// FPS:DXGI 与 D3D9 provider 的 Present 事件,按事件头中的进程 PID 记录时间戳,
///   相邻时间戳之差即帧间隔。
///   需要管理员权限;无法运行时 FPS 列留空。
/// </summary>
public static class Etw
{
    static readonly Guid TcpIpGuid = new("9a280ac0-c8e0-11d1-84e2-00c04fb998a2");
    static readonly Guid UdpIpGuid = new("bf3a50c5-a9c9-4988-a005-2df0b7c80f80");
    static readonly Guid DxgiGuid = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    static readonly Guid D3D9Guid = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");

    sealed class NetCounter
    {
        public long Sent;
        public long Recv;
    }

    /// <summary>
    /// Entries are added on the first event seen for a PID and are not removed anywhere in this
    /// class.
    /// </summary>
    static readonly ConcurrentDictionary<int, NetCounter> _net = new();
    static readonly ConcurrentDictionary<int, FrameLog> _frames = new();
    /// <summary>
    /// Holds the totals seen at the previous TakeNetRates call, so each call reports only the
    /// growth since then; only that method touches it.
    /// </summary>
    static readonly Dictionary<int, (long s, long r)> _prevNet = new();
    static readonly List<Thread> _threads = new();   // ProcessTrace 会常驻;静态字段引用让它们不被 GC
    /// <summary>
    /// Holds each callback delegate handed to native code, because a collected delegate would leave
    /// the function pointer given to OpenTrace dangling.
    /// </summary>
    static readonly List<RecordCallback> _keepAlive = new();
    static readonly List<ulong> _sessions = new();

    public static bool NetworkActive { get; private set; }
    public static bool FramesActive { get; private set; }
    public static string Status { get; private set; } = "Not started";

    sealed class FrameLog
    {
        public readonly object Sync = new();
        public List<long> Stamps = new(256);
        public long Last;
    }

    /// <summary>
    /// REAL_TIME and PROCESS_TRACE_MODE_REAL_TIME share a value, but one goes into
    /// EVENT_TRACE_PROPERTIES and the other into EVENT_TRACE_LOGFILE.
    /// </summary>
    const uint WNODE_FLAG_TRACED_GUID = 0x00020000;
    const uint REAL_TIME = 0x00000100;
    const uint SYSTEM_LOGGER = 0x02000000;
    const uint FLAG_NETWORK_TCPIP = 0x00010000;
    const uint PROCESS_TRACE_MODE_REAL_TIME = 0x00000100;
    const uint PROCESS_TRACE_MODE_EVENT_RECORD = 0x10000000;
    const uint CONTROL_STOP = 1;

    // EVENT_TRACE_PROPERTIES(x64)= 120 字节,之后依次为 LoggerName 与 LogFileName,各 NameBytes 字节。
    // LoggerNameOffset = 120。
    const int PropsSize = 120;
    /// <summary>
    /// AllocProps reserves room for two names, so each block is 120 + 2 × 2048 = 4216 bytes.
    /// </summary>
    const int NameBytes = 2048;

    const string KernelName = "PulseTM Kernel";
    const string FramesName = "PulseTM Frames";

    /// <summary>
    /// Converts 100 ns ticks to milliseconds; for example, 166,667 ticks become 16.6667 ms.
    /// </summary>
    const double TicksToMs = 1000.0 / 10_000_000.0;

    /// <summary>
    /// Without elevation, no session starts and both Active flags stay false. A false result from
    /// one StartSession does not prevent the second from being attempted. An exception, however,
    /// skips the remaining steps.
    /// </summary>
    public static void Start()
    {
        if (!App.IsAdmin) { Status = "Needs administrator (per-process network & FPS)"; return; }
        try
        {
            NetworkActive = StartSession(KernelName, SYSTEM_LOGGER | REAL_TIME, FLAG_NETWORK_TCPIP, null, OnKernelEvent);
            FramesActive = StartSession(FramesName, REAL_TIME, 0,
                new[] { DxgiGuid, D3D9Guid }, OnFrameEvent);
            Status = $"Network per process: {(NetworkActive ? "on" : "off")}, FPS: {(FramesActive ? "on" : "off")}";
        }
        catch (Exception e) { Status = "ETW error: " + e.Message; App.Log("ETW: " + e); }
    }

    /// <summary>
    /// Stops sessions by name rather than by stored handle; once ProcessTrace returns, each
    /// thread's finally block closes its handle and frees its logfile block.
    /// </summary>
    public static void Stop()
    {
        foreach (var n in new[] { KernelName, FramesName }) StopByName(n);
        NetworkActive = FramesActive = false;
    }

    // ------------------------------------------------------------ session

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern uint StartTrace(out ulong handle, string name, IntPtr props);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern uint ControlTrace(ulong handle, string name, IntPtr props, uint code);

    [DllImport("advapi32.dll")]
    static extern uint EnableTraceEx2(ulong handle, ref Guid provider, uint control, byte level,
        ulong matchAny, ulong matchAll, uint timeout, IntPtr parameters);

    // TRACEHANDLE 是 64 位整数,一律用 ulong;失败时返回 INVALID_PROCESSTRACE_HANDLE(全 1)。
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern ulong OpenTrace(IntPtr logfile);

    [DllImport("advapi32.dll")]
    static extern uint ProcessTrace(ulong[] handles, uint count, IntPtr start, IntPtr end);

    [DllImport("advapi32.dll")]
    static extern uint CloseTrace(ulong handle);

    /// <summary>
    /// Builds a zeroed EVENT_TRACE_PROPERTIES block with room for both names after it, writing
    /// fields by x64 offset. The name argument is not written into the block, because StartTrace
    /// and ControlTrace take the name separately. The caller must free the returned memory with
    /// FreeHGlobal.
    /// </summary>
    static IntPtr AllocProps(string name, uint mode, uint flags)
    {
        int total = PropsSize + NameBytes * 2;
        var p = Marshal.AllocHGlobal(total);
        unsafe { new Span<byte>((void*)p, total).Clear(); }

        Marshal.WriteInt32(p, 0, total);
        unsafe { *(Guid*)(p + 24) = Guid.NewGuid(); }    // Wnode.Guid
        Marshal.WriteInt32(p, 40, 1);                     // Wnode.ClientContext:QPC 时间戳
        Marshal.WriteInt32(p, 44, (int)WNODE_FLAG_TRACED_GUID);
        Marshal.WriteInt32(p, 48, 64);                    // BufferSize(KB)
        Marshal.WriteInt32(p, 52, 8);                     // MinimumBuffers
        Marshal.WriteInt32(p, 56, 64);                    // MaximumBuffers
        Marshal.WriteInt32(p, 64, (int)mode);
        Marshal.WriteInt32(p, 68, 1);                     // FlushTimer
        Marshal.WriteInt32(p, 72, (int)flags);
        Marshal.WriteInt32(p, 116, PropsSize);            // LoggerNameOffset
        Marshal.WriteInt32(p, 112, PropsSize + NameBytes);     // LogFileNameOffset
        return p;
    }

    /// <summary>
    /// Handle 0 plus a name makes ControlTrace find the session by name; the return code is
    /// ignored, so a name with no running session does nothing here.
    /// </summary>
    static void StopByName(string name)
    {
        var p = AllocProps(name, 0, 0);
        try { ControlTrace(0, name, p, CONTROL_STOP); }
        finally { Marshal.FreeHGlobal(p); }
    }

    /// <summary>
    /// Order: stop any same-named session, start a new one, enable its providers, open it for
    /// real-time reading with cb, then consume it on a background thread. The properties block is
    /// freed right after StartTrace. The logfile block and the name string must stay alive until
    /// the thread ends.
    /// </summary>
    static bool StartSession(string name, uint mode, uint flags, Guid[]? providers, RecordCallback cb)
    {
        StopByName(name);   // 若上次异常退出未清理

        var p = AllocProps(name, mode, flags);
        uint r;
        try { r = StartTrace(out var h, name, p); if (r != 0) { App.Log($"StartTrace {name} failed: {r}"); return false; } _sessions.Add(h); }
        finally { Marshal.FreeHGlobal(p); }

        if (providers is not null)
            foreach (var g in providers)
            {
                // EnableTraceEx2 takes the GUID by ref, and a foreach variable cannot be passed by
                // ref, so a copy is made.
                var gg = g;
                EnableTraceEx2(_sessions[^1], ref gg, 1, 4, 0, 0, 0, IntPtr.Zero);
            }

        // EVENT_TRACE_LOGFILE(x64) = 448
        var log = Marshal.AllocHGlobal(448);
        unsafe { new Span<byte>((void*)log, 448).Clear(); }
        var logName = Marshal.StringToHGlobalUni(name);
        Marshal.WriteIntPtr(log, 8, logName);
        Marshal.WriteInt32(log, 28, unchecked((int)(PROCESS_TRACE_MODE_REAL_TIME | PROCESS_TRACE_MODE_EVENT_RECORD)));
        _keepAlive.Add(cb);
        Marshal.WriteIntPtr(log, 424, Marshal.GetFunctionPointerForDelegate(cb));

        var th = OpenTrace(log);
        // On failure the session just started is stopped, so it doesn't keep running without a
        // consumer. The logfile block and its name are freed once nothing reads them.
        if (th == ulong.MaxValue) { App.Log($"OpenTrace {name} failed: {Marshal.GetLastWin32Error()}"); Marshal.FreeHGlobal(logName); Marshal.FreeHGlobal(log); StopByName(name); return false; }

        // The thread owns th, logName and log. ProcessTrace blocks until the session ends, and
        // only then are the handle closed and both allocations freed.
        var t = new Thread(() =>
        {
            try { ProcessTrace(new[] { th }, 1, IntPtr.Zero, IntPtr.Zero); }
            catch (Exception e) { App.Log("ProcessTrace: " + e.Message); }
            finally { CloseTrace(th); Marshal.FreeHGlobal(logName); Marshal.FreeHGlobal(log); }
        })
        {
            IsBackground = true,
            Name = "ETW " + name
        };
        t.Start();
        _threads.Add(t);
        return true;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate void RecordCallback(IntPtr record);

    // ------------------------------------------------------------ network

    static unsafe void OnKernelEvent(IntPtr rec)
    {
        // Reads the provider GUID at offset 24 and the opcode at offset 45. The first eight bytes
        // of user data are taken as PID and byte count. All exceptions are swallowed so none
        // escape into native code.
        try
        {
            byte* rp = (byte*)rec;
            var prov = *(Guid*)(rp + 24);
            byte opcode = rp[45];
            bool tcp = prov == TcpIpGuid, udp = prov == UdpIpGuid;
            if (!tcp && !udp) return;
            bool send = opcode == 10 || opcode == 26;   // TCPIP_SEND* / UDPIP_SEND*
            bool recv = opcode == 11 || opcode == 27;
            if (!send && !recv) return;

            // 用户数据段:[pid:4][size:4]...
            int dataLen = *(ushort*)(rp + 86);
            // UserDataLength sits at offset 86 and the UserData pointer at offset 96; a payload
            // shorter than eight bytes cannot hold PID and size.
            if (dataLen < 8) return;
            byte* userData = *(byte**)(rp + 96);

            int pid = *(int*)userData;
            uint size = *(uint*)(userData + 4);
            var c = _net.GetOrAdd(pid, static _ => new NetCounter());
            if (send) Interlocked.Add(ref c.Sent, size);
            else Interlocked.Add(ref c.Recv, size);
        }
        catch { }
    }

    /// 各进程自上次调用以来按 Δt 折算出的发送/接收速率(字节/秒)。
    public static Dictionary<int, (double send, double recv)> TakeNetRates(double dt)
    {
        // Rate is (current total − previous total) / dt; for example, 3,000,000 bytes over dt = 2
        // gives 1,500,000 B/s. A new PID has no previous entry, so old is (0, 0) and its whole
        // total counts as one interval.
        var res = new Dictionary<int, (double, double)>();
        foreach (var kv in _net)
        {
            long s = Interlocked.Read(ref kv.Value.Sent), r = Interlocked.Read(ref kv.Value.Recv);
            _prevNet.TryGetValue(kv.Key, out var old);
            res[kv.Key] = (Math.Max(0, (s - old.Item1) / dt), Math.Max(0, (r - old.Item2) / dt));
            _prevNet[kv.Key] = (s, r);
        }
        return res;
    }

    // ------------------------------------------------------------ FPS

    // 按 EventHeader.EventDescriptor.Id(偏移 40)筛选 Present 事件:DXGI 取 42 / 55,D3D9 取 1。
    static unsafe void OnFrameEvent(IntPtr rec)
    {
        try
        {
            // The PID comes from the header's ProcessId at offset 12, not from user data, and the
            // timestamp comes from offset 16.
            byte* rp = (byte*)rec;
            var prov = *(Guid*)(rp + 24);
            ushort eventId = *(ushort*)(rp + 40);
            bool dxgi = prov == DxgiGuid && (eventId == 42 || eventId == 55);
            bool d3d9 = prov == D3D9Guid && eventId == 1;
            if (!dxgi && !d3d9) return;

            int pid = *(int*)(rp + 12);
            long ts = *(long*)(rp + 16);     // 事件时间戳(ProcessTrace 已转为 FILETIME)
            var log = _frames.GetOrAdd(pid, static _ => new FrameLog());
            lock (log.Sync)
            {
                log.Stamps.Add(ts);
                log.Last = ts;
                // Bounds memory when nothing drains the log: past 5000 stamps, the oldest 2500 are
                // dropped.
                if (log.Stamps.Count > 5000) log.Stamps.RemoveRange(0, 2500);
            }
        }
        catch { }
    }

    public sealed class FrameStats
    {
        public double Fps, AvgMs, LowFps, MaxMs;
        public int Frames;
    }

    // 相邻 Present 时间戳之差即帧间隔。
    // 每次取走后保留最后一个 stamp,让下一区间的第一帧也能跟本区间的最后一帧做差。
    public static Dictionary<int, FrameStats> TakeFrameStats()
    {
        var res = new Dictionary<int, FrameStats>();
        // Stamps arrive as system time (FILETIME), so the 5 s age check needs the same clock.
        long now = DateTime.UtcNow.ToFileTimeUtc();
        foreach (var kv in _frames)
        {
            List<long> stamps;
            // The list is swapped out under the lock, so the callback keeps appending while
            // statistics are computed outside it.
            lock (kv.Value.Sync)
            {
                stamps = kv.Value.Stamps;
                kv.Value.Stamps = new(256);
                if (stamps.Count > 0) kv.Value.Stamps.Add(stamps[^1]);
            }
            // Fewer than three stamps give too few intervals. Such a PID is dropped once its last
            // frame is over 5000 ms old; for example, 60,000,000 ticks ago is 6000 ms.
            if (stamps.Count < 3) { if ((now - kv.Value.Last) * TicksToMs > 5000) _frames.TryRemove(kv.Key, out _); continue; }

            var ms = new List<double>(stamps.Count - 1);
            for (int i = 1; i < stamps.Count; i++)
            {
                double d = (stamps[i] - stamps[i - 1]) * TicksToMs;
                if (d > 0 && d < 1000) ms.Add(d);   // 间隔 > 1s 视为暂停
            }
            if (ms.Count < 2) continue;

            double total = ms.Sum();
            var sorted = ms.OrderByDescending(m => m).ToList();
            // One-percent low averages the slowest 1 % of intervals, at least one. For example,
            // 250 intervals give n1 = 2, and if those two average 25 ms, LowFps is 40.
            int n1 = Math.Max(1, sorted.Count / 100);
            double low1 = sorted.Take(n1).Average();
            // Example: 120 kept intervals totalling 2000 ms give Fps 60 and AvgMs 16.67.
            res[kv.Key] = new FrameStats
            {
                Frames = ms.Count,
                Fps = ms.Count / (total / 1000),
                AvgMs = total / ms.Count,
                LowFps = 1000 / low1,
                MaxMs = sorted[0]
            };
        }
        return res;
    }
}
