using System.Buffers.Binary;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace PulseTM.Core;

/// <summary>
/// Hardware sensors borrowed from whichever monitoring tool is running: HWiNFO's and AIDA64's
/// shared memory and LibreHardwareMonitor's WMI namespace. PulseTM installs no driver of its own,
/// so CPU package temperature, power and Vcore exist only while one of them runs.
/// </summary>
public static partial class Sensors
{
    /// <summary>One sensor value, in the unit its source gives; temperatures are always °C.</summary>
    public sealed record Reading(string Source, string Sensor, string Label, double Value, string Unit);

    public static double CpuTemp { get; private set; } = double.NaN;
    public static double CpuPower { get; private set; } = double.NaN;
    public static double CpuVcore { get; private set; } = double.NaN;
    public static string Sources { get; private set; } = "";
    /// <summary>Every reading of the last Poll, in source order. Replaced whole, never changed, so the UI thread can read it.</summary>
    public static IReadOnlyList<Reading> Readings { get; private set; } = Array.Empty<Reading>();

    const string HwinfoMap = @"Global\HWiNFO_SENS_SM2", AidaMap = "AIDA64_SensorValues", LhmNamespace = @"root\LibreHardwareMonitor";

    /// <summary>Runs on the sampler thread on every sample.</summary>
    public static void Poll()
    {
        var all = new List<Reading>();
        var names = new List<string>();
        Add("HWiNFO", ReadMap(HwinfoMap, HwinfoLength) is { } hw ? ParseHwinfo(hw) : null);
        Add("AIDA64", ReadMap(AidaMap, v => v.Capacity) is { } aida ? ParseAida(AnsiText(aida)) : null);
        Add("LibreHardwareMonitor", ReadLhm());
        Readings = all;
        Sources = string.Join(", ", names);
        (CpuTemp, CpuPower, CpuVcore) = PickCpu(all);

        void Add(string source, List<Reading>? rs)
        {
            if (rs is not { Count: > 0 }) return;
            all.AddRange(rs); names.Add(source);
        }
    }

    // ------------------------------------------------------------------ shared memory

    /// <summary>Copies the first length(view) bytes of a named map, or null when nobody shares it.</summary>
    static byte[]? ReadMap(string name, Func<MemoryMappedViewAccessor, long> length)
    {
        try
        {
            using var map = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
            using var view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            var b = new byte[(int)Math.Min(view.Capacity, length(view))];
            view.ReadArray(0, b, 0, b.Length);
            return b;
        }
        // A missing map just means the tool isn't running.
        catch (Exception ex) when (ex is FileNotFoundException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The header tells where the sensor and reading arrays end; only that much is copied.</summary>
    static long HwinfoLength(MemoryMappedViewAccessor v) => v.Capacity < HwHeader ? v.Capacity
        : Math.Max(v.ReadUInt32(20) + (long)v.ReadUInt32(24) * v.ReadUInt32(28), v.ReadUInt32(32) + (long)v.ReadUInt32(36) * v.ReadUInt32(40));

    const int HwHeader = 44, HwSensorMin = 8 + 128, HwReadingMin = 284 + 8;

    /// <summary>
    /// HWiNFO's packed block: a header (signature "HWiS", version, revision, poll time, then offset,
    /// element size and count of the sensor array and of the reading array), sensors (id,
    /// instance, English name at 8) and readings (type, sensor index, id, English label at 12, unit
    /// at 268, value at 284). Newer versions make elements longer, so each array is stepped by the
    /// size the header gives. The English names are used because the user may rename or
    /// translate the others, and PickCpu matches on them.
    /// </summary>
    internal static List<Reading> ParseHwinfo(byte[] b)
    {
        var list = new List<Reading>();
        // HWiNFO writes "DEAD" here when it stops sharing but the map is still open somewhere.
        if (b.Length < HwHeader || !b.AsSpan(0, 4).SequenceEqual("HWiS"u8)) return list;
        long U(long o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan((int)o, 4));
        long sOff = U(20), sSize = U(24), sNum = U(28), rOff = U(32), rSize = U(36), rNum = U(40);
        if (sSize < HwSensorMin || rSize < HwReadingMin) return list;

        var sensors = new List<string>();
        for (long i = 0, o = sOff; i < sNum && o + HwSensorMin <= b.Length; i++, o += sSize)
            sensors.Add(AnsiText(b, (int)o + 8, 128));
        for (long i = 0, o = rOff; i < rNum && o + HwReadingMin <= b.Length; i++, o += rSize)
        {
            long type = U(o), sensor = U(o + 4);
            string unitText = AnsiText(b, (int)o + 268, 16);
            double value = BinaryPrimitives.ReadDoubleLittleEndian(b.AsSpan((int)o + 284, 8));
            // Every type is kept with the unit HWiNFO gives, except type 1 (temperature): it
            // follows HWiNFO's display setting and the degree sign depends on the code page, so
            // only the F is looked at and the value is kept in °C.
            if (type == 1 && unitText.EndsWith('F')) value = (value - 32) * 5 / 9;
            list.Add(new Reading("HWiNFO", sensor < sensors.Count ? sensors[(int)sensor] : "", AnsiText(b, (int)o + 12, 128), value, type == 1 ? "°C" : unitText));
        }
        return list;
    }

    [GeneratedRegex(@"<(\w+)>\s*<id>([^<]*)</id>\s*<label>([^<]*)</label>\s*<value>([^<]*)</value>\s*</\1>")]
    private static partial Regex AidaItem();

    /// <summary>
    /// AIDA64's text is a run of items such as &lt;temp&gt;&lt;id&gt;TCPU&lt;/id&gt;&lt;label&gt;CPU&lt;/label&gt;&lt;value&gt;41&lt;/value&gt;&lt;/temp&gt;
    /// with no root element and labels that are not escaped, so it is matched item by item
    /// rather than parsed as XML. Each kind becomes one sensor group, and its kind gives the unit.
    /// Of the "sys" items, clocks and utilisations have a unit and the other numbers none;
    /// dates, times and the like are not numbers and are left out.
    /// </summary>
    internal static List<Reading> ParseAida(string text)
    {
        var list = new List<Reading>();
        foreach (Match m in AidaItem().Matches(text))
        {
            string label = m.Groups[3].Value.Trim();
            // Some locales write a decimal comma.
            if (!double.TryParse(m.Groups[4].Value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) continue;
            var (group, unit) = m.Groups[1].Value switch
            {
                "temp" => ("Temperatures", "°C"),
                "fan" => ("Fans", "RPM"),
                "duty" => ("Fan duty", "%"),
                "volt" => ("Voltages", "V"),
                "pwr" => ("Power", "W"),
                "curr" => ("Currents", "A"),
                "sys" => ("System", label.EndsWith("Clock") ? "MHz" : label.EndsWith("Utilization") ? "%" : ""),
                var kind => (kind, ""),
            };
            list.Add(new Reading("AIDA64", group, label, v, unit));
        }
        return list;
    }

    static string AnsiText(byte[] b) => AnsiText(b, 0, b.Length);
    /// <summary>A NUL-terminated 8-bit string; the labels that matter are plain ASCII.</summary>
    static string AnsiText(byte[] b, int start, int max)
    {
        int end = Array.IndexOf(b, (byte)0, start, max);
        return Encoding.Latin1.GetString(b, start, (end < 0 ? start + max : end) - start);
    }

    // ------------------------------------------------------------------ LibreHardwareMonitor

    static ManagementObjectSearcher? _lhm;
    static DateTime _lhmRetry;
    static readonly Dictionary<string, string> _lhmHardware = new();

    /// <summary>
    /// Queries the Sensor class. When LHM isn't running the namespace is missing or empty, and
    /// the next try waits 30 s, since a failing WMI query costs more than all the rest of Poll.
    /// </summary>
    static List<Reading>? ReadLhm()
    {
        if (DateTime.UtcNow < _lhmRetry) return null;
        var list = new List<Reading>();
        try
        {
            _lhm ??= new ManagementObjectSearcher(LhmNamespace, "SELECT SensorType, Name, Value, Parent FROM Sensor");
            using var found = _lhm.Get();
            foreach (ManagementBaseObject o in found)
                using (o)
                {
                    // WMI gives no unit; each SensorType has the one LHM shows for it.
                    string unit = (o["SensorType"] as string) switch
                    {
                        "Temperature" => "°C", "Power" => "W", "Voltage" => "V", "Current" => "A", "Fan" => "RPM",
                        "Load" or "Control" or "Level" or "Humidity" => "%", "Clock" => "MHz", "Frequency" => "Hz",
                        "Flow" => "L/h", "Data" => "GB", "SmallData" => "MB", "Throughput" => "B/s", "TimeSpan" => "s", "Timing" => "ns",
                        "Energy" => "mWh", "Noise" => "dBA", "Conductivity" => "µS/cm", _ => "",
                    };
                    if (o["Value"] is float v)
                        list.Add(new Reading("LibreHardwareMonitor", LhmHardware(o["Parent"] as string ?? ""), o["Name"] as string ?? "", v, unit));
                }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException) { list.Clear(); }
        if (list.Count == 0) _lhmRetry = DateTime.UtcNow.AddSeconds(30);
        return list;
    }

    /// <summary>A sensor's Parent is its hardware's identifier ("/amdcpu/0"); the Hardware class names it.</summary>
    static string LhmHardware(string id)
    {
        if (_lhmHardware.TryGetValue(id, out var name)) return name;
        using (var q = new ManagementObjectSearcher(LhmNamespace, "SELECT Identifier, Name FROM Hardware"))
        using (var found = q.Get())
            foreach (ManagementBaseObject h in found)
                using (h)
                    if (h["Identifier"] is string i && h["Name"] is string n) _lhmHardware[i] = n;
        // An id the Hardware class doesn't list keeps its own text, so it isn't looked up again
        // on every sample.
        if (!_lhmHardware.TryGetValue(id, out name)) _lhmHardware[id] = name = id;
        return name;
    }

    // ------------------------------------------------------------------ CPU figures

    // Labels in order of preference, as the three tools name them on Intel and AMD CPUs.
    // "x*" matches a label starting with x, "*x*" one containing x.
    static readonly string[] TempLabels = ["CPU Package", "*Tctl/Tdie*", "Core (Tctl)", "CPU"];
    static readonly string[] PowerLabels = ["CPU Package Power", "CPU Package", "Package"];
    static readonly string[] VcoreLabels = ["Vcore", "CPU Core Voltage*", "Core (SVI2 TFN)", "Core (SVI3 TFN)", "CPU Core"];

    /// <summary>
    /// CPU package temperature, package power and core voltage from any source: the most
    /// preferred label wins, then the earlier source. NaN when no reading fits.
    /// </summary>
    internal static (double Temp, double Power, double Vcore) PickCpu(IReadOnlyList<Reading> rs) =>
        (Pick(rs, "°C", TempLabels), Pick(rs, "W", PowerLabels), Pick(rs, "V", VcoreLabels));

    static double Pick(IReadOnlyList<Reading> rs, string unit, string[] labels)
    {
        foreach (var p in labels)
            foreach (var r in rs)
                // A zero means the tool has no data for it, not a real 0 °C, 0 W or 0 V.
                if (r.Unit == unit && double.IsFinite(r.Value) && r.Value > 0 && Like(r.Label, p)) return r.Value;
        return double.NaN;
    }

    static bool Like(string s, string p)
    {
        var c = StringComparison.OrdinalIgnoreCase;
        string core = p.Trim('*');
        return p.StartsWith('*') ? s.Contains(core, c) : p.EndsWith('*') ? s.StartsWith(core, c) : s.Equals(core, c);
    }
}
