/*
 * Checks Activity.ChainOf, which turns a PID into its line of ancestors, oldest first, each
 * written as name and PID in parentheses and joined by arrows. The P helper builds processes with
 * only a PID, parent PID, creation time and name.
 */
using PulseTM.Core;
using Xunit;

namespace PulseTM.Tests;

public class ActivityTests
{
    static ProcInfo P(int pid, int ppid, long created, string name) => new() { Pid = pid, ParentPid = ppid, CreateTime = created, Name = name };

    [Fact]
    public void ChainPutsTheOldestAncestorFirst()
    {
        var procs = new[] { P(1, 0, 1, "wininit.exe"), P(10, 1, 2, "explorer.exe"), P(20, 10, 3, "cmd.exe") };
        Assert.Equal("wininit.exe (1)  →  explorer.exe (10)  →  cmd.exe (20)", Activity.ChainOf(20, procs));
    }

    [Fact]
    public void ChainStopsAtANewerParentAndMarksAnExitedOne()
    {
        // PID 10 was reused by a process started after its "child".
        Assert.Equal("cmd.exe (20)", Activity.ChainOf(20, new[] { P(10, 0, 9, "new.exe"), P(20, 10, 3, "cmd.exe") }));
        // A parent PID missing from the list still shows as [exited] and ends the chain. A
        // starting PID that isn't listed gives an empty string.
        Assert.Equal("[exited] (10)  →  cmd.exe (20)", Activity.ChainOf(20, new[] { P(20, 10, 3, "cmd.exe") }));
        Assert.Equal("", Activity.ChainOf(99, new[] { P(20, 10, 3, "cmd.exe") }));
    }

    [Fact]
    public void ChainEndsOnAPidLoop()
    {
        var procs = new[] { P(5, 6, 1, "a.exe"), P(6, 5, 1, "b.exe") };
        // PIDs 5 and 6 name each other as parent and share a creation time, yet each appears only
        // once.
        Assert.Equal("b.exe (6)  →  a.exe (5)", Activity.ChainOf(5, procs));
    }
}
