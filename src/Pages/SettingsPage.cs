/*
 * Builds the settings screen as a two-row grid, with a header in the auto-sized top row and a
 * scrolling stack of titled sections below it. Each option writes straight into the settings
 * object and saves right away, and some also push the new value into running parts such as the
 * sampler, the main window or the theme. Two options are stored in the registry instead: a
 * per-user Run value for sign-in startup, and a machine-wide Debugger value under taskmgr.exe's
 * image execution options that makes Windows start this executable whenever Task Manager is
 * launched. Both registry values are read once, when the page is built.
 */
using System;
using System.IO;
using System.Windows.Controls;
using PulseTM.Core;
using PulseTM.UI;
using Microsoft.Win32;

namespace PulseTM.Pages;

public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// Opened under HKEY_CURRENT_USER, so changing sign-in startup needs no elevation.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Opened under HKEY_LOCAL_MACHINE, so writing here needs administrator rights, which
    /// SetReplace checks first.
    /// </summary>
    const string Ifeo   = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\taskmgr.exe";

    public SettingsPage()
    {
        RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
        RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

        Children.Add(K.Header("\uE713", "Settings"));

        // Captured once, so every handler built in this constructor writes to this same settings
        // instance.
        var st = App.Settings;
        var p  = new StackPanel { MaxWidth = 820, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

        Section(p, "Appearance");
        var themes = K.Row();
        foreach (var n in Theme.Names)
        {
            // A chip shows as selected when its name matches the active theme; clicking it applies
            // the theme first, then stores and saves the name.
            themes.Children.Add(K.Chip(n, "settheme", Theme.Current.Name == n, () => { Theme.Apply(n); st.Theme = n; st.Save(); }));
        }
        p.Children.Add(themes);
        // The flag is stored before the current theme is applied again by name, so the reapplied
        // theme sees the new value.
        Check(p, "VFD glow effects", st.Glow, v => { st.Glow = v; Theme.Apply(Theme.Current.Name); });
        Check(p, "Show temperatures in °F", st.Fahrenheit, v => st.Fahrenheit = v);

        Section(p, "Behaviour");
        var speed = K.Row();
        foreach (var (l, v) in new[] { ("0.5 s", 0.5), ("1 s", 1d), ("2 s", 2d), ("4 s", 4d) })
        {
            // Doubles are compared with a 0.01 tolerance instead of ==. For example, Interval 1.0
            // selects only the "1 s" chip, and a stored 1.5 selects none of them.
            speed.Children.Add(K.Chip(l, "setspeed", Math.Abs(st.Interval - v) < 0.01, () => { st.Interval = v; App.Sampler.IntervalSec = v; st.Save(); }));
        }
        p.Children.Add(K.M(K.Row(K.M(K.T("Update speed"), 0, 0, 14, 0), speed), 0, 4, 0, 6));
        Check(p, "Always on top", st.AlwaysOnTop, v => { st.AlwaysOnTop = v; MainWindow.Instance.Topmost = v; });
        Check(p, "Minimize to the notification area", st.MinimizeToTray, v => st.MinimizeToTray = v);
        Check(p, "Show PulseTM itself in the process list", st.IncludeSelf, v => { st.IncludeSelf = v; App.Sampler.IncludeSelf = v; });
        Check(p, "Ask before ending tasks", st.ConfirmEndTask, v => st.ConfirmEndTask = v);
        bool autostart;
        // Autostart counts as on when a value named PulseTM exists, whatever it holds; a missing
        // key gives null through ?. and reads as off.
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey)) autostart = run?.GetValue("PulseTM") != null;
        Check(p, "Start PulseTM when I sign in", autostart, v =>
        {
            Safe.Run(() =>
            {
                // CreateSubKey opens the key or creates it. The path is quoted so a folder with
                // spaces still launches.
                using var k = Registry.CurrentUser.CreateSubKey(RunKey)!;
                // DeleteValue with false does not throw when the value is already absent, so
                // turning it off twice is harmless.
                if (v) k.SetValue("PulseTM", "\"" + Environment.ProcessPath + "\"");
                else   k.DeleteValue("PulseTM", false);
            }, "Startup setting");
        });

        Section(p, "Flight Recorder");
        var rmin = K.T($"Rolling buffer: {st.RecorderBufferMinutes} minutes");
        // Snapping with a tick frequency of 1 keeps the value whole between 1 and 60, so the int
        // cast in the handler drops nothing.
        var sl = new Slider { Minimum = 1, Maximum = 60, Value = st.RecorderBufferMinutes, Width = 300, IsSnapToTickEnabled = true, TickFrequency = 1, Margin = new System.Windows.Thickness(14, 0, 0, 0) };
        // The slider saves on every change itself, because it does not go through Check.
        sl.ValueChanged += (_, _) => { st.RecorderBufferMinutes = (int)sl.Value; rmin.Text = $"Rolling buffer: {st.RecorderBufferMinutes} minutes"; st.Save(); };
        p.Children.Add(K.M(K.Row(rmin, sl), 0, 4, 0, 4));

        Section(p, "Install & updates");
        // Three cases: running the installed copy, running a loose copy while an installed one
        // also exists, or no installed copy at all.
        var inst = K.T(Setup.RunningInstalled
            ? "You're running the installed copy (" + Setup.InstallDir + ")."
            : Setup.IsInstalled ? $"PulseTM {Setup.VersionText} is running from this folder, and a copy is also installed in {Setup.InstallDir}."
                                : $"PulseTM {Setup.VersionText} is running straight from its folder. Installing puts it in your user profile, adds a Start menu shortcut and an entry in Apps & features so Windows can uninstall it. No administrator rights needed.",
            12, "TextDim");
        inst.TextWrapping = System.Windows.TextWrapping.Wrap;
        p.Children.Add(inst);
        var irow = K.Row();
        // The install or update button is left out when the running copy is the installed one; its
        // label depends on whether an installed copy exists.
        if (!Setup.RunningInstalled)
        {
            irow.Children.Add(K.Btn(Setup.IsInstalled ? "Update installed copy" : "Install on this PC", () => MainWindow.Instance.InstallFlow()));
        }
        if (Setup.IsInstalled)
        {
            irow.Children.Add(K.M(K.Btn("Uninstall", () =>
            {
                Safe.Run(() =>
                {
                    // Declining the first dialog ends the handler before anything is removed. The
                    // answer to the second dialog is passed as the flag that decides whether user
                    // data goes too.
                    if (!Dialogs.Confirm("Uninstall PulseTM", "Remove the installed copy, its shortcuts and its entry in Apps & features?", "Uninstall")) return;
                    Setup.Uninstall(Dialogs.Confirm("Settings", "Also delete your settings, app history and benchmark results?", "Delete them"));
                    Dialogs.Info("Uninstall", Setup.RunningInstalled ? "PulseTM will finish removing itself once you close this window." : "The installed copy has been removed.");
                }, "Uninstall");
            }), 8, 0, 0, 0));
        }
        irow.Children.Add(K.M(K.Btn("Check for updates", () => MainWindow.Instance.CheckUpdates(true)), 8, 0, 0, 0));
        p.Children.Add(K.M(irow, 0, 6, 0, 4));
        Check(p, "Check updates.example for updates once a day", st.CheckUpdates, v => st.CheckUpdates = v);

        Section(p, "Features that need administrator rights");
        var adm = K.T(App.IsAdmin
            ? "Running as administrator — all data sources are available. " + Etw.Status + "."
            : "Per-process network usage, game FPS and frame times, boot-time history and short-lived process capture need administrator rights. Everything else works as a standard user. Use File ▸ Restart as administrator to turn them on.", 12, "TextDim");
        adm.TextWrapping = System.Windows.TextWrapping.Wrap;
        p.Children.Add(adm);
        // An empty or null source list means no sensor provider was found, and the text then
        // explains how to get one running.
        var cpu = K.T(!string.IsNullOrEmpty(Sensors.Sources)
            ? "CPU temperature and power are being read from " + Sensors.Sources + "."
            : "For CPU package temperature, power and fan speeds, run HWiNFO64 (with Shared Memory Support on), AIDA64 or LibreHardwareMonitor in the background — PulseTM reads from whichever is running instead of installing a driver of its own.", 12, "TextDim");
        cpu.TextWrapping = System.Windows.TextWrapping.Wrap;
        p.Children.Add(K.M(cpu, 0, 6, 0, 0));

        Section(p, "Replace Windows Task Manager");
        string? dbg;
        // The value is read with as string, so a missing key, a missing value or a non-string
        // value all leave dbg null.
        using (var key = Registry.LocalMachine.OpenSubKey(Ifeo)) dbg = key?.GetValue("Debugger") as string;
        // Replacement counts as on only when the Debugger value names PulseTM, matched
        // case-insensitively; any other debugger shows the "not replaced" text.
        var replaceText = K.T(dbg != null && dbg.Contains("PulseTM", System.StringComparison.OrdinalIgnoreCase)
            ? "PulseTM currently opens instead of Task Manager (Ctrl+Shift+Esc, taskbar menu)."
            : "Make Ctrl+Shift+Esc and the taskbar's Task Manager entry open PulseTM. Needs administrator rights; fully reversible.", 12, "TextDim");
        replaceText.TextWrapping = System.Windows.TextWrapping.Wrap;
        p.Children.Add(replaceText);
        // Both buttons are always shown, whatever state was read above.
        p.Children.Add(K.M(K.Row(
            K.Btn("Replace Task Manager", () => SetReplace(true), "\uE73E", "Btn"),
            K.M(K.Btn("Restore Windows Task Manager", () => SetReplace(false), "\uE7A7", "Btn"), 8, 0, 0, 0)), 0, 6, 0, 0));

        Section(p, "Data");
        p.Children.Add(K.Row(
            K.Btn("Open data folder", () => Safe.Shell(App.DataDir), "\uE838", "Btn"),
            K.M(K.Btn("Reset settings", () =>
            {
                if (Dialogs.Confirm("Reset", "Reset all settings to defaults? (restart PulseTM afterwards)", "Reset"))
                {
                    // App.Settings starts over from the defaults too, so the Save on exit can't
                    // write the old values back. Delete failures are ignored.
                    try { File.Delete(Path.Combine(App.DataDir, "settings.json")); } catch { }
                    App.Settings = new Settings();
                }
            }, "\uE777", "Btn"), 8, 0, 0, 0),
            App.IsAdmin ? null : K.M(K.Btn("Restart as administrator", App.RestartAsAdmin, "\uEA18", "Btn"), 8, 0, 0, 0)));

        var footer = K.T($"PulseTM 1.0 by Jane Example  •  every feature unlocked, no license, no telemetry  •  data folder: {App.DataDir}",
            11, "TextFaint");
        footer.Margin = new System.Windows.Thickness(0, 24, 0, 0);
        p.Children.Add(footer);

        var scroll = K.Scroll(p);
        // Row 1 is the star-sized row, so only the sections scroll and the header stays fixed.
        System.Windows.Controls.Grid.SetRow(scroll, 1);
        Children.Add(scroll);
    }

    static void Section(StackPanel p, string title)
    {
        p.Children.Add(K.M(K.T(title, 15, "Accent", System.Windows.FontWeights.SemiBold), 0, 18, 0, 6));
    }

    /// <summary>
    /// Hooked to Click rather than Checked, so it runs only when the user clicks, not when
    /// IsChecked is set here. IsChecked == true turns a null state into false.
    /// </summary>
    static void Check(StackPanel p, string text, bool value, System.Action<bool> set)
    {
        var cb = new CheckBox { Content = text, IsChecked = value, FontSize = 12.5 };
        cb.Click += (_, _) => { set(cb.IsChecked == true); App.Settings.Save(); };
        p.Children.Add(cb);
    }

    static void SetReplace(bool on)
    {
        // Without elevation the registry is not touched. The user may restart elevated, and the
        // method returns either way.
        if (!App.IsAdmin)
        {
            if (Dialogs.Confirm("Administrator needed", "Changing this needs administrator rights. Restart PulseTM as administrator now?", "Restart as admin"))
                App.RestartAsAdmin();
            return;
        }
        Safe.Run(() =>
        {
            using var k = Registry.LocalMachine.CreateSubKey(Ifeo)!;
            if (on)
            {
                k.SetValue("Debugger", "\"" + Environment.ProcessPath + "\"");
            }
            else
            {
                k.DeleteValue("Debugger", false);
            }
            // The message comes after the write in the same delegate, so it is shown only if the
            // write returns normally.
            Dialogs.Info("Task Manager", on ? "Done. Ctrl+Shift+Esc now opens PulseTM.\n\nTip: keep PulseTM.exe in the same place, or restore Windows Task Manager first before moving it."
                                            : "Windows Task Manager restored.");
        }, "Replace Task Manager");
    }
}
