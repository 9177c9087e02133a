/*
 * Holds the app's colour themes. Build turns a theme name into a Palette by starting from dark
 * defaults and overriding them per name; the phosphor themes are derived from one hue and one
 * background. Apply builds the palette and stores it in Current. It then publishes each colour as
 * a frozen brush in the application resources, including the system highlight keys, and raises
 * Changed so listeners repaint. Brush and Pen return frozen drawing objects, cached by their
 * arguments, and Dim and Lerp do colour arithmetic.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace PulseTM.UI;

public static class Theme {
  /// <summary>
  /// Null until Apply has run once; readers such as the tray icon use ?. to cover that case.
  /// </summary>
  public static Palette Current { get; private set; } = null!;
  public static event System.Action? Changed;

  /// <summary>
  /// "Dark" has no case of its own in Build, so it gets the base values unchanged.
  /// </summary>
  public static readonly string[] Names = { "Dark", "Light", "Green", "Amber", "Blue", "Mono", "Classic" };

  private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

  public static Palette Build(string name) {
    // These base values are the dark theme; each case below only overrides fields, so any field a
    // case leaves alone keeps its dark value, and a name with no case yields the dark palette.
    var p = new Palette {
      Name="Dark",
      Bg=C("#1B1C1F"), Panel=C("#222327"), PanelAlt=C("#2A2B30"), Border=C("#3A3C42"),
      Sidebar=C("#1F2023"), NavSel=C("#2F4E86"), NavHover=C("#2C2E33"),
      Text=C("#E8E8EA"), TextDim=C("#9DA2AA"), TextFaint=C("#6B7078"),
      Accent=C("#3A8DFF"), AccentText=C("#FFFFFF"),
      VfdBg=C("#06090C"), VfdText=C("#38D3FF"), Grid=C("#2C3036"), GraphBg=C("#16181B"),
      Cpu=C("#39E14C"), Clock=C("#FF3B30"), Temp=C("#FFA51F"), Gpu=C("#2E9BFF"),
      Mem=C("#B04DFF"), Disk=C("#39E14C"), Net=C("#2E9BFF"), Power=C("#FF4D4D"),
      Kernel=C("#FF4A3D"), Alert=C("#FF4D4D"), Warn=C("#FFB020"), Good=C("#39E14C"),
      Heat=C("#2E8B3A"), Selection=C("#34508A"), Input=C("#15161A")
    };

    switch (name) {
      case "Light":
        // Accent, AccentText, Power, Kernel, Alert, Warn and Good are not reassigned here, so
        // Light shares them with Dark.
        p.IsDark=false; p.Glow=0.25;
        p.Bg=C("#F2F3F5"); p.Panel=C("#FFFFFF"); p.PanelAlt=C("#F6F7F9"); p.Border=C("#D5D8DE");
        p.Sidebar=C("#E9EBEF"); p.NavSel=C("#2F6FD8"); p.NavHover=C("#DDE1E8");
        p.Text=C("#1B1C1F"); p.TextDim=C("#5C626B"); p.TextFaint=C("#8D939C");
        p.VfdBg=C("#0B1218"); p.VfdText=C("#3ED5FF"); p.Grid=C("#E1E4EA"); p.GraphBg=C("#FAFBFC");
        p.Cpu=C("#1FA833"); p.Clock=C("#E0261C"); p.Temp=C("#E08A00"); p.Gpu=C("#1C7FE0");
        p.Mem=C("#8E35D8"); p.Disk=C("#1FA833"); p.Net=C("#1C7FE0"); p.Heat=C("#7FD08A");
        p.Selection=C("#C7DBFF"); p.Input=C("#FFFFFF");
        break;
      case "Green": Phosphor(p,C("#33FF66"),C("#021006")); break;
      case "Amber": Phosphor(p,C("#FFB000"),C("#120A00")); break;
      case "Blue": Phosphor(p,C("#4FC8FF"),C("#020B12")); break;
      // Glow is set after Phosphor, which touches neither Glow nor IsDark.
      case "Mono": Phosphor(p,C("#E6E6E6"),C("#0C0C0C")); p.Glow=0.4; break;
      case "Classic":
        p.IsDark=false; p.Glow=0.3;
        p.Bg=C("#D4D0C8"); p.Panel=C("#D4D0C8"); p.PanelAlt=C("#E4E1DA"); p.Border=C("#808080");
        p.Sidebar=C("#C8C4BC"); p.NavSel=C("#000080"); p.NavHover=C("#BEBAB2");
        p.Text=C("#000000"); p.TextDim=C("#404040"); p.TextFaint=C("#606060");
        p.Accent=C("#000080"); p.VfdBg=C("#000000"); p.VfdText=C("#00FF00");
        p.Grid=C("#008040"); p.GraphBg=C("#000000");
        p.Cpu=p.Clock=p.Temp=p.Gpu=p.Disk=p.Net=C("#00FF00");
        p.Mem=C("#FFFF00"); p.Kernel=C("#FF0000"); p.Heat=C("#B8B4AC");
        p.Selection=C("#0A246A"); p.Input=C("#FFFFFF");
        break;
    }
    // Name is taken from the argument after the switch, so a name with no case is kept as given
    // even though the colours are the dark defaults.
    p.Name = name;
    return p;
  }

  /// <summary>
  /// Derives almost every field as a blend between one hue and one background, giving a
  /// single-colour theme.
  /// </summary>
  private static void Phosphor(Palette p, Color hue, Color bg) {
    // Linear blend per channel, where k=0 gives bg and k=1 gives hue; for Amber's red channel,
    // Mix(0.28) is 18 + (255-18)*0.28 = 84.36, truncated to 84.
    Color Mix(double k) => Color.FromRgb(
      (byte)(bg.R + (hue.R - bg.R) * k), (byte)(bg.G + (hue.G - bg.G) * k), (byte)(bg.B + (hue.B - bg.B) * k));
    p.Bg=bg; p.Panel=Mix(0.05); p.PanelAlt=Mix(0.09); p.Border=Mix(0.28);
    p.Sidebar=Mix(0.03); p.NavSel=Mix(0.30); p.NavHover=Mix(0.12);
    p.Text=hue; p.TextDim=Mix(0.62); p.TextFaint=Mix(0.4);
    p.Accent=hue; p.AccentText=bg;
    // Halves each background channel, so the VFD area is darker than Bg.
    p.VfdBg=Color.FromRgb((byte)(bg.R/2),(byte)(bg.G/2),(byte)(bg.B/2)); p.VfdText=hue;
    p.Grid=Mix(0.14); p.GraphBg=Mix(0.02);
    p.Cpu=p.Clock=p.Gpu=p.Mem=p.Disk=p.Net=hue; p.Temp=Mix(0.75); p.Kernel=Mix(0.55);
    p.Power=hue; p.Heat=Mix(0.22); p.Selection=Mix(0.25); p.Input=Mix(0.02);
    p.Alert=hue; p.Warn=Mix(0.8); p.Good=hue;
  }

  public static FontFamily TitleFont = new("Segoe UI");
  public static FontFamily VfdFont  = new("Consolas");
  public static FontFamily UiFont   = new("Segoe UI");
  public static FontFamily IconFont = new("Segoe MDL2 Assets");

  /// <summary>Apply a palette by name and repaint anything listening on Changed.</summary>
  public static void Apply(string name) {
    var pal = Build(name);
    // Current is set before the resources are written and before Changed fires, so handlers read
    // the new palette.
    Current = pal;
    var res = Application.Current.Resources;
    // Each call creates a new frozen brush and replaces the value under that resource key, so
    // later lookups of the key find the new colour.
    void B(string k, Color c) { var br = new SolidColorBrush(c); br.Freeze(); res[k] = br; }
    B("Bg",pal.Bg); B("Panel",pal.Panel); B("PanelAlt",pal.PanelAlt); B("Border",pal.Border);
    B("Sidebar",pal.Sidebar); B("NavSel",pal.NavSel); B("NavHover",pal.NavHover);
    B("Text",pal.Text); B("TextDim",pal.TextDim); B("TextFaint",pal.TextFaint);
    B("Accent",pal.Accent); B("AccentText",pal.AccentText);
    B("VfdBg",pal.VfdBg); B("VfdText",pal.VfdText); B("Grid",pal.Grid);
    B("Selection",pal.Selection); B("Input",pal.Input); B("Heat",pal.Heat);
    B("Alert",pal.Alert); B("Good",pal.Good); B("Warn",pal.Warn);
    B("Cpu",pal.Cpu); B("Mem",pal.Mem); B("Gpu",pal.Gpu); B("Disk",pal.Disk); B("Net",pal.Net); B("Temp",pal.Temp);
    B("Clock",pal.Clock); B("Power",pal.Power);
    // Wire the system highlight so grids/lists pick up the theme
    res[SystemColors.HighlightBrushKey] = Brush(pal.Selection);
    res[SystemColors.InactiveSelectionHighlightBrushKey] = Brush(pal.Selection);
    res[SystemColors.HighlightTextBrushKey] = Brush(pal.Text);
    res[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brush(pal.Text);
    B("NavSelText", pal.Name=="Classic" ? Colors.White : (pal.IsDark ? Colors.White : Colors.White));
    // Raised last, after every resource key has been written.
    Changed?.Invoke();
  }

  /// <summary>
  /// Keyed by colour and alpha multiplier, plus thickness for pens; each cache is emptied in full
  /// once it holds more than 4000 entries, then refills on demand.
  /// </summary>
  static readonly Dictionary<(Color,double),SolidColorBrush> _brushCache = new();
  static readonly Dictionary<(Color,double,double),Pen> _penCache = new();

  /// <summary>Frozen brush for a color, with optional opacity multiplier.</summary>
  public static SolidColorBrush Brush(Color c, double alpha=1) {
    if (_brushCache.TryGetValue((c,alpha),out var br)) return br;
    // alpha scales the colour's own alpha: an opaque colour with alpha 0.5 gives 255*0.5 = 127.5,
    // stored as 127.
    br = new SolidColorBrush(Color.FromArgb((byte)(c.A*alpha), c.R, c.G, c.B));
    br.Freeze(); if (_brushCache.Count>4000) _brushCache.Clear(); _brushCache[(c,alpha)] = br; return br;
  }

  /// <summary>Frozen pen for a color and thickness, with optional opacity multiplier.</summary>
  public static Pen Pen(Color c, double thick, double alpha=1) {
    if (_penCache.TryGetValue((c,thick,alpha),out var p)) return p;
    // The pen's brush comes from Brush, so pens with the same colour and alpha share one cached
    // brush.
    p = new Pen(Brush(c, alpha), thick) { LineJoin=PenLineJoin.Round, StartLineCap=PenLineCap.Round, EndLineCap=PenLineCap.Round };
    p.Freeze(); if (_penCache.Count>4000) _penCache.Clear(); _penCache[(c,thick,alpha)] = p; return p;
  }

  /// <summary>
  /// Scales RGB by k and keeps alpha; k=0.5 turns a channel of 200 into 100.
  /// </summary>
  public static Color Dim(Color c, double k) => Color.FromArgb(c.A, (byte)(c.R*k), (byte)(c.G*k), (byte)(c.B*k));
  public static Color Lerp(Color a, Color b, double t) {
    // t is clamped to [0,1], so each channel of the result stays between those of a and b.
    t = System.Math.Max(0,System.Math.Min(1,t));
    return Color.FromArgb((byte)(a.A+(b.A-a.A)*t),(byte)(a.R+(b.R-a.R)*t),(byte)(a.G+(b.G-a.G)*t),(byte)(a.B+(b.B-a.B)*t));
  }
}
