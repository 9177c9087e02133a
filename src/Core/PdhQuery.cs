/*
 * Wraps a Windows Performance Data Helper query so that counters can be registered under short
 * keys, sampled together and read back as per-instance values. The constructor opens the query,
 * and Ok records whether that worked; Add and Collect do nothing once it is false. Callers add
 * counters, call Collect to sample every registered counter at once, then call Read or ReadOne per
 * key to format the latest sample. Dispose closes the query handle once.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PulseTM.Core;

/// <summary>Managed wrapper over PDH counters, so pdh.dll is bound only when actually loaded.</summary>
sealed class PdhQuery : IDisposable
{
    /// <summary>
    /// Offsets 0, 8 and 16 give a 24-byte item, and Read uses that size as the step between items
    /// in the native array.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct PDH_FMT_COUNTERVALUE_ITEM
    {
        [FieldOffset(0)] public nint szName;   // PWSTR instance name
        [FieldOffset(8)] public uint CStatus;  // data validity (PDH_FMT_COUNTERVALUE.CStatus)
        [FieldOffset(16)] public double doubleValue; // PDH_FMT_COUNTERVALUE.doubleValue (after 8-byte align)
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhOpenQuery(string? src, nint user, out nint q);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhAddEnglishCounter(nint q, string path, nint user, out nint c);
    [DllImport("pdh.dll")] private static extern uint PdhCollectQueryData(nint q);
    [DllImport("pdh.dll")] private static extern uint PdhCloseQuery(nint q);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhGetFormattedCounterArray(nint c, uint fmt, ref int bufSize, out int count, nint buf);
    [DllImport("pdh.dll")] private static extern uint PdhSetCounterScaleFactor(nint c, int factor);

    private const uint PDH_FMT_DOUBLE = 0x00000200;
    private const uint PDH_FMT_NOCAP100 = 0x00008000;
    private const uint PDH_FMT_NOSCALE = 0x00001000;
    private const uint PDH_MORE_DATA = 0x800007D2;

    private nint _query;
    public bool Ok { get; private set; }
    private readonly Dictionary<string, nint> _counters = new();

    /// <summary>
    /// Ok is true only when PdhOpenQuery returns 0.
    /// </summary>
    public PdhQuery() => Ok = PdhOpenQuery(null, 0, out _query) == 0;

    public bool Add(string key, string path)
    {
        if (!Ok) return false;
        // The English counter path is used, so the same path string works on any display language;
        // on failure the key stays unregistered and Has reports false.
        if (PdhAddEnglishCounter(_query, path, 0, out var c) != 0) return false;
        // Adding the same key twice replaces the stored handle with the newer counter.
        _counters[key] = c;
        return true;
    }

    public bool Has(string key) => _counters.ContainsKey(key);
    /// <summary>
    /// The return status of the collection is ignored.
    /// </summary>
    public void Collect() { if (Ok) PdhCollectQueryData(_query); }

    /// <summary>
    /// Uses the two-call pattern: a size probe with no buffer, then a second call into a buffer of
    /// that size. Unknown keys and any failure give an empty, case-insensitive dictionary.
    /// </summary>
    public Dictionary<string, double> Read(string key)
    {
        var d = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (!_counters.TryGetValue(key, out var c)) return d;
        int size = 0, count;
        uint fmt = PDH_FMT_DOUBLE | PDH_FMT_NOCAP100;
        // Any status other than PDH_MORE_DATA, or a zero size, means there is nothing to read yet.
        if (PdhGetFormattedCounterArray(c, fmt, ref size, out count, nint.Zero) != PDH_MORE_DATA || size <= 0) return d;
        var buf = Marshal.AllocHGlobal(size);
        try
        {
            if (PdhGetFormattedCounterArray(c, fmt, ref size, out count, buf) != 0) return d;
            int itemSize = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM>();
            for (int i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<PDH_FMT_COUNTERVALUE_ITEM>(buf + i * itemSize);
                if (item.CStatus is 0U or 1U) // PDH_CSTATUS_VALID_DATA / NEW_DATA
                {
                    // The instance name is copied into a managed string here, before the buffer is
                    // freed.
                    var name = Marshal.PtrToStringUni(item.szName) ?? "";
                    // Instances that share a name are summed under one key, so 3.0 and 4.5 become
                    // 7.5.
                    if (d.ContainsKey(name)) d[name] += item.doubleValue; else d[name] = item.doubleValue;
                }
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
        return d;
    }

    /// <summary>Single aggregated value (sums instances, e.g. _Total may not exist).</summary>
    public double ReadOne(string key, double fallback = double.NaN)
    {
        // Empty results give the fallback (NaN by default); otherwise every instance is summed, so
        // 12.5 and 7.5 give 20.
        var d = Read(key);
        if (d.Count == 0) return fallback;
        double sum = 0;
        foreach (var v in d.Values) sum += v;
        return sum;
    }

    /// <summary>
    /// Zeroing the handle makes a second Dispose do nothing.
    /// </summary>
    public void Dispose() { if (_query != 0) { PdhCloseQuery(_query); _query = 0; } }
}
