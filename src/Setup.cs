using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace PulseTM;

/// <summary>
/// Per-user install, uninstall and the update check. Everything lives under the user profile and
/// HKCU, so none of it needs administrator rights.
/// </summary>
public static class Setup
{
    const string ExeName = "PulseTM.exe";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PulseTM";
    // The sign-in value the Settings page writes.
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string UpdateUrl = "https://updates.example/pulsetm/latest.json";

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>%LOCALAPPDATA%\Programs\PulseTM, where Windows keeps per-user programs.</summary>
    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PulseTM");
    static string InstalledExe => Path.Combine(InstallDir, ExeName);
    static string StartMenuLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PulseTM.lnk");
    static string DesktopLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PulseTM.lnk");

    public static bool IsInstalled => File.Exists(InstalledExe);

    public static bool RunningInstalled =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)), InstallDir, StringComparison.OrdinalIgnoreCase);

    /// <summary>1.0.0.0 → "1.0"; a build or revision number shows only when it is set.</summary>
    public static string VersionText
    {
        get
        {
            var v = typeof(Setup).Assembly.GetName().Version ?? new Version(1, 0);
            return v.ToString(v.Revision > 0 ? 4 : v.Build > 0 ? 3 : 2);
        }
    }

    /// <summary>Copies this build into InstallDir, replacing an older copy, and registers it.</summary>
    public static string Install(bool createDesktopShortcut)
    {
        if (RunningInstalled) throw new InvalidOperationException("This is already the installed copy of PulseTM.");
        string exe = InstalledExe;
        // Deleted rather than overwritten, so no file of an older build is left behind.
        if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true);

        // A single-file build has no assembly path and is its own exe, whatever it was renamed to
        // on download. Any other build needs the whole folder it runs from.
        if (string.IsNullOrEmpty(typeof(Setup).Assembly.Location))
        {
            Directory.CreateDirectory(InstallDir);
            File.Copy(Environment.ProcessPath!, exe);
        }
        else CopyTree(AppContext.BaseDirectory, InstallDir);

        Shortcut(StartMenuLink, exe);
        if (createDesktopShortcut) Shortcut(DesktopLink, exe);

        using var k = Registry.CurrentUser.CreateSubKey(UninstallKey);
        k.SetValue("DisplayName", "PulseTM");
        k.SetValue("DisplayVersion", VersionText);
        k.SetValue("Publisher", "Jane Example");
        k.SetValue("DisplayIcon", exe + ",0");
        k.SetValue("InstallLocation", InstallDir);
        k.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        k.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --quiet");
        // There is nothing to modify or repair, so Apps & features offers only Uninstall.
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        return exe;
    }

    /// <summary>
    /// Removes the shortcuts, the Apps & features entry, the sign-in value and the installed
    /// folder; with <paramref name="eraseData"/> also the data folder.
    /// </summary>
    public static void Uninstall(bool eraseData)
    {
        foreach (var lnk in new[] { StartMenuLink, DesktopLink }) if (File.Exists(lnk)) File.Delete(lnk);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true)) run?.DeleteValue("PulseTM", false);

        var later = new List<string>();
        // A running exe and the DLLs it loaded can't be deleted, so the copy being uninstalled
        // from its own folder leaves that folder to be removed once it exits.
        if (RunningInstalled) later.Add(InstallDir);
        else if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true);
        // This process keeps using the data folder until it exits (fonts, log, and the settings
        // and app history it saves on the way out), so that folder goes afterwards too.
        if (eraseData) later.Add(App.DataDir);
        if (later.Count > 0) RemoveAfterExit(later);
    }

    static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(from)) CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>Writes a .lnk through the shell's scripting object, which needs no extra package.</summary>
    static void Shortcut(string lnk, string target)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host is not available, so no shortcut could be made.");
        dynamic shell = Activator.CreateInstance(type)!;
        try
        {
            dynamic s = shell.CreateShortcut(lnk);
            s.TargetPath = target;
            s.WorkingDirectory = Path.GetDirectoryName(target);
            s.IconLocation = target + ",0";
            s.Description = "PulseTM system monitor";
            s.Save();
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    /// <summary>
    /// Starts a hidden PowerShell that waits for this process to exit and then deletes the
    /// folders. It is not a child that ends with this process, so it outlives it.
    /// </summary>
    static void RemoveAfterExit(IEnumerable<string> dirs)
    {
        // The folders travel in an environment variable, so no path needs quoting for the
        // command line or for PowerShell.
        var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"" +
            $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
            "Remove-Item -LiteralPath ($env:PULSETM_REMOVE.Split('|')) -Recurse -Force -ErrorAction SilentlyContinue\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath(), // not inside a folder it is about to delete
        };
        psi.Environment["PULSETM_REMOVE"] = string.Join("|", dirs);
        Process.Start(psi)?.Dispose();
    }

    /// <summary>Asks the update server for the latest release. Never throws.</summary>
    public static Task<(bool newer, (string version, string notes, string url) info, string? error)> CheckAsync() => CheckAsync(Http);

    internal static async Task<(bool newer, (string version, string notes, string url) info, string? error)> CheckAsync(HttpClient http)
    {
        try
        {
            var (newer, info) = ParseLatest(await http.GetStringAsync(UpdateUrl), VersionText);
            return (newer, info, null);
        }
        catch (Exception ex) { return (false, ("", "", ""), ex.Message); }
    }

    /// <summary>
    /// Reads {"version", "notes", "url"} and compares the version with <paramref name="current"/>.
    /// Throws on a reply it cannot use.
    /// </summary>
    internal static (bool newer, (string version, string notes, string url) info) ParseLatest(string json, string current)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string Str(string name) => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : "";
        string version = Str("version"), notes = Str("notes"), url = Str("url");
        if (!Version.TryParse(version, out var latest))
            throw new FormatException($"The update server sent no usable version (\"{version}\").");
        return (Full(latest) > Full(Version.Parse(current)), (version, notes, url));
    }

    // Version counts a missing part as -1, which would make "1.0.0" newer than "1.0".
    static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}
