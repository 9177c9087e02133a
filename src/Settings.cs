/*
 * Holds the user's preferences as properties with built-in defaults. Load reads settings.json in
 * App.DataDir and returns defaults if the file is missing, unreadable or "null". Save writes
 * indented JSON and ignores write errors. App.DataDir must be set before either call.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PulseTM;

public sealed class Settings
{
    public string Theme { get; set; } = "Dark";
    public bool AlwaysOnTop { get; set; }
    public double Interval { get; set; } = 1.0;
    public bool Fahrenheit { get; set; }
    public bool IncludeSelf { get; set; } = true;
    public bool ShowKernel { get; set; } = true;
    public bool MinimizeToTray { get; set; }
    public bool ConfirmEndTask { get; set; } = true;
    public string StartPage { get; set; } = "Summary";
    public double Width { get; set; } = 1280;
    public double Height { get; set; } = 820;
    public double Left { get; set; } = double.NaN;
    public double Top { get; set; } = double.NaN;
    public bool Maximized { get; set; }
    public int RecorderBufferMinutes { get; set; } = 10;
    public string ProcessView { get; set; } = "Grouped";
    public bool Glow { get; set; } = true;
    public DateTime LastUpdateCheck { get; set; } = DateTime.MinValue;
    public bool CheckUpdates { get; set; } = true;

    /// <summary>
    /// The path is recomputed on each use from App.DataDir.
    /// </summary>
    static string FilePath => Path.Combine(App.DataDir, "settings.json");

    // Left and Top stay NaN until the window is placed, and JSON has no NaN number, so both ways
    // write and read it as the string "NaN".
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json) ?? new Settings();
        }
        catch { }
        return new Settings();
    }

    public void Save()
    {
        // A failed write is dropped silently, so changes from this session are lost.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json)); }
        catch { }
    }
}
