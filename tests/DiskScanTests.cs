/*
 * Checks DiskScan against a temporary tree of four files totalling 460 bytes: a.txt (100) at the
 * root, b.bin (300) and d.TXT (10) in sub, and c (50) in sub/deep. The constructor builds the tree
 * under a unique folder, and Dispose deletes it after each test.
 */
using PulseTM.Core;
using Xunit;

namespace PulseTM.Tests;

public sealed class DiskScanTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "pulsetm-scan-" + Guid.NewGuid().ToString("N"));

    public DiskScanTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "sub", "deep"));
        File.WriteAllBytes(Path.Combine(_root, "a.txt"), new byte[100]);
        File.WriteAllBytes(Path.Combine(_root, "sub", "b.bin"), new byte[300]);
        File.WriteAllBytes(Path.Combine(_root, "sub", "d.TXT"), new byte[10]);
        File.WriteAllBytes(Path.Combine(_root, "sub", "deep", "c"), new byte[50]);
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void ScanRollsSizesUpAndKeepsTheLargestFirst()
    {
        var r = DiskScan.Scan(_root, null, CancellationToken.None);
        // The size is 100 + 300 + 10 + 50 = 460. Folders counts both sub and sub/deep, so nested
        // folders are included.
        Assert.Equal(460, r.Root.Size);
        Assert.Equal(4, r.Root.Files);
        Assert.Equal(2, r.Root.Folders);
        var sub = Assert.Single(r.Root.Children);
        // sub holds 300 + 10 + 50 = 360 bytes and one folder, deep.
        Assert.Equal(360, sub.Size);
        Assert.Equal(1, sub.Folders);
        // Largest is ordered by size: 300, 100, 50, 10.
        Assert.Equal(new[] { "b.bin", "a.txt", "c", "d.TXT" }, r.Largest.Select(f => f.Name));
        Assert.Equal(4, r.Files);
    }

    [Fact]
    public void LargestIsCappedAndTypesGroupIgnoringCase()
    {
        var r = DiskScan.Scan(_root, null, CancellationToken.None, keepLargest: 2);
        Assert.Equal(new[] { "b.bin", "a.txt" }, r.Largest.Select(f => f.Name));
        // .txt and .TXT group together as 100 + 10 bytes over 2 files. A file with no extension
        // goes under (none).
        Assert.Equal((110L, 2L), r.ByExt[".txt"]);
        Assert.Equal((50L, 1L), r.ByExt["(none)"]);
    }

    [Fact]
    public void CancelledScanStopsAndFolderSizeSumsFiles()
    {
        var cts = new CancellationTokenSource(); cts.Cancel();
        // A token cancelled before the scan starts gives a root of size 0.
        Assert.Equal(0, DiskScan.Scan(_root, null, cts.Token).Root.Size);
        Assert.Equal(460, DiskScan.FolderSize(_root, CancellationToken.None));
    }
}
