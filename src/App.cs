/*
 * Either runs setup from the command line or starts the monitor. With --uninstall or --install,
 * Main calls Setup and exits with 0 without opening a window. Otherwise it takes the per-user
 * single-instance mutex, loads settings and builds the WPF Application in code. It then applies
 * fonts, styles and theme, creates one Sampler that the Recorder, app usage, alerts and activity
 * modules all share, starts ETW and the hardware info load, and runs the main window. When the
 * window closes it stops the sampler and ETW and saves usage and settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using System.Linq;
using PulseTM.Core;
using PulseTM.UI;

namespace PulseTM;

/// <summary>
/// PulseTM entry point: settings, sampler, recorder, WPF app.
/// No WPF Application XAML — the app is constructed in code.
/// </summary>
public static class App
{
    /// <summary>
    /// Serializes Log across threads, so the size check, the delete and the append happen as one
    /// step and lines don't interleave.
    /// </summary>
    static readonly object _logLock = new();
    public static string DataDir { get; private set; } = null!;
    public static Settings Settings { get; internal set; } = null!;
    public static Sampler Sampler { get; private set; } = null!;
    public static Recorder Recorder { get; private set; } = null!;
    public static bool IsAdmin { get; private set; }
    public static Application WpfApp { get; private set; } = null!;

    [STAThread]
    public static int Main(string[] args)
    {
        // DataDir has to be set first, because the settings file, the font folder and the log file
        // are all built on it.
        DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PulseTM");
        Directory.CreateDirectory(DataDir);
        // This handler only logs; it does not keep the process alive.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log("Unhandled: " + e.ExceptionObject);

        // If the role check throws, IsAdmin keeps its default of false.
        try { IsAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } catch { }

        if (Array.Exists(args, a => a == "--uninstall"))
        {
            // With --quiet both prompts are skipped, so eraseData is always false and user data is
            // kept.
            bool quiet = Array.Exists(args, a => a == "--quiet");
            if (!quiet && System.Windows.Forms.MessageBox.Show("Remove PulseTM from this PC?", "PulseTM",
                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return 0;
            bool eraseData = !quiet && System.Windows.Forms.MessageBox.Show("Also delete your PulseTM settings, app history and benchmark results?", "PulseTM",
                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;
            try
            {
                Setup.Uninstall(eraseData);
                if (!quiet) System.Windows.Forms.MessageBox.Show("PulseTM has been removed.", "PulseTM");
            }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(ex.Message, "PulseTM"); }
            return 0;
        }
        if (Array.Exists(args, a => a == "--install"))
        {
            try
            {
                // A desktop shortcut is requested unless --no-desktop is passed. The returned exe
                // path is launched through the shell, unless --quiet is passed.
                var exe = Setup.Install(!Array.Exists(args, a => a == "--no-desktop"));
                if (!Array.Exists(args, a => a == "--quiet"))
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "PulseTM setup");
            }
            return 0;
        }

        // The mutex name is per user, so different users each get their own instance. A second
        // launch waits up to 10 s for the running one to exit (Restart as administrator starts the
        // new copy first) and otherwise quits, so one instance samples and saves. A mutex left
        // unreleased at exit comes back abandoned, which still means it is now ours.
        using var mutex = new Mutex(true, @"PulseTM.SingleInstance." + Environment.UserName, out bool isFirst);
        if (!isFirst)
            try { if (!mutex.WaitOne(TimeSpan.FromSeconds(10))) return 0; }
            catch (AbandonedMutexException) { }

        try
        {
            Settings = Settings.Load();
            // Run returns as soon as the main window closes, which leads into the save steps
            // below.
            WpfApp = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // Marking the exception handled keeps the dispatcher loop running after a UI error.
            WpfApp.DispatcherUnhandledException += (_, e) => { Log("UI exception: " + e.Exception); e.Handled = true; };

            LoadFonts();
            Styles.Load();
            // A theme name that is unknown or stale in settings.json falls back to "Dark".
            Theme.Apply(Theme.Names.Contains(Settings.Theme) ? Settings.Theme : "Dark");
            Sampler = new Sampler { IntervalSec = Settings.Interval, IncludeSelf = Settings.IncludeSelf };
            Recorder = new Recorder(Sampler);
            Pages.AppUsage.Init(Sampler);
            Alerts.Init(Sampler);
            Core.Activity.Init(Sampler);
            Etw.Start();
            HwInfo.LoadAsync();

            var win = new MainWindow();
            // Sampling starts only after MainWindow is constructed and just before the message
            // loop begins.
            Sampler.Start();
            int code = WpfApp.Run(win);

            // These shutdown steps run only on a normal return from Run. The finally block
            // releases the mutex on every exit path.
            Sampler.Dispose();
            Etw.Stop();
            Pages.AppUsage.Save();
            Settings.Save();
            return code;
        }
        finally
        {
            mutex.Dispose();
        }
    }

    /// <summary>
    /// Copies the embedded TTFs into DataDir\fonts and builds the theme fonts from that folder. A
    /// file is rewritten only when it is missing or its size differs from the resource. Any failure
    /// is logged and leaves the Theme fonts unchanged.
    /// </summary>
    static void LoadFonts()
    {
        try
        {
            string d = Path.Combine(DataDir, "fonts");
            Directory.CreateDirectory(d);
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (var ttf in new[] { "Michroma-Regular.ttf", "DSEG14Classic-Bold.ttf" })
            {
                string dest = Path.Combine(d, ttf);
                using var res = asm.GetManifestResourceStream(ttf);
                if (res == null) continue;
                if (!File.Exists(dest) || new FileInfo(dest).Length != res.Length)
                    using (var fs = File.Create(dest)) res.CopyTo(fs);
            }
            // The trailing backslash makes the Uri name a folder, so "./#Michroma" resolves to a
            // family inside it.
            var folder = new System.Uri(d.TrimEnd('\\') + "\\");
            Theme.TitleFont = new FontFamily(folder, "./#Michroma");
            Theme.VfdFont = new FontFamily(folder, "./#DSEG14 Classic");
        }
        catch (Exception ex) { Log("Font load: " + ex.Message); }
        try
        {
            // Switches the icon font only when Segoe MDL2 Assets is not installed.
            if (!Fonts.SystemFontFamilies.Any(f => f.Source == "Segoe MDL2 Assets"))
                Theme.IconFont = new FontFamily("Segoe Fluent Icons"); // fallback
        }
        catch { }
    }

    public static void Log(string msg)
    {
        try
        {
            lock (_logLock)
            {
                // Before Main sets DataDir, the log goes to the temp folder.
                string p = Path.Combine(DataDir ?? Path.GetTempPath(), "pulsetm.log");
                // Once the log passes 2,000,000 bytes it is deleted and starts over empty.
                if (File.Exists(p) && new FileInfo(p).Length > 2_000_000) File.Delete(p);
                File.AppendAllText(p, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}");
            }
        }
        catch { }
    }

    public static void RestartAsAdmin()
    {
        try
        {
            // The "runas" verb asks for elevation. If the request is refused, Start throws and
            // Shutdown is never reached, so the current instance keeps running.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" });
            Application.Current?.Shutdown();
        }
        catch { }
    }
}
