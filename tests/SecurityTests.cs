/*
 * Checks Security.Assess, which rates a process by its path, its name, its parent's name and
 * whether it talks to the internet, returning a level with reasons. The helper uses PID 500 unless
 * told otherwise.
 */
using PulseTM.Core;
using Xunit;

namespace PulseTM.Tests;

// The paths don't exist here, so the signature check ends "Not accessible": neither signed nor unsigned.
public class SecurityTests
{
    static RiskInfo Assess(string name, string? path, string? parent = null, bool internet = false, int pid = 500) =>
        Security.Assess(new ProcInfo { Pid = pid, Name = name, Path = path! }, parent, internet);

    [Fact]
    public void SystemProcessesAndPathlessOnesAreNotRated()
    {
        // PID 4 gets level 0 even from a Temp path.
        Assert.Equal(0, Assess("evil.exe", @"C:\x\Temp\evil.exe", pid: 4).Level);
        // A null path also gives level 0.
        Assert.Equal(0, Assess("evil.exe", null).Level);
    }

    [Fact]
    public void LocationAndNameRules()
    {
        var temp = Assess("tool.exe", @"C:\Users\me\AppData\Local\Temp\tool.exe");
        Assert.Equal(2, temp.Level);
        Assert.Equal("Runs from a Temp folder", temp.Text);
        // svchost.exe running from a games folder rates 3.
        var fake = Assess("svchost.exe", @"C:\Games\svchost.exe");
        Assert.Equal(3, fake.Level);
        Assert.StartsWith("Named like a Windows process", fake.Text);
        // Internet use alone, from Program Files, raises nothing.
        Assert.Equal(0, Assess("app.exe", @"C:\Program Files\App\app.exe", internet: true).Level);
    }

    [Fact]
    public void ScriptHostParentsRaiseTheLevelAndKeepEveryReason()
    {
        // A script host started by Word rates 3, by a browser 2, and by explorer 0.
        Assert.Equal(3, Assess("powershell.exe", @"C:\Tools\powershell.exe", "WINWORD.EXE").Level);
        Assert.Equal(2, Assess("cmd.exe", @"C:\Tools\cmd.exe", "chrome.exe").Level);
        Assert.Equal(0, Assess("cmd.exe", @"C:\Tools\cmd.exe", "explorer.exe").Level);
        var both = Assess("cmd.exe", @"C:\x\Temp\cmd.exe", "excel.exe");
        Assert.Equal(3, both.Level);
        // With a Temp path and an Office parent, the level is the higher one, 3, and both reasons
        // are kept.
        Assert.Equal(2, both.Reasons.Count);
    }
}
