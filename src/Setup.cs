namespace PulseTM;

/// <summary>Per-user install, uninstall and the update check (filled by the Setup issue).</summary>
public static class Setup
{
    public static string InstallDir => "";
    public static bool IsInstalled => false;
    public static bool RunningInstalled => false;
    public static string VersionText => "1.0";
    public static string Install(bool createDesktopShortcut) => throw new NotImplementedException();
    public static void Uninstall(bool eraseData) => throw new NotImplementedException();
    public static Task<(bool newer, (string version, string notes, string url) info, string? error)> CheckAsync() =>
        Task.FromResult((false, ("", "", ""), (string?)"Not available"));
}
