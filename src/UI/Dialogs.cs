/*
 * Each public entry point calls Show with fixed button text and an accent resource key, and Input
 * adds its own TextBox as extra content between the message and the buttons. Show builds the
 * window in code, shows it modally and turns the result into a bool, which is true only when OK
 * was pressed. The main window owns the dialog only once it has loaded; before that, the dialog is
 * centred on the screen and keeps the default title bar.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PulseTM.UI;

/// <summary>Themed message, confirm and input boxes, owned by the main window.</summary>
public static class Dialogs
{
    public static void Error(string text) => Show("PulseTM", text, "OK", null, "Alert");
    public static void Info(string title, string text) => Show(title, text, "OK", null, "Accent");
    /// <summary>
    /// True only for OK; Cancel, Esc or the close box all count as a refusal.
    /// </summary>
    public static bool Confirm(string title, string text, string okText) => Show(title, text, okText, "Cancel", "Accent");

    /// <summary>The text typed, or null when cancelled.</summary>
    public static string? Input(string title, string prompt, string initial)
    {
        var box = new TextBox { Text = initial, Height = 30, Margin = new Thickness(0, 10, 0, 0) };
        // Focus and selection wait for Loaded because the box has no live visual tree until
        // ShowDialog runs, and selecting all lets the first keystroke replace the initial text.
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        // The TextBox still holds its text after the window closes, so it can be read once
        // ShowDialog has returned.
        return Show(title, prompt, "OK", "Cancel", "Accent", box) ? box.Text : null;
    }

    static bool Show(string title, string text, string ok, string? cancel, string accent, UIElement? extra = null)
    {
        var msg = K.T(text, 12.5);
        msg.TextWrapping = TextWrapping.Wrap; msg.TextTrimming = TextTrimming.None;
        var head = K.T(title, 15, accent, FontWeights.SemiBold);
        head.Margin = new Thickness(0, 0, 0, 10);
        var w = new Window
        {
            Title = title, SizeToContent = SizeToContent.Height, Width = 440, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, FontFamily = Theme.UiFont,
        };
        // Owned by the main window once it is shown, so the box stays in front of it and centred.
        var owner = MainWindow.Instance;
        if (owner is { IsLoaded: true })
        {
            w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            w.SourceInitialized += (_, _) => Core.Native.UseDarkTitleBar(new System.Windows.Interop.WindowInteropHelper(w).Handle, Theme.Current.IsDark);
        }
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.SetResourceReference(Window.BackgroundProperty, "Bg");
        // Setting DialogResult on a window opened by ShowDialog closes it and makes ShowDialog
        // return that value.
        var okBtn = K.Btn(ok, () => w.DialogResult = true, style: "AccentBtn");
        // IsDefault lets Enter press OK from anywhere in the dialog, including the Input text box.
        okBtn.IsDefault = true; okBtn.MinWidth = 80;
        var buttons = K.Row(okBtn);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(0, 18, 0, 0);
        if (cancel != null)
        {
            var c = K.Btn(cancel, () => w.DialogResult = false);
            // IsCancel makes Esc set DialogResult to false and close the window.
            c.IsCancel = true; c.MinWidth = 80; c.Margin = new Thickness(8, 0, 0, 0);
            buttons.Children.Add(c);
        }
        // Esc closes a plain message too, where no Cancel button takes it.
        else w.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
        w.Content = K.Col(head, msg, extra, buttons).M(20, 16, 20, 16);
        // ShowDialog returns a nullable bool, which is null when the close box or the Esc handler
        // closes the window, so comparing with true turns both into false.
        return w.ShowDialog() == true;
    }
}
