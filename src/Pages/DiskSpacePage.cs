using PulseTM.Core;
using PulseTM.UI;

namespace PulseTM.Pages;

/// <summary>
/// What takes the space on a drive or in a folder: the folder tree largest first, the biggest files
/// and the space by file type, from one DiskScan pass.
/// </summary>
public sealed class DiskSpacePage : PageBase
{
    const int MaxChildren = 300;   // a folder with thousands of subfolders shows its largest ones and a summary row

    readonly WrapPanel _targets = new() { Margin = new Thickness(0, 0, 0, 8) };
    readonly Button _scan, _cancel;
    readonly TextBlock _status = K.T("Pick a drive or a folder, then Scan.", 11, "TextDim"),
                       _size = V(), _files = V(), _folders = V(), _denied = V(), _time = V();
    readonly TreeView _tree = new();
    readonly DataGrid _largest = new(), _types = new();
    RadioButton? _folderChip;
    string? _target;
    bool _drivesLoaded;
    CancellationTokenSource? _cts, _sizeCts;

    static TextBlock V() => K.T("—", 17);

    public DiskSpacePage()
    {
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });

        _scan = K.Btn("Scan", StartScan, "\uE721", "AccentBtn");
        _cancel = K.Btn("Cancel", () => _cts?.Cancel(), "\uE711");
        _cancel.IsEnabled = false;
        Children.Add(K.Header("\uEDA2", "Disk Space", K.Btn("Folder…", PickFolder, "\uE8B7"), _scan, _cancel));

        Grid.SetRow(_targets, 1); Children.Add(_targets);

        _status.TextWrapping = TextWrapping.Wrap;
        var top = K.Col(_status, PowerPage.FigureRow(("Scanned size", _size), ("Files", _files), ("Folders", _folders), ("Unreadable folders", _denied), ("Time taken", _time)));
        Grid.SetRow(top, 2); Children.Add(top);

        _tree.SetResourceReference(Control.BackgroundProperty, "Panel");
        _tree.SetResourceReference(Control.BorderBrushProperty, "Border");
        // Children are built only as a folder is expanded, so a drive's whole tree never becomes controls at once.
        _tree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler((_, e) => { if (e.OriginalSource is TreeViewItem it) Fill(it); }));

        _largest.Columns.Add(K.GC("Name", "Name", 220));
        _largest.Columns.Add(K.GC("Folder", "Folder", 340));
        var size = K.GC("Size", "SizeText", 85, true); size.SortMemberPath = "Size"; _largest.Columns.Add(size);
        _largest.Columns.Add(K.GC("Modified", "ModText", 85));
        _largest.Columns.Add(K.GC("Type", "Ext", 70));

        _types.Columns.Add(K.GC("Type", "Ext", 110));
        var tsize = K.GC("Size", "SizeText", 90, true); tsize.SortMemberPath = "Size"; _types.Columns.Add(tsize);
        _types.Columns.Add(K.GC("Files", "Count", 80, true, "{0:N0}"));
        _types.Columns.Add(K.GC("Share", "Share", 70, true, "{0:0.0}%"));

        var right = new Grid();
        right.RowDefinitions.Add(new() { Height = new GridLength(2, GridUnitType.Star) });
        right.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        var types = Titled("Space by file type", _types); types.Margin = new Thickness(0, 10, 0, 0);
        Grid.SetRow(types, 1);
        right.Children.Add(Titled("Largest files", _largest)); right.Children.Add(types);

        var main = new Grid();
        main.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        main.ColumnDefinitions.Add(new() { Width = new GridLength(1.3, GridUnitType.Star) });
        var left = Titled("Folders, largest first", _tree); left.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(right, 1);
        main.Children.Add(left); main.Children.Add(right);
        Grid.SetRow(main, 3); Children.Add(main);
    }

    static Grid Titled(string title, UIElement content)
    {
        var g = new Grid();
        g.RowDefinitions.Add(new() { Height = GridLength.Auto });
        g.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(K.T(title, 13, "TextDim").M(0, 0, 0, 4));
        Grid.SetRow(content, 1); g.Children.Add(content);
        return g;
    }

    public override void OnShown() { if (!_drivesLoaded) LoadDrives(); }
    /// <summary>F5 rereads the drives, so their free space is current.</summary>
    public override void OnRefresh() => LoadDrives();

    void LoadDrives()
    {
        _drivesLoaded = true;
        // Off the UI thread: asking a disconnected network drive whether it is ready can take seconds.
        Task.Run(() =>
        {
            var list = new List<(string root, string text)>();
            foreach (var d in DriveInfo.GetDrives())
                try { if (d.IsReady) list.Add((d.Name, $"{d.Name.TrimEnd('\\')}  {d.VolumeLabel}   {Fmt.Bytes(d.AvailableFreeSpace)} free of {Fmt.Bytes(d.TotalSize)}")); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }   // went away since the listing
            return list;
        }).ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            foreach (var c in _targets.Children.OfType<RadioButton>().Where(c => c != _folderChip).ToList()) _targets.Children.Remove(c);
            _target ??= Path.GetPathRoot(Environment.SystemDirectory);
            int i = 0;
            foreach (var (root, text) in t.Result)
                _targets.Children.Insert(i++, K.M(K.Chip(text, "dstarget", string.Equals(root, _target, StringComparison.OrdinalIgnoreCase), () => _target = root), 0, 0, 6, 6));
        }));
    }

    void PickFolder()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder to scan" };
        if (dlg.ShowDialog() != true) return;
        var path = dlg.FolderName;
        // One chip for the picked folder, replaced by the next pick; its total comes from a quick
        // sum, which a scan or the next pick cancels.
        _sizeCts?.Cancel();
        var cts = _sizeCts = new CancellationTokenSource();
        if (_folderChip != null) _targets.Children.Remove(_folderChip);
        var chip = _folderChip = K.M(K.Chip(path + "   measuring…", "dstarget", false, () => _target = path), 0, 0, 6, 6);
        _targets.Children.Add(chip);
        chip.IsChecked = true;
        Task.Run(() => DiskScan.FolderSize(path, cts.Token)).ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            chip.Content = cts.IsCancellationRequested ? path : $"{path}   {Fmt.Bytes(t.Result)}";
            if (_sizeCts == cts) _sizeCts = null;
            cts.Dispose();
        }));
    }

    void StartScan()
    {
        if (_cts != null || _target == null) return;
        _sizeCts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        var root = _target;
        _scan.IsEnabled = false; _cancel.IsEnabled = true;
        _status.Text = $"Scanning {root}…";
        // Progress and the result are posted in order to the Dispatcher, so no late progress
        // overwrites the summary.
        Task.Run(() => DiskScan.Scan(root, (files, folders, path) => Dispatcher.BeginInvoke(() =>
                { _status.Text = $"Scanning {root}…   {files:N0} files, {folders:N0} folders   {path}"; }), cts.Token))
            .ContinueWith(t => Dispatcher.BeginInvoke(() => Done(t, root, cts)));
    }

    void Done(Task<DiskScan.Result> t, string root, CancellationTokenSource cts)
    {
        bool cancelled = cts.IsCancellationRequested;
        cts.Dispose(); _cts = null;
        _scan.IsEnabled = true; _cancel.IsEnabled = false;
        // Scan itself marks unreadable folders; a fault here is something else.
        if (t.IsFaulted) { App.Log("Disk scan: " + t.Exception); _status.Text = $"The scan of {root} failed: {t.Exception?.GetBaseException().Message}"; return; }

        var r = t.Result;
        long total = r.Root.Size;
        _size.Text = Fmt.Bytes(total);
        _files.Text = r.Files.ToString("N0");
        _folders.Text = r.Folders.ToString("N0");
        _denied.Text = r.Denied.ToString("N0");
        _denied.SetResourceReference(TextBlock.ForegroundProperty, r.Denied > 0 ? "Warn" : "Text");
        _time.Text = r.Elapsed.TotalSeconds < 60 ? $"{r.Elapsed.TotalSeconds:0.0} s" : r.Elapsed.ToString(@"h\:mm\:ss");
        _status.Text = (cancelled ? "Cancelled: the figures cover only what was scanned.   " : "") + $"{root}, scanned at {DateTime.Now:HH:mm}."
            + (r.Denied > 0 ? $"   {r.Denied:N0} folders could not be read (marked in the tree); run as administrator to include more." : "");

        _tree.Items.Clear();
        var top = Item(r.Root, total);
        _tree.Items.Add(top);
        Fill(top); top.IsExpanded = true;
        _largest.ItemsSource = r.Largest;
        _types.ItemsSource = r.ByExt.OrderByDescending(kv => kv.Value.Size)
            .Select(kv => new { Ext = kv.Key, kv.Value.Size, SizeText = Fmt.Bytes(kv.Value.Size, 1), kv.Value.Count, Share = total > 0 ? 100.0 * kv.Value.Size / total : 0 })
            .ToList();
    }

    static TreeViewItem Item(DiskScan.Node n, long parentSize)
    {
        double share = parentSize > 0 ? (double)n.Size / parentSize : 0;
        var header = K.Row(
            new HSegBar { ColorOf = p => p.Disk, Value = share, Width = 56, Height = 10, SegW = 4, Gap = 1.5 },
            K.T(n.Name, 12, n.Denied ? "Alert" : "Text").M(8, 0, 10, 0),
            K.T($"{Fmt.Bytes(n.Size)}   {share * 100:0}%   {n.Files:N0} files", 11.5, "TextDim"),
            n.Denied ? K.T("   access denied", 11.5, "Alert") : null);
        var it = new TreeViewItem { Header = header, Tag = n };
        // A placeholder gives the item its expander until Fill replaces it with the real children.
        if (n.Children.Count > 0) it.Items.Add(Placeholder);
        return it;
    }
    static readonly object Placeholder = new();

    static void Fill(TreeViewItem it)
    {
        if (it.Items.Count != 1 || it.Items[0] != Placeholder || it.Tag is not DiskScan.Node n) return;
        it.Items.Clear();
        var kids = n.Children.OrderByDescending(c => c.Size).ToList();
        foreach (var c in kids.Take(MaxChildren)) it.Items.Add(Item(c, n.Size));
        if (kids.Count > MaxChildren)
        {
            var rest = kids.Skip(MaxChildren).ToList();
            it.Items.Add(new TreeViewItem { Header = K.T($"… {rest.Count:N0} smaller folders   {Fmt.Bytes(rest.Sum(c => c.Size))}", 11.5, "TextFaint") });
        }
    }
}
