/*
 * Shows the app in the notification area with a 16x16 icon, a tooltip of CPU, memory and GPU
 * figures, a context menu and balloon notifications. The icon is seven horizontal bars, lit
 * according to CPU load. Menu and icon actions are passed to the window's dispatcher before they
 * touch WPF objects. The icon is redrawn only when the bar level changes, and each new icon handle
 * replaces and destroys the previous one.
 */
using System;
using System.Drawing;
using System.Windows;
using PulseTM.Core;
using WinForms = System.Windows.Forms;

namespace PulseTM.UI;

public sealed class Tray : IDisposable {
  readonly WinForms.NotifyIcon _icon;
  readonly Window _win;
  nint _lastHicon;
  /// <summary>
  /// -1 matches no real level (0 to 14), so the first Update always redraws.
  /// </summary>
  int _lastLevel = -1;

  public Tray(Window w) {
    _win = w;
    _icon = new WinForms.NotifyIcon { Text="PulseTM", Visible=true };
    var menu = new WinForms.ContextMenuStrip();
    menu.Items.Add("Open PulseTM", null, (_,_)=>Restore());
    menu.Items.Add("Mini overlay", null, (_,_)=>w.Dispatcher.Invoke(MiniWindow.Toggle));
    menu.Items.Add("Start/stop recording", null, (_,_)=>w.Dispatcher.Invoke(() => MainWindow.Instance?.ToggleRecording()));
    menu.Items.Add("-");
    menu.Items.Add("Exit", null, (_,_)=>w.Dispatcher.Invoke(w.Close));
    _icon.ContextMenuStrip = menu;
    _icon.DoubleClick += (_,_)=>Restore();
    // Clicking a balloon restores the window and opens the Alerts page.
    _icon.BalloonTipClicked += (_,_)=>{ Restore(); w.Dispatcher.Invoke(() => MainWindow.Instance?.Go("Alerts")); };
    // Initial icon with every bar dim; _lastLevel stays -1.
    Draw(0, 0);
  }

  void Restore() => _win.Dispatcher.Invoke(() => {
    _win.Show();
    if (_win.WindowState==WindowState.Minimized) _win.WindowState = WindowState.Normal;
    _win.Activate();
  });

  public void Notify(string title, string text, bool warning) {
    try {
      _icon.BalloonTipTitle = title; _icon.BalloonTipText = text;
      _icon.BalloonTipIcon = warning ? WinForms.ToolTipIcon.Warning : WinForms.ToolTipIcon.Info;
      // The balloon is requested for 8000 ms; any exception while showing it is swallowed.
      _icon.ShowBalloonTip(8000);
    } catch { }
  }

  public void Update(Snapshot s) {
    // Maps CPU percent onto 0 to 14, counting NaN as 0; 50% gives 7.
    int level = (int)Math.Round((double.IsNaN(s.Cpu)?0:s.Cpu)/100 * 14);
    _icon.Text = $"PulseTM\nCPU {Fmt.Pct(s.Cpu,1)}  MEM {Fmt.Pct(s.MemPct,0)}\nGPU {Fmt.Pct(s.MainGpu?.Util ?? double.NaN,0)}";
    if (level != _lastLevel) { Draw(level, s.MemPct); _lastLevel = level; }
  }

  void Draw(int level, double mem) {
    try {
      using var bmp = new Bitmap(16, 16);
      using (var g = Graphics.FromImage(bmp)) {
        g.Clear(System.Drawing.Color.FromArgb(255, 8, 12, 16));
        var c = Theme.Current?.Cpu ?? System.Windows.Media.Colors.Lime;
        using var bar = new SolidBrush(System.Drawing.Color.FromArgb(c.R, c.G, c.B));
        using var dim = new SolidBrush(System.Drawing.Color.FromArgb(c.R/5, c.G/5, c.B/5));
        for (int i=0;i<7;i++) {
          // Bars run from y=14 up to y=2; lit=(level+1)/2 turns levels 0 to 14 into 0 to 7 lit
          // bars, so level 7 lights the bottom 4.
          int y = 14 - i*2, lit=(level+1)/2;
          g.FillRectangle(i < lit ? bar : dim, 2, y, 12, 1);
        }
      }
      var h = bmp.GetHicon();
      _icon.Icon = Icon.FromHandle(h);
      // The old handle is destroyed only after the new icon is assigned, so the tray is not left
      // pointing at a destroyed handle.
      if (_lastHicon != nint.Zero) Native.DestroyIcon(_lastHicon);
      _lastHicon = h;
    } catch { }
  }

  public void Dispose() {
    _icon.Visible = false; _icon.Dispose();
    // Releases the last handle made by GetHicon, which Draw has not yet destroyed.
    if (_lastHicon != nint.Zero) Native.DestroyIcon(_lastHicon);
  }
}
