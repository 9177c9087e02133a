/*
 * Wraps Win32, WMI and shell calls that act on a process chosen by PID: ending it or its
 * descendants, pausing, priority, efficiency mode, affinity, minidumps, its folder, a web search
 * and its properties. The handle-based methods close their handle in a finally block and report
 * failure as false or 0, except CreateDump, which throws; the shell helpers swallow their
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace PulseTM.Core;

/// <summary>Process actions: kill, suspend, priority, affinity, dump, locate, search, properties.</summary>
public static class ProcOps
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO info);

    /// <summary>
    /// Mirrors the native shell execute structure field for field in Unicode; the field order must
    /// not change, and cbSize must carry the marshaled size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHELLEXECUTEINFO
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        public string? lpVerb;
        public string? lpFile;
        public string? lpParameters;
        public string? lpDirectory;
        public int nShow;
        public IntPtr hInstApp;
        public IntPtr lpIDList;
        public string? lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIcon;
        public IntPtr hProcess;
    }

    public static bool Kill(int pid, out string? err)
    {
        err = null;
        var h = Native.OpenProcess(Native.PROCESS_TERMINATE, false, pid);
        // new Win32Exception() picks up the last Win32 error, so err carries the system's message
        // for why the open failed.
        if (h == IntPtr.Zero) { err = new Win32Exception().Message; return false; }
        try
        {
            if (!Native.TerminateProcess(h, 1)) { err = new Win32Exception().Message; return false; }
            return true;
        }
        finally { Native.CloseHandle(h); }
    }

    /// <summary>Kill a process and everything it started (by parent/creation time).</summary>
    public static int KillTree(int pid, IEnumerable<ProcInfo> all)
    {
        var list = new List<ProcInfo>(all);
        var byParent = new Dictionary<int, List<ProcInfo>>();
        ProcInfo? root = null;
        foreach (var p in list)
        {
            if (p.Pid == pid) root = p;
            if (!byParent.TryGetValue(p.ParentPid, out var l)) byParent[p.ParentPid] = l = new();
            l.Add(p);
        }
        int n = 0;
        void Walk(ProcInfo p)
        {
            if (byParent.TryGetValue(p.Pid, out var kids))
                foreach (var c in kids)
                    if (c.CreateTime >= p.CreateTime && c.Pid != p.Pid) Walk(c);
            // Children are ended before their parent, and only successful kills are counted; a
            // root with two children that all end returns 3.
            if (Kill(p.Pid, out _)) n++;
        }
        // An unknown PID leaves root null, so nothing is killed and 0 is returned.
        if (root != null) Walk(root);
        return n;
    }

    public static bool Suspend(int pid, bool suspend)
    {
        var h = Native.OpenProcess(Native.PROCESS_SUSPEND_RESUME, false, pid);
        if (h == IntPtr.Zero) return false;
        // The NT calls return a status code where 0 means success.
        try { return (suspend ? Native.NtSuspendProcess(h) : Native.NtResumeProcess(h)) == 0; }
        finally { Native.CloseHandle(h); }
    }

    public static readonly (string Name, uint Class)[] Priorities =
    {
        ("Realtime", 0x00000100), ("High", 0x00000080), ("Above normal", 0x00008000),
        ("Normal", 0x00000020), ("Below normal", 0x00004000), ("Low", 0x00000040),
    };

    public static uint GetPriority(int pid)
    {
        var h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        // 0 means the handle could not be opened or the query failed; it matches no entry in
        // Priorities.
        if (h == IntPtr.Zero) return 0;
        try { return Native.GetPriorityClass(h); }
        finally { Native.CloseHandle(h); }
    }

    public static bool SetPriority(int pid, uint cls)
    {
        var h = Native.OpenProcess(Native.PROCESS_SET_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return false;
        try { return Native.SetPriorityClass(h, cls); }
        finally { Native.CloseHandle(h); }
    }

    public static bool SetEfficiency(int pid, bool on)
    {
        var h = Native.OpenProcess(Native.PROCESS_SET_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return false;
        try
        {
            var st = new Native.PROCESS_POWER_THROTTLING_STATE
            {
                Version = Native.PROCESS_POWER_THROTTLING_CURRENT_VERSION,
                ControlMask = Native.PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
                StateMask = on ? Native.PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0,
            };
            // ControlMask selects execution-speed throttling and StateMask turns it on or clears
            // it; the returned result reflects only this call.
            bool ok = Native.SetProcessInformation(h, 4, ref st,
                Marshal.SizeOf<Native.PROCESS_POWER_THROTTLING_STATE>(st));
            // Also sets the Low class (on) or Normal class (off) from the Priorities table,
            // whatever class the process had before; this call's result is ignored.
            Native.SetPriorityClass(h, on ? 0x00000040u : 0x00000020u);
            return ok;
        }
        finally { Native.CloseHandle(h); }
    }

    public static ulong GetAffinity(int pid, out ulong systemMask)
    {
        systemMask = 0;
        var h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return 0;
        try
        {
            if (Native.GetProcessAffinityMask(h, out var m, out var s)) { systemMask = (ulong)s; return (ulong)m; }
            return 0;
        }
        finally { Native.CloseHandle(h); }
    }

    public static bool SetAffinity(int pid, ulong mask)
    {
        var h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION | Native.PROCESS_SET_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return false;
        try { return Native.SetProcessAffinityMask(h, (UIntPtr)mask); }
        finally { Native.CloseHandle(h); }
    }

    /// <summary>Write a minidump and return its path.</summary>
    public static string CreateDump(int pid, string name)
    {
        string dir = Path.Combine(Path.GetTempPath(), "PulseTM Dumps");
        Directory.CreateDirectory(dir);
        // The name joins the image name without extension, the PID and the local time, so repeated
        // dumps of one process get separate files unless taken within the same second.
        string file = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)}_{pid}_{DateTime.Now:yyyyMMdd_HHmmss}.dmp");
        var h = Native.OpenProcess(0x00000450u, false, pid);
        // Unlike the other operations, failures here throw, and a failed write leaves the created
        // file behind.
        if (h == IntPtr.Zero) throw new Win32Exception();
        try
        {
            using var fs = new FileStream(file, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            if (!Native.MiniDumpWriteDump(h, pid, fs.SafeFileHandle, 0x00001826, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception();
        }
        finally { Native.CloseHandle(h); }
        return file;
    }

    public static void OpenLocation(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // Quoting the path keeps spaces intact in the /select argument; launch errors are ignored.
        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
    }

    public static void SearchOnline(string term)
    {
        // The term is escaped for the query string and opened through the shell with its default
        // handler.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.bing.com/search?q=" + Uri.EscapeDataString(term)) { UseShellExecute = true }); }
        catch { }
    }

    public static void ShowProperties(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            var info = new SHELLEXECUTEINFO
            {
                cbSize = Marshal.SizeOf<SHELLEXECUTEINFO>(),
                lpVerb = "properties",
                lpFile = path,
                nShow = 5,
                fMask = 0x0000000C,
            };
            ShellExecuteEx(ref info);
        }
        catch { }
    }

    public static void BringToFront(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        // A minimized window is restored first so that bringing it forward makes it visible.
        if (Native.IsIconic(hwnd)) Native.ShowWindow(hwnd, 9);
        Native.SetForegroundWindow(hwnd);
    }

    public static string? CommandLine(int pid)
    {
        try
        {
            using var s = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId={pid}");
            // Returns the first match only; no match, a non-string value or any WMI error gives
            // null.
            foreach (ManagementObject o in s.Get()) return o["CommandLine"] as string;
        }
        catch { }
        return null;
    }
}

public enum ProcKind { App, Background, Windows }
