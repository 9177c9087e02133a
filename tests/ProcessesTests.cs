/*
 * Checks ProcessList.Tree and ProcessList.Matches. Tree turns processes into a depth-first list of
 * TreeItems with depth, has-children and hidden flags. It takes the processes, a comparison for
 * siblings and a predicate for folded processes. Matches is the search filter. Shape flattens a
 * tree into one string: dots for depth, + for a process with children, # for a hidden one.
 */
using PulseTM.Core;
using PulseTM.Pages;
using Xunit;

namespace PulseTM.Tests;

public class ProcessesTests
{
    static ProcInfo P(int pid, int parent, long created, string name) =>
        new() { Pid = pid, ParentPid = parent, CreateTime = created, Name = name };

    static readonly Comparison<ProcInfo> ByName = (a, b) => string.CompareOrdinal(a.Name, b.Name);

    static string Shape(List<ProcessList.TreeItem> t) =>
        string.Join(" ", t.Select(i => new string('.', i.Depth) + i.P.Name + (i.HasKids ? "+" : "") + (i.Hidden ? "#" : "")));

    [Fact]
    public void Tree_NestsChildrenUnderTheirParent_WithSiblingsInOrder()
    {
        var procs = new List<ProcInfo>
        {
            P(30, 10, 300, "b.exe"), P(10, 4, 100, "explorer.exe"), P(4, 0, 1, "System"),
            P(20, 10, 200, "a.exe"), P(40, 20, 400, "child.exe"),
        };
        // Each child sits right under its parent. Siblings a.exe and b.exe follow the ordinal name
        // comparison, not list order.
        var t = ProcessList.Tree(procs, ByName, _ => false);
        Assert.Equal("System+ .explorer.exe+ ..a.exe+ ...child.exe ..b.exe", Shape(t));
    }

    [Fact]
    public void Tree_ParentNewerThanChild_IsAReusedPid_AndChildGoesToRoot()
    {
        // PID 10 now belongs to a process started after the child's real parent exited.
        var procs = new List<ProcInfo> { P(10, 4, 500, "new.exe"), P(20, 10, 200, "orphan.exe"), P(30, 10, 500, "same-time.exe") };
        // same-time.exe started at the same moment as new.exe, and an equal time still counts as a
        // real parent. orphan.exe is older than PID 10, so it becomes a root.
        var t = ProcessList.Tree(procs, ByName, _ => false);
        Assert.Equal("new.exe+ .same-time.exe orphan.exe", Shape(t));
    }

    [Fact]
    public void Tree_PidLoop_Ends_WithEveryProcessListedOnce()
    {
        // Equal start times let each pass as the other's parent; a process may also name itself.
        var procs = new List<ProcInfo> { P(1, 2, 50, "a.exe"), P(2, 1, 50, "b.exe"), P(3, 3, 60, "self.exe") };
        // a.exe and b.exe claim each other, and self.exe claims itself, yet each process is listed
        // exactly once.
        var t = ProcessList.Tree(procs, ByName, _ => false);
        Assert.Equal(3, t.Count);
        Assert.Equal(3, t.Select(i => i.P.Pid).Distinct().Count());
        Assert.Equal("self.exe a.exe+ .b.exe+", Shape(t));
    }

    [Fact]
    public void Tree_Folding_HidesDescendantsOnly()
    {
        var procs = new List<ProcInfo>
        {
            P(1, 0, 1, "root"), P(2, 1, 2, "folded"), P(3, 2, 3, "kid"), P(4, 3, 4, "grandkid"), P(5, 1, 5, "sibling"),
        };
        // Folding PID 2 keeps folded and its + visible but marks kid and grandkid hidden. The
        // sibling stays visible.
        var t = ProcessList.Tree(procs, ByName, p => p.Pid == 2);
        Assert.Equal("root+ .folded+ ..kid+# ...grandkid# .sibling", Shape(t));
    }

    [Fact]
    public void Matches_PidWhole_TextAnyPartIgnoringCase_MissingFieldsSkipped()
    {
        var p = new ProcInfo { Pid = 1234, Name = "Chrome.exe", Description = "Google Chrome", User = "alice", WindowTitle = null };
        // An empty query matches any process.
        Assert.True(ProcessList.Matches(p, ""));
        Assert.True(ProcessList.Matches(p, "1234"));
        // A PID matches only as a whole number, so 123 misses 1234.
        Assert.False(ProcessList.Matches(p, "123"));
        Assert.True(ProcessList.Matches(p, "CHROME"));
        Assert.True(ProcessList.Matches(p, "google"));
        Assert.True(ProcessList.Matches(p, "ALI"));
        // Fields left unset on this process are passed over without error, and none of them
        // contains zzz.
        Assert.False(ProcessList.Matches(new ProcInfo { Pid = 5, Name = "x" }, "zzz"));
    }
}
