/*
 * Declares Win32 and NT imports and the structs they fill, with a few helpers over them. The
 * helpers follow one pattern: open a process handle with limited query rights or ask a system API
 * for a buffer, read from it, and release the handle or buffer in a finally block so a failed or
 * throwing read leaks nothing. Struct fields keep the native declaration order, because sequential
 * layout maps them to native offsets by position. Failure is reported as null or an empty list,
 * not as an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace PulseTM.Core;

/// <summary>Win32 and NT imports, with a few helpers built on them. Each signature follows its callers.</summary>
public static class Native
{
    // ---------------------------------------------------------------- processes
    public const uint PROCESS_TERMINATE = 0x0001;
    public const uint PROCESS_SET_INFORMATION = 0x0200;
    public const uint PROCESS_SUSPEND_RESUME = 0x0800;
    /// <summary>
    /// This is the only access right the helpers below request, and it is enough for both the
    /// image-path and the command-line queries.
    /// </summary>
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("kernel32.dll")] public static extern int GetCurrentProcessId();
    /// <summary>
    /// A failed open returns IntPtr.Zero, and every handle obtained here must go back through
    /// CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] public static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool TerminateProcess(IntPtr h, uint exitCode);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern uint GetPriorityClass(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool SetPriorityClass(IntPtr h, uint cls);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool GetProcessAffinityMask(IntPtr h, out UIntPtr processMask, out UIntPtr systemMask);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool SetProcessAffinityMask(IntPtr h, UIntPtr mask);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
    /// <summary>
    /// The ntdll calls return an NTSTATUS, where 0 is success, instead of a BOOL, and they set no
    /// last error.
    /// </summary>
    [DllImport("ntdll.dll")] public static extern int NtSuspendProcess(IntPtr h);
    [DllImport("ntdll.dll")] public static extern int NtResumeProcess(IntPtr h);
    [DllImport("ntdll.dll")] public static extern int NtQuerySystemInformation(int cls, IntPtr buf, int len, out int retLen);
    [DllImport("ntdll.dll")] static extern int NtQueryInformationProcess(IntPtr h, int cls, IntPtr buf, int len, out int retLen);
    [DllImport("dbghelp.dll", SetLastError = true)]
    public static extern bool MiniDumpWriteDump(IntPtr h, int pid, SafeFileHandle file, int type, IntPtr exception, IntPtr userStream, IntPtr callback);

    public const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1;
    public const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 1;
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_POWER_THROTTLING_STATE { public uint Version, ControlMask, StateMask; }
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetProcessInformation(IntPtr h, int cls, ref PROCESS_POWER_THROTTLING_STATE info, int size);

    /// <summary>Full image path, or null when the process is gone or denies the query.</summary>
    public static string? GetProcessPath(int pid)
    {
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            // size goes in as the builder's capacity in characters and comes back as the count
            // written without the terminating null, so ToString(0, size) takes the exact path; a
            // path of 40 characters makes size 40.
            var sb = new StringBuilder(1024); int size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>
    /// Command line through ProcessCommandLineInformation (class 60), which needs only limited
    /// query rights; the result is a UNICODE_STRING whose text follows it in the same buffer.
    /// </summary>
    public static string? GetCommandLine(int pid)
    {
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            // This first call passes no buffer only to learn the needed size in len, so its
            // failure status is ignored; a len of zero means there is nothing to read.
            NtQueryInformationProcess(h, 60, IntPtr.Zero, 0, out int len);
            if (len <= 0) return null;
            var buf = Marshal.AllocHGlobal(len);
            try
            {
                // Any nonzero NTSTATUS on the real read, for example because the process exited
                // meanwhile, gives null.
                if (NtQueryInformationProcess(h, 60, buf, len, out _) != 0) return null;
                // UNICODE_STRING begins with Length, a 16-bit count of bytes; ReadInt16
                // sign-extends, so the mask keeps it unsigned. A Length of 84 bytes gives 42
                // characters.
                int bytes = Marshal.ReadInt16(buf) & 0xFFFF;
                // Length and MaximumLength take four bytes, and the Buffer pointer that follows is
                // aligned to pointer size, so it sits at offset 8 on 64-bit and 4 on 32-bit.
                var text = Marshal.ReadIntPtr(buf, IntPtr.Size);
                // The pointer aims into buf itself, so the text has to be copied out before the
                // finally block frees buf.
                return text == IntPtr.Zero ? null : Marshal.PtrToStringUni(text, bytes / 2);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        finally { CloseHandle(h); }
    }

    // ---------------------------------------------------------------- users
    [StructLayout(LayoutKind.Sequential)]
    public struct WTS_PROCESS_INFO_EX
    {
        public int SessionId, ProcessId;
        /// <summary>
        /// Both pointers refer into the memory the enumeration returned and stay valid only until
        /// WTSFreeMemoryEx releases it.
        /// </summary>
        public IntPtr pProcessName, pUserSid;
        public int NumberOfThreads, HandleCount, PagefileUsage, PeakPagefileUsage, WorkingSetSize, PeakWorkingSetSize;
        /// <summary>
        /// Times are in 100-nanosecond units.
        /// </summary>
        public long UserTime, KernelTime;
    }
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "WTSEnumerateProcessesExW")]
    public static extern bool WTSEnumerateProcessesEx(IntPtr server, ref int level, int sessionId, out IntPtr info, out int count);
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "WTSFreeMemoryExW")]
    public static extern bool WTSFreeMemoryEx(int typeClass, IntPtr memory, int count);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "ConvertSidToStringSidW")]
    public static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr str);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "LookupAccountSidW")]
    static extern bool LookupAccountSid(string? system, IntPtr sid, StringBuilder name, ref int nameLen, StringBuilder domain, ref int domainLen, out int use);
    [DllImport("kernel32.dll")] public static extern IntPtr LocalFree(IntPtr p);
    [StructLayout(LayoutKind.Sequential)]
    public struct WTS_SESSION_INFO { public int SessionId; public IntPtr pWinStationName; public int State; }
    const int WTSUserName = 5;
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "WTSEnumerateSessionsW")]
    static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr info, out int count);
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "WTSQuerySessionInformationW")]
    static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);
    [DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr memory);

    /// <summary>
    /// The sessions a user is signed in to, with the user name without its domain, as SidToAccount
    /// gives it; the services session and listeners have no user name and are left out.
    /// </summary>
    public static List<(int Id, string User)> UserSessions()
    {
        var list = new List<(int Id, string User)>();
        // A zero server handle means the local machine; on failure the list stays empty.
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr buf, out int cnt)) return list;
        try
        {
            // Entries lie back to back in one block, so entry i starts at buf + i * sz.
            int sz = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (int i = 0; i < cnt; i++)
            {
                int id = Marshal.PtrToStructure<WTS_SESSION_INFO>(buf + i * sz).SessionId;
                // A session whose user name can't be queried is skipped, not reported.
                if (!WTSQuerySessionInformation(IntPtr.Zero, id, WTSUserName, out IntPtr name, out _)) continue;
                var user = Marshal.PtrToStringUni(name);
                // The name is released right after it is copied into a managed string, before the
                // next session is read.
                WTSFreeMemory(name);
                if (!string.IsNullOrEmpty(user)) list.Add((id, user));
            }
        }
        finally { WTSFreeMemory(buf); }
        return list;
    }

    /// <summary>The account name a SID stands for, without its domain; null when it can't be looked up.</summary>
    public static string? SidToAccount(IntPtr sid)
    {
        // The API needs a domain buffer even though only the name is used; a name longer than 256
        // characters makes the lookup fail and the result null.
        var name = new StringBuilder(256); var domain = new StringBuilder(256);
        int n = name.Capacity, d = domain.Capacity;
        return LookupAccountSid(null, sid, name, ref n, domain, ref d, out _) ? name.ToString() : null;
    }

    // ---------------------------------------------------------------- memory and system
    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }
    /// <summary>
    /// dwLength must be set to the struct size before the call, or the call fails.
    /// </summary>
    [DllImport("kernel32.dll")] public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX ms);

    /// <summary>Sizes are in pages; PageSize is in bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PERFORMANCE_INFORMATION
    {
        public uint cb;
        /// <summary>
        /// nuint matches SIZE_T, so the layout is right for both 32-bit and 64-bit processes.
        /// </summary>
        public nuint CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable, SystemCache,
                     KernelTotal, KernelPaged, KernelNonpaged, PageSize;
        public uint HandleCount, ProcessCount, ThreadCount;
    }
    [DllImport("psapi.dll")] public static extern bool GetPerformanceInfo(out PERFORMANCE_INFORMATION pi, uint size);
    /// <summary>
    /// Milliseconds since boot, in 64 bits, so it doesn't wrap as the 32-bit count does.
    /// </summary>
    [DllImport("kernel32.dll")] public static extern ulong GetTickCount64();
    /// <summary>
    /// len is in and out, so a call with a too-small buffer reports the size it needs.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool GetLogicalProcessorInformationEx(int relationship, IntPtr buf, ref int len);

    // ---------------------------------------------------------------- power
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESSOR_POWER_INFORMATION { public uint Number, MaxMhz, CurrentMhz, MhzLimit, MaxIdleState, CurrentIdleState; }
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_POWER_STATUS
    {
        /// <summary>
        /// BatteryLifePercent is 255 when unknown, and each life time is -1 when unknown.
        /// </summary>
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }
    [DllImport("powrprof.dll")] public static extern uint CallNtPowerInformation(int level, IntPtr inBuf, int inLen, IntPtr outBuf, int outLen);
    /// <summary>
    /// The active scheme GUID is allocated by the API and must be released with LocalFree.
    /// </summary>
    [DllImport("powrprof.dll")] public static extern uint PowerGetActiveScheme(IntPtr rootKey, out IntPtr activeGuid);
    [DllImport("powrprof.dll")] public static extern uint PowerSetActiveScheme(IntPtr rootKey, ref Guid scheme);
    [DllImport("powrprof.dll")]
    public static extern uint PowerEnumerate(IntPtr rootKey, IntPtr scheme, IntPtr subGroup, uint accessFlags, uint index, IntPtr buf, ref uint size);
    [DllImport("powrprof.dll")]
    public static extern uint PowerReadFriendlyName(IntPtr rootKey, ref Guid scheme, IntPtr subGroup, IntPtr setting, IntPtr buf, ref uint size);
    [DllImport("kernel32.dll")] public static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

    // ---------------------------------------------------------------- windows
    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Read through GetWindowLong with GWL_EXSTYLE; a window with this bit set is a tool window,
    /// which the taskbar leaves out.
    /// </summary>
    public const int WS_EX_TOOLWINDOW = 0x80;
    /// <summary>
    /// Returning false stops the enumeration; EnumWindows calls back only before it returns.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] public static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextLength(IntPtr hwnd);
    /// <summary>
    /// max counts the terminating null, so the builder needs GetWindowTextLength plus one.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int pid);
    [DllImport("user32.dll")] public static extern bool IsHungAppWindow(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
    /// <summary>
    /// Releases icon handles such as SHFILEINFO.hIcon; each one must be released once.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr icon);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Dark or light caption. Attribute 20 is the documented one; builds of Windows 10 before
    /// 20H1 only know it as 19.
    /// </summary>
    public static void UseDarkTitleBar(IntPtr hwnd, bool dark)
    {
        // A window that has no handle yet is left alone.
        if (hwnd == IntPtr.Zero) return;
        int on = dark ? 1 : 0;
        // A nonzero HRESULT from attribute 20 makes it try 19; a failure there is ignored and the
        // caption stays as it was.
        if (DwmSetWindowAttribute(hwnd, 20, ref on, sizeof(int)) != 0) DwmSetWindowAttribute(hwnd, 19, ref on, sizeof(int));
    }

    // ---------------------------------------------------------------- shell icons
    public const uint SHGFI_ICON = 0x100, SHGFI_LARGEICON = 0x0, SHGFI_SMALLICON = 0x1, SHGFI_USEFILEATTRIBUTES = 0x10;
    public const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// Fixed inline character arrays of 260 and 80 characters, the sizes of the native struct,
        /// so the marshaled size matches.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }
    /// <summary>
    /// With SHGFI_USEFILEATTRIBUTES the path need not exist, and the icon in hIcon belongs to the
    /// caller until DestroyIcon.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);
}
