/*
 * Supplies shell icons for file paths as frozen WPF images, caching each result by path and size.
 * Missing or empty paths get the shell's generic .exe icon, and any failure falls back to a drawn
 * placeholder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Collections.Generic;

namespace PulseTM.Core;

/// <summary>Real per-file shell icons (the same ones Explorer/Task Manager show).</summary>
public static class Icons
{
    static readonly Dictionary<string, ImageSource> _cache = new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource ForPath(string path, bool large = false)
    {
        // The "|L" suffix keeps small and large icons for one path apart; the ignore-case comparer
        // treats differently cased paths as one entry.
        string key = path + (large ? "|L" : "");
        if (_cache.TryGetValue(key, out var img)) return img;
        img = Load(path, large);
        // Placeholder results are cached too, so a failed path is not retried.
        _cache[key] = img;
        return img;
    }

    static ImageSource Load(string path, bool large)
    {
        try
        {
            var info = new Native.SHFILEINFO();
            uint flags = Native.SHGFI_ICON | (large ? Native.SHGFI_LARGEICON : Native.SHGFI_SMALLICON);
            string target = path;
            if (string.IsNullOrEmpty(target) || !File.Exists(target))
            {
                target = ".exe";
                // With this flag the shell answers from the extension alone, so the ".exe" name
                // needs no file on disk.
                flags |= Native.SHGFI_USEFILEATTRIBUTES;
            }
            Native.SHGetFileInfo(target, Native.FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf(info), flags);
            if (info.hIcon == IntPtr.Zero) return Default();
            var src = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // The bitmap has been copied out of the icon, so the native handle is released here.
            Native.DestroyIcon(info.hIcon);
            src.Freeze();
            return src;
        }
        catch
        {
            return Default();
        }
    }

    static ImageSource? _default;
    static ImageSource Default()
    {
        // Drawn once on first use, then shared by every later failure.
        if (_default != null) return _default;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(70, 120, 200)), null, new Rect(1, 2, 14, 12), 2, 2);
            dc.DrawRectangle(Brushes.White, null, new Rect(3, 5, 10, 7));
        }
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(16, 16, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        _default = rtb;
        return rtb;
    }
}
