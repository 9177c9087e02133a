/*
 * Runs UI actions and shell launches so that an exception becomes an error dialog rather than a
 * crash; Run also logs the full exception.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PulseTM.Core;

public static class Safe
{
    public static void Run(Action a, string? what = null)
    {
        try { a(); }
        catch (Exception ex) { App.Log((what ?? "Action") + ": " + ex); UI.Dialogs.Error((what ?? "Action failed") + "\n\n" + ex.Message); }
    }

    public static void Shell(string file, string? args = null)
    {
        try { Process.Start(new ProcessStartInfo(file, args ?? "") { UseShellExecute = true }); }
        catch (Exception ex) { UI.Dialogs.Error(ex.Message); }
    }
}
