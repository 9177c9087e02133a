using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;

namespace PulseTM.Core;

/// <summary>
/// Disk usage analysis: what takes the space, and which files are the biggest.
/// One pass over the drive using FileSystemEntry (inaccessible folders are skipped),
/// so it is fast enough to run on demand.
/// </summary>
public static class DiskScan
{
    private static readonly EnumerationOptions Opts = new()
    {
        IgnoreInaccessible = true, RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.ReparsePoint, ReturnSpecialDirectories = false,
    };

    public sealed class Node
    {
        public string Name, Path;
        public long Size, Files, Folders;     // Folders = subfolders beneath this one
        public Node? Parent;
        public bool Denied;                   // could not be read
        public List<Node> Children = new();
    }

    public sealed class FileHit
    {
        public string Name { get; set; }
        public string Folder { get; set; }
        public string Ext { get; set; }
        public long Size { get; set; }
        public DateTime Modified { get; set; }
        public string SizeText => Fmt.Bytes(Size, 1);
        public string ModText => Modified.ToString("yyyy-MM-dd");
    }

    public sealed class Result
    {
        public Node Root;
        public long Files, Folders, Denied;
        public TimeSpan Elapsed;
        public List<FileHit> Largest = new();                 // top N files overall
        public Dictionary<string, (long Size, long Count)> ByExt = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Total size of a folder (a quick recursive sum, for the folder picker).</summary>
    public static double FolderSize(string path, CancellationToken tok)
    {
        long total = 0;
        try
        {
            var e = new FileSystemEnumerable<long>(path,
                (ref FileSystemEntry en) => en.Length,
                new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true,
                    AttributesToSkip = FileAttributes.ReparsePoint })
            { ShouldIncludePredicate = (ref FileSystemEntry en) => !en.IsDirectory };
            // Cancellation is checked after each file is added, so a cancelled call returns a
            // partial total rather than zero.
            foreach (var len in e) { total += len; if (tok.IsCancellationRequested) break; }
        }
        catch { }
        return total;
    }

    /// <summary>
    /// Scan <paramref name="root"/>: build the folder tree with sizes, tally every
    /// file's extension, and keep the <paramref name="keepLargest"/> biggest files.
    /// <paramref name="progress"/> is called every ~2000 files with counts + the current path.
    /// </summary>
    public static Result Scan(string root, Action<long,long,string>? progress, CancellationToken tok, int keepLargest = 500)
    {
        var sw = Stopwatch.StartNew();
        var res = new Result();
        var heap = new PriorityQueue<FileHit, long>();   // min-heap: keeps the biggest N
        var rootNode = new Node { Name = root, Path = root };
        res.Root = rootNode;
        long lastReport = 0;

        void Walk(Node node)
        {
            if (tok.IsCancellationRequested) return;
            List<string> subdirs = new();
            try
            {
                var en = new FileSystemEnumerable<(string Name, bool Dir, long Len, DateTime Mod)>(
                    node.Path,
                    (ref FileSystemEntry e) => (e.FileName.ToString(), e.IsDirectory, e.Length, e.LastWriteTimeUtc.UtcDateTime),
                    Opts);
                foreach (var (name, isDir, len, mod) in en)
                {
                    // Subfolders are collected and walked only after the enumerator is done, so
                    // only one directory handle is open at each level of recursion.
                    if (isDir) { subdirs.Add(name); continue; }
                    node.Size += len; node.Files++; res.Files++;
                    string ext = Path.GetExtension(name); if (string.IsNullOrEmpty(ext)) ext = "(none)";
                    // A missing extension gives a default tuple of (0, 0), so the first file of a
                    // type starts its count from zero. Extensions are grouped case-insensitively.
                    res.ByExt.TryGetValue(ext, out var ex); res.ByExt[ext] = (ex.Size + len, ex.Count + 1);
                    // Once the heap holds keepLargest files, a new file must be strictly larger
                    // than the smallest one kept. A tie in size keeps the earlier file.
                    if (heap.Count < keepLargest || len > TryPeekPriority(heap, out var minKept))
                    {
                        heap.Enqueue(new FileHit { Name = name, Folder = node.Path, Size = len,
                            Modified = mod.ToLocalTime(), Ext = ext }, len);
                        // Enqueuing before dequeuing lets the heap hold one extra item briefly,
                        // and then the smallest is dropped, so the count stays at keepLargest.
                        if (heap.Count > keepLargest) heap.Dequeue();
                    }
                    // Progress is reported when more than 2000 files have passed since the last
                    // report, and only from within a folder that contains files.
                    if (res.Files - lastReport > 2000) { lastReport = res.Files; progress?.Invoke(res.Files, res.Folders, node.Path); }
                }
            }
            catch (UnauthorizedAccessException) { node.Denied = true; res.Denied++; }
            catch (Exception) { node.Denied = true; res.Denied++; }

            foreach (var sub in subdirs)
            {
                var child = new Node { Name = sub, Path = Path.Combine(node.Path, sub), Parent = node };
                node.Children.Add(child); res.Folders++;
                Walk(child);
                // sum the child's whole subtree into this node as we come back up
                node.Size += child.Size; node.Files += child.Files; node.Folders += 1 + child.Folders;
                if (tok.IsCancellationRequested) return;
            }
        }
        Walk(rootNode);

        var top = new List<FileHit>();
        while (heap.Count > 0) top.Add(heap.Dequeue());
        // The min-heap dequeues smallest first, and reversing gives a list ordered largest first.
        top.Reverse();
        res.Largest = top;
        res.Elapsed = sw.Elapsed;
        return res;
    }

    // Small helper: the priority (size) of the smallest item kept, or 0 when empty.
    private static long TryPeekPriority(this PriorityQueue<FileHit, long> q, out long p)
    {
        // The out value is only the priority of the smallest item kept. An empty heap returns 0,
        // but the heap is never empty by then, since the first check needs Count to have reached
        // keepLargest.
        if (q.TryPeek(out _, out p)) return p;   // p = the key (size) of the smallest item kept
        p = 0; return 0;
    }
}
