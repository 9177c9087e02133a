/*
 * Decides whether executables are digitally signed and scores running processes for suspicious
 * traits. GetSignature hands back a shared SigInfo straight away and queues the path for one
 * background thread. That thread runs WinVerifyTrust on the file and, when no embedded signature
 * is found, on the system catalog that lists the file's hash; it then marks the entry done and
 * raises Verified. Assess reads that cached entry together with path location, process name and
 * parent name, and builds a RiskInfo whose level only rises as flags are added.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PulseTM.UI;

namespace PulseTM.Core;

/// <summary>
/// Shared between the worker thread, which fills it in, and callers that poll it; Trusted is only
/// ever set to true, and Done turns true after Verify returns or throws.
/// </summary>
public sealed class SigInfo
{
    public bool Trusted;
    public bool Done;
    public string Status = "Checking…";
    public string Signer = "";
}

/// <summary>
/// Verdict built by Assess: Level holds the highest level flagged so far, and Reasons keeps every
/// flag in the order it was raised.
/// </summary>
public sealed class RiskInfo
{
    public int Level; // 0 none, 1 note, 2 suspicious, 3 high
    public List<string> Reasons = new();
    /// <summary>
    /// Any level of 3 or more maps to "High", so a level above 3 still reads as High.
    /// </summary>
    public string Label => Level switch { 0 => "", 1 => "Note", 2 => "Suspicious", _ => "High" };
    public string Text => string.Join("; ", Reasons);
}

public static class Security
{
    /// <summary>
    /// Cache of results keyed by path, ignoring case, so "C:\A.exe" and "c:\a.exe" share one entry;
    /// nothing in this class removes entries, so each path is verified at most once per run.
    /// </summary>
    static readonly ConcurrentDictionary<string, SigInfo> _sigs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unbounded queue of paths waiting for the worker; a path is only added by the caller whose
    /// TryAdd created its cache entry.
    /// </summary>
    static readonly BlockingCollection<string> _queue = new(new ConcurrentQueue<string>());
    static Thread? _worker;

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(nint hwnd, ref Guid action, nint data);

    // Catalog- (".cat-") signed system files have no embedded signature, so WinVerifyTrust on the file
    // itself reports "no signature" — these APIs find and check the catalog that covers the hash instead.
    [DllImport("wintrust.dll", SetLastError = true)]
    static extern bool CryptCATAdminAcquireContext2(out nint hCatAdmin, nint subsystem,
        [MarshalAs(UnmanagedType.LPWStr)] string? hashAlg, nint policy, uint flags);
    [DllImport("wintrust.dll", SetLastError = true)]
    static extern bool CryptCATAdminCalcHashFromFileHandle2(nint hCatAdmin, nint hFile, ref uint cbHash, byte[]? hash, uint flags);
    [DllImport("wintrust.dll", SetLastError = true)]
    static extern nint CryptCATAdminEnumCatalogFromHash(nint hCatAdmin, byte[] hash, uint cbHash, uint flags, nint prev);

    /// <summary>
    /// Fixed 260-character buffer, so the catalog path comes back inline rather than through a
    /// pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CATALOG_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile;
    }
    [DllImport("wintrust.dll", SetLastError = true)]
    static extern bool CryptCATCatalogInfoFromContext(nint hCatInfo, ref CATALOG_INFO info, uint flags);
    [DllImport("wintrust.dll")]
    static extern bool CryptCATAdminReleaseCatalogContext(nint hCatAdmin, nint hCatInfo, uint flags);
    [DllImport("wintrust.dll")]
    static extern bool CryptCATAdminReleaseContext(nint hCatAdmin, uint flags);

    /// <summary>
    /// Raised on the worker thread with the path just finished; listeners read the result through
    /// GetSignature, which now returns the completed entry.
    /// </summary>
    public static event Action<string>? Verified;

    /// <summary>
    /// Never blocks: a first call returns an entry with Done false and status "Checking…", and
    /// callers see the verdict on a later call or after Verified fires.
    /// </summary>
    public static SigInfo GetSignature(string path)
    {
        // This result is not cached, so each empty path gets its own finished entry.
        if (string.IsNullOrEmpty(path)) return new SigInfo { Status = "No path", Done = true };
        if (_sigs.TryGetValue(path, out var s)) return s;

        s = new SigInfo();
        // When two threads race on the same new path, only the TryAdd winner queues it; the loser
        // falls through to return the winner's entry.
        if (_sigs.TryAdd(path, s))
        {
            if (_worker is null)
            {
                _worker = new Thread(Work) { IsBackground = true, Name = "Signature checker", Priority = ThreadPriority.BelowNormal };
                _worker.Start();
            }
            _queue.Add(path);
        }
        // Reads from the dictionary rather than returning s, so a caller that lost the TryAdd race
        // still gets the shared instance.
        return _sigs[path];
    }

    /// <summary>
    /// Runs for the life of the process, blocking in GetConsumingEnumerable while the queue is
    /// empty, and verifies one path at a time.
    /// </summary>
    static void Work()
    {
        foreach (var path in _queue.GetConsumingEnumerable())
        {
            var s = _sigs[path];
            try { Verify(path, s); }
            catch (Exception ex)
            {
                s.Status = "Error";
                App.Log("Verify " + path + ": " + ex.Message);
            }
            // Set after the try/catch, so an exception still ends with Done true and status
            // "Error" rather than leaving the entry stuck at "Checking…".
            s.Done = true;
            Verified?.Invoke(path);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public string pcwszCatalogFilePath;
        public string pcwszMemberTag;
        public string pcwszMemberFilePath;
        public nint hMemberFile;
        public nint pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public nint pcCatalogContext;
        public nint hCatAdmin;
    }
    /// <summary>
    /// Copied into unmanaged memory by hand, because WinVerifyTrust writes its state handle back
    /// into this block.
    /// </summary>
    struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pInfo;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    const uint WTD_UI_NONE = 2, WTD_REVOKE_NONE = 0, WTD_CHOICE_FILE = 1, WTD_CHOICE_CATALOG = 2,
               WTD_STATEACTION_VERIFY = 1, WTD_STATEACTION_CLOSE = 2,
               WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000, WTD_REVOCATION_CHECK_NONE = 0x10;
    const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
    const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
    const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);

    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Runs one verification without UI or revocation checks and returns the first call's result;
    /// the second call only closes the state.
    /// </summary>
    static int RunTrust(uint choice, nint info)
    {
        var wd = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_NONE,
            dwUnionChoice = choice,
            pInfo = info,
            dwStateAction = WTD_STATEACTION_VERIFY,
            dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL | WTD_REVOCATION_CHECK_NONE,
        };
        // The block must outlive both WinVerifyTrust calls, because the close call needs the state
        // handle that the first call wrote into it.
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
        try
        {
            Marshal.StructureToPtr(wd, ptr, false);
            var guid = GenericVerifyV2;
            int r = WinVerifyTrust(-1, ref guid, ptr);
            // Re-reads the block to pick up hWVTStateData; closing with the stale managed copy
            // would pass a zero handle and leave the verify state unreleased.
            wd = Marshal.PtrToStructure<WINTRUST_DATA>(ptr);
            wd.dwStateAction = WTD_STATEACTION_CLOSE;
            Marshal.StructureToPtr(wd, ptr, false);
            WinVerifyTrust(-1, ref guid, ptr);
            return r;
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    /// <summary>
    /// Tries the embedded signature first, then a catalog signature, and sorts the outcome into
    /// Signed, Signed (catalog), Unsigned or Invalid signature.
    /// </summary>
    static void Verify(string path, SigInfo s)
    {
        if (!File.Exists(path)) { s.Status = "Not accessible"; return; }

        var fi = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
        };
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        int result;
        try
        {
            // StructureToPtr allocates an unmanaged copy of the path string, which
            // DestroyStructure frees in the finally before the block itself is freed.
            Marshal.StructureToPtr(fi, ptr, false);
            result = RunTrust(WTD_CHOICE_FILE, ptr);
        }
        finally
        {
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(ptr);
            Marshal.FreeHGlobal(ptr);
        }

        // Zero is the only success value; any other result is either "no embedded signature" or a
        // signature that failed to verify.
        if (result == 0)
        {
            s.Status = "Signed"; s.Trusted = true;
            s.Signer = Signer(path);
            return;
        }

        // These three results mean the file carries no signature WinVerifyTrust can read itself,
        // so the file may still be covered by a catalog; any other failure counts as a bad
        // signature.
        bool noEmbedded = result == TRUST_E_NOSIGNATURE
                       || result == TRUST_E_SUBJECT_FORM_UNKNOWN
                       || result == TRUST_E_PROVIDER_UNKNOWN;

        if (noEmbedded)
        {
            var catalog = CatalogFor(path, out var hash, out var admin);
            if (catalog != null)
            {
                // The member tag is the hash as uppercase hex without separators, so bytes 0xAB,
                // 0x01 give "AB01".
                var tag = BitConverter.ToString(hash!).Replace("-", "");
                var ci = new WINTRUST_CATALOG_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_CATALOG_INFO>(),
                    pcwszCatalogFilePath = catalog,
                    pcwszMemberTag = tag,
                    pcwszMemberFilePath = path,
                    // A SHA256 member tag is only checked against the catalog with the admin
                    // context that computed it.
                    hCatAdmin = admin,
                };
                var pt = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_CATALOG_INFO>());
                try
                {
                    Marshal.StructureToPtr(ci, pt, false);
                    result = RunTrust(WTD_CHOICE_CATALOG, pt);
                }
                finally
                {
                    Marshal.DestroyStructure<WINTRUST_CATALOG_INFO>(pt);
                    Marshal.FreeHGlobal(pt);
                    // The admin context that CatalogFor kept open is released here, whether or not
                    // the catalog check passes.
                    CryptCATAdminReleaseContext(admin, 0);
                }
                if (result == 0)
                {
                    s.Status = "Signed (catalog)"; s.Trusted = true;
                    s.Signer = Signer(catalog);
                    // A catalog that passes verification but whose signer name can't be read still
                    // gets a signer name.
                    if (s.Signer == "") s.Signer = "Microsoft Windows";
                    return;
                }
            }
            // Reached both when no catalog covers the hash and when the catalog check fails.
            s.Status = "Unsigned";
        }
        else { s.Status = "Invalid signature"; s.Signer = Signer(path); }
    }

    /// <summary>Hashes a file (shared read) and asks the catalog database which catalog, if any, covers it.
    /// When one does, its admin context is handed back open for the catalog check; the caller releases it.</summary>
    static string? CatalogFor(string path, out byte[]? hash, out nint admin)
    {
        hash = null;
        // Tries a SHA256 admin context first, then the default algorithm (null), and stops at the
        // first catalog found.
        foreach (var alg in new[] { "SHA256", null })
        {
            // A context that can't be acquired just moves on to the next algorithm; nothing was
            // opened, so there is nothing to release.
            if (!CryptCATAdminAcquireContext2(out admin, 0, alg, 0, 0)) continue;
            // Marks the one success path whose context is handed to the caller; every continue,
            // failure or exception releases the context in the finally.
            bool keep = false;
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                uint len = 0;
                // First call is expected to fail with INSUFFICIENT_BUFFER while reporting the size.
                CryptCATAdminCalcHashFromFileHandle2(admin, fs.SafeFileHandle.DangerousGetHandle(), ref len, null, 0);
                // A zero length means the size query failed outright, so there is no hash to look
                // up.
                if (len == 0) continue;
                var h = new byte[len];
                if (!CryptCATAdminCalcHashFromFileHandle2(admin, fs.SafeFileHandle.DangerousGetHandle(), ref len, h, 0)) continue;
                var catInfo = CryptCATAdminEnumCatalogFromHash(admin, h, len, 0, 0);
                if (catInfo == 0) continue;
                var ci = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>() };
                bool ok = CryptCATCatalogInfoFromContext(catInfo, ref ci, 0);
                // The catalog context is only needed to read the file name, so it is released
                // before returning, even when that read failed.
                CryptCATAdminReleaseCatalogContext(admin, catInfo, 0);
                if (ok) { hash = h; keep = true; return ci.wszCatalogFile; }
            }
            catch { }
            finally { if (!keep) CryptCATAdminReleaseContext(admin, 0); }
        }
        // With no catalog found, the caller gets no live handle, since every context acquired in
        // the loop has already been released.
        admin = 0;
        return null;
    }

    // Just the CN of the signer, e.g. "Microsoft Windows" or "(None)" instead of the full X.500 subject.
    static string Signer(string path)
    {
        try
        {
            var subject = X509Certificate.CreateFromSignedFile(path).Subject;
            // Takes the text after "CN=" up to the first comma, so "CN=Microsoft Windows,
            // O=Microsoft Corporation" yields "Microsoft Windows"; a subject with no CN comes back
            // whole.
            int i = subject.IndexOf("CN=", StringComparison.Ordinal);
            if (i < 0) return subject;
            var cn = subject[(i + 3)..];
            // A quoted CN may contain commas, so the name ends at the closing quote: "CN=\"Foo,
            // Inc.\", O=Bar" yields "Foo, Inc.".
            if (cn.StartsWith('"'))
            {
                int j = cn.IndexOf('"', 1);
                return j > 0 ? cn[1..j] : cn.Trim('"');
            }
            int c = cn.IndexOf(',');
            return c > 0 ? cn[..c] : cn;
        }
        catch { return ""; }
    }

    public static string Sha256(string path)
    {
        // Shared read and delete access lets a file that a running process holds open still be
        // hashed.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    public static void OpenVirusTotal(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Dialogs.Error("The file isn't accessible (try running PulseTM as administrator).");
            return;
        }
        // Hashing runs on the thread pool; the continuation also runs there, so the error dialog
        // is marshalled to the UI dispatcher.
        Task.Run(() => Sha256(path)).ContinueWith(t =>
        {
            if (t.Exception != null)
            {
                // A failed hash task surfaces here through t.Exception; reading t.Result at that
                // point would throw instead.
                App.WpfApp.Dispatcher.Invoke(() => Dialogs.Error("Couldn't read the file: " + t.Exception.GetBaseException().Message));
                return;
            }
            Safe.Shell($"https://www.virustotal.com/gui/file/{t.Result}");
        });
    }

    // ---- heuristics on top of the signature check ----

    static readonly string Win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    static readonly string Sys32 = Path.Combine(Win, "System32");
    static readonly string SysWow = Path.Combine(Win, "SysWOW64");
    /// <summary>
    /// The trailing backslash is trimmed so the path compares like the other folders in Under.
    /// </summary>
    static readonly string Temp = Path.GetTempPath().TrimEnd('\\');
    static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    /// <summary>
    /// Falls back to the usual default when the PUBLIC variable is not set.
    /// </summary>
    static readonly string PublicDir = Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public";
    static readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    static readonly HashSet<string> SystemNames = new(StringComparer.OrdinalIgnoreCase)
    { "svchost.exe","csrss.exe","lsass.exe","services.exe","smss.exe","winlogon.exe","wininit.exe","spoolsv.exe",
      "explorer.exe","taskhostw.exe","dwm.exe","lsm.exe","conhost.exe","rundll32.exe","dllhost.exe",
      "sihost.exe","ctfmon.exe","fontdrvhost.exe","audiodg.exe","searchindexer.exe" };
    static readonly HashSet<string> ScriptHosts = new(StringComparer.OrdinalIgnoreCase)
    { "cmd.exe","powershell.exe","pwsh.exe","wscript.exe","cscript.exe","mshta.exe","rundll32.exe","regsvr32.exe",
      "certutil.exe","bitsadmin.exe","wmic.exe","msbuild.exe","installutil.exe" };
    static readonly HashSet<string> DocApps = new(StringComparer.OrdinalIgnoreCase)
    { "winword.exe","excel.exe","powerpnt.exe","outlook.exe","msaccess.exe","acrord32.exe","acrobat.exe","onenote.exe","mspub.exe","wordpad.exe" };
    static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
    { "chrome.exe","msedge.exe","firefox.exe","brave.exe","opera.exe","vivaldi.exe","iexplore.exe" };

    /// <summary>
    /// Requires a separator after the folder, so "C:\Windows\System32\a.exe" is under System32 but
    /// "C:\Windows\System32x\a.exe" is not; an empty folder never matches.
    /// </summary>
    static bool Under(string path, string dir) =>
        !string.IsNullOrEmpty(dir) && path.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The level only rises and reasons only accumulate: flagging 1 and then 3 gives level 3 with
    /// both reasons kept.
    /// </summary>
    static void Flag(int lvl, string why, ref RiskInfo r) { r.Level = Math.Max(r.Level, lvl); r.Reasons.Add(why); }

    /// <summary>Combines signature, location, and process-lineage signals into a verdict.</summary>
    public static RiskInfo Assess(ProcInfo p, string? parentName, bool hasInternet)
    {
        var r = new RiskInfo();
        // PIDs up to 4 are skipped, since these system entries have no image file to check.
        if (p.Pid <= 4) return r; // System / Idle

        var path = p.Path;
        if (path is null) return r;

        // May queue the file and return an unfinished entry; until the worker is done, unsigned
        // stays false and only location and name checks apply, so a later call can raise the
        // level.
        var sig = GetSignature(path);
        // Both "Unsigned" and "Invalid signature" count as unsigned for the location and network
        // checks below.
        bool unsigned = sig.Done && (sig.Status == "Unsigned" || sig.Status.StartsWith("Invalid"));
        if (sig.Done && sig.Status.StartsWith("Invalid")) Flag(3, "Invalid digital signature", ref r);
        else if (unsigned) Flag(1, "Not digitally signed", ref r);

        // Only the first matching location is flagged. An unsigned file in any \Temp\ folder
        // reaches level 3, a signed one level 2. AppData applies only to unsigned files and skips
        // Local\Programs, because && binds tighter than ||.
        if (Under(path, Temp) || path.IndexOf(@"\Temp\", StringComparison.OrdinalIgnoreCase) >= 0)
            Flag(unsigned ? 3 : 2, "Runs from a Temp folder", ref r);
        else if (Under(path, Downloads)) Flag(unsigned ? 2 : 1, "Runs from Downloads", ref r);
        else if (Under(path, PublicDir)) Flag(2, "Runs from the Public profile", ref r);
        else if (string.Equals(Path.GetDirectoryName(path), ProgramData, StringComparison.OrdinalIgnoreCase))
            Flag(2, "Runs directly from ProgramData", ref r);
        else if (unsigned && (Under(path, Roaming) || Under(path, Local) && !Under(path, Path.Combine(Local, "Programs"))))
            Flag(2, "Unsigned program in AppData", ref r);

        // A system process name is flagged as a disguise unless the file sits in System32,
        // SysWOW64, or is explorer.exe directly in the Windows folder.
        if (SystemNames.Contains(p.Name) && !Under(path, Sys32) && !Under(path, SysWow) && !string.Equals(path, Path.Combine(Win, "explorer.exe"), StringComparison.OrdinalIgnoreCase))
            Flag(3, $"Named like a Windows process but runs from {Path.GetDirectoryName(path)}", ref r);

        // A shell or script host started by an Office-style app scores 3, one started by a browser
        // scores 2, and any other parent adds nothing.
        if (parentName != null && ScriptHosts.Contains(p.Name))
        {
            if (DocApps.Contains(parentName)) Flag(3, $"Script/shell started by {parentName}", ref r);
            else if (Browsers.Contains(parentName)) Flag(2, $"Script/shell started by {parentName}", ref r);
        }

        // Lifts the level to at least 2 and never lowers it: an unsigned file at level 1 that uses
        // the network ends at 2, one at level 3 stays at 3.
        if (unsigned && hasInternet) Flag(Math.Max(2, r.Level), "Unsigned program talking to the internet", ref r);
        return r;
    }
}
