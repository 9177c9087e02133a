/*
 * Collects recent stability events from the Windows event logs into one Result. Load builds a time
 * filter from the number of days, then runs one XPath query per kind of event, turning each
 * matching record into an Item or a Boot. Every query goes through Scan, which reads newest first,
 * stops after 3000 records and turns a failing query into a text note instead of an exception, so
 * one unreadable log does not stop the rest. Boot times come from Diagnostics-Performance event
 * 100, and only when none are found does Kernel-General event 12 supply boot times without
 * durations. Items are returned newest first and boots oldest first.
 */
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Xml.Linq;

namespace PulseTM.Core;

/// <summary>
/// Reads the last N days of the Application, System and boot performance logs and pulls out the events that explain
/// instability — the same catalogue Reliability Monitor uses. All local, no network.
/// </summary>
public static class Reliability
{
    /// <summary>One reliability event, in the spirit of Windows Reliability Monitor.</summary>
    public sealed class Item
    {
        /// <summary>
        /// DateTime.MinValue when the record has no creation time.
        /// </summary>
        public DateTime Time { get; set; }
        public string? Kind { get; set; }
        public string? App { get; set; }
        public string? Detail { get; set; }
        public string? Source { get; set; }
        public int EventId { get; set; }
        /// <summary>
        /// The "g" format gives the short date and short time in the current culture.
        /// </summary>
        public string TimeText => Time.ToString("g");
    }

    /// <summary>A boot, with boot performance from Diagnostics-Performance event 100 where present.</summary>
    public sealed class Boot
    {
        public DateTime Time { get; set; }
        /// <summary>
        /// NaN when the duration could not be read or the boot came from the fallback query.
        /// </summary>
        public double BootSeconds { get; set; }
        public double MainPathSeconds { get; set; }
        public double PostBootSeconds { get; set; }
        public string? Degraded { get; set; }
    }

    public sealed class Result
    {
        public List<Item> Items = new();
        public List<Boot> Boots = new();
        public List<string> Notes = new();
    }

    public static Result Load(int days)
    {
        var res = new Result();
        // timediff compares each event time with now in milliseconds; 7 days gives 604,800,000.
        var ms = (long)TimeSpan.FromDays(days).TotalMilliseconds;
        string recent = $"TimeCreated[timediff(@SystemTime) <= {ms}]";

        // Application: crashes (1000), hangs (1002)
        Scan("Application", $"*[System[Provider[@Name='Application Error'] and (EventID=1000) and {recent}]]", e =>
        {
            // Property 0 becomes App, 1 the version, 3 the faulting module and 6 the exception
            // code. A decimal code such as 255 prints as 0x000000FF; otherwise the text has "0x"
            // removed so the prefix is not doubled.
            res.Items.Add(new Item
            {
                Time = e.TimeCreated ?? DateTime.MinValue,
                Kind = "App crash",
                App = Val(e, 0),
                Detail = $"version {Val(e, 1)}, faulting module {Val(e, 3)}, exception 0x{(uint.TryParse(Val(e, 6), out var x) ? x.ToString("X8") : Val(e, 6).Replace("0x", ""))}",
                Source = "Application Error", EventId = 1000
            });
        }, "App crashes", res.Notes);

        Scan("Application", $"*[System[Provider[@Name='Application Hang'] and (EventID=1002) and {recent}]]", e =>
        {
            res.Items.Add(new Item
            {
                Time = e.TimeCreated ?? DateTime.MinValue,
                Kind = "App hang",
                App = Val(e, 0),
                Detail = $"version {Val(e, 1)} stopped responding and was closed",
                Source = "Application Hang", EventId = 1002
            });
        }, "App hangs", res.Notes);

        // System: blue screens (1001 BugCheck), power loss (41), unexpected shutdown (6008)
        Scan("System", $"*[System[(EventID=1001) and Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and {recent}]]", e =>
        {
            // The dump path is appended only when property 1 is not empty.
            res.Items.Add(new Item
            {
                Time = e.TimeCreated ?? DateTime.MinValue,
                Kind = "Blue screen",
                App = "Windows",
                Detail = $"Bugcheck {Val(e, 0)}" + (Val(e, 1) != "" ? $"  •  dump: {Val(e, 1)}" : ""),
                Source = "BugCheck", EventId = 1001
            });
        }, "Blue screens", res.Notes);

        Scan("System", $"*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=41) and {recent}]]", e =>
        {
            // Property 0 is appended as a bugcheck only when it is neither "0" nor empty.
            res.Items.Add(new Item
            {
                Time = e.TimeCreated ?? DateTime.MinValue,
                Kind = "Power loss / hard reset",
                App = "Windows",
                Detail = "The system rebooted without cleanly shutting down (crash, freeze, power cut or reset button)"
                         + (Val(e, 0) != "0" && Val(e, 0) != "" ? $"  •  bugcheck {Val(e, 0)}" : ""),
                Source = "Kernel-Power", EventId = 41
            });
        }, "Unexpected shutdowns", res.Notes);

        // Properties 1 and 0 are printed in that order to form the shutdown time.
        Scan("System", $"*[System[Provider[@Name='EventLog'] and (EventID=6008) and {recent}]]", e =>
        {
            res.Items.Add(new Item
            {
                Time = e.TimeCreated ?? DateTime.MinValue,
                Kind = "Unexpected shutdown",
                App = "Windows",
                Detail = $"Previous shutdown at {Val(e, 1)} {Val(e, 0)} was unexpected",
                Source = "EventLog", EventId = 6008
            });
        }, "Unexpected shutdowns", res.Notes);

        // No event ID filter, so every WHEA-Logger event counts; Detail is the first line of its
        // formatted message, or empty when there is none.
        Scan("System", $"*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and {recent}]]", e =>
        {
            res.Items.Add(new Item
            {
                Time = e.TimeCreated ?? DateTime.MinValue,
                Kind = "Hardware error (WHEA)",
                App = "Hardware",
                Detail = (e.FormatDescription() ?? "").Split('\n')[0].Trim(),
                Source = "WHEA-Logger", EventId = e.Id
            });
        }, "Hardware errors", res.Notes);

        // Both event IDs map to the same Kind; EventId keeps which one it was.
        Scan("System", $"*[System[Provider[@Name='Service Control Manager'] and (EventID=7031 or EventID=7034) and {recent}]]", e =>
        {
            res.Items.Add(new Item
            {
                Time = e.TimeCreated ?? DateTime.MinValue,
                Kind = "Service crashed",
                App = Val(e, 0),
                Detail = $"The service terminated unexpectedly",
                Source = "Service Control Manager", EventId = e.Id
            });
        }, "Service crashes", res.Notes);

        // Boots: boot performance from event 100 (duration in ms), else the boot events themselves.
        Scan("Microsoft-Windows-Diagnostics-Performance/Operational",
             $"*[System[(EventID=100) and {recent}]]", e =>
        {
            // Each duration is read from its named data field and converted from milliseconds to
            // seconds.
            res.Boots.Add(new Boot
            {
                Time = e.TimeCreated ?? DateTime.MinValue,
                BootSeconds = Sec(e, "BootTime"),
                MainPathSeconds = Sec(e, "MainPathBootTime"),
                PostBootSeconds = Sec(e, "BootPostBootTime")
            });
        }, "Boot times", res.Notes);

        // The fallback also runs when the performance log could not be read, in which case Notes
        // already explains why.
        if (res.Boots.Count == 0)
        {
            Scan("System", $"*[System[Provider[@Name='Microsoft-Windows-Kernel-General'] and (EventID=12) and {recent}]]", e =>
            {
                // NaN marks a boot whose time is known but whose duration is not.
                res.Boots.Add(new Boot { Time = e.TimeCreated ?? DateTime.MinValue, BootSeconds = double.NaN });
            }, "Boot history", res.Notes);
        }

        // Newest first, mixing all event kinds in one list.
        res.Items = res.Items.OrderByDescending(i => i.Time).ToList();
        res.Boots = res.Boots.OrderBy(b => b.Time).ToList();
        return res;
    }

    /// <summary>
    /// Gives an empty string for an index past the end, a null value or any exception from reading
    /// the properties.
    /// </summary>
    internal static string Val(EventRecord e, int i)
    {
        try { var p = e.Properties; return p.Count > i ? p[i].Value?.ToString() ?? "" : ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Matches the Data element by its Name attribute using LocalName, so the XML namespace is
    /// ignored; a BootTime of 23500 gives 23.5, and a missing or unparsable field gives NaN.
    /// </summary>
    private static double Sec(EventRecord e, string name)
    {
        try
        {
            var xml = XElement.Parse(e.ToXml());
            var d = xml.Descendants().FirstOrDefault(el => el.Name.LocalName == "Data" && (string?)el.Attribute("Name") == name);
            return d != null && double.TryParse(d.Value, out var v) ? v / 1000.0 : double.NaN; // ms → s
        }
        catch { return double.NaN; }
    }

    private static void Scan(string log, string xpath, Action<EventRecord> handle, string what, List<string> notes)
    {
        try
        {
            // Reading in reverse returns the newest events first, so the cap keeps the most recent
            // ones.
            var q = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
            using var reader = new EventLogReader(q);
            int count = 0;
            // count rises after each record, and when it reaches 3000 the next event is null, so
            // no scan handles more than 3000 records.
            for (var e = reader.ReadEvent(); e != null; count++, e = count < 3000 ? reader.ReadEvent() : null)
                using (e)
                {
                    // A record that its handler cannot convert is skipped without a note.
                    try { handle(e); } catch { }
                }
        }
        catch (UnauthorizedAccessException)
        {
            // Errors from opening or reading the log land in these handlers, so Load still returns
            // whatever the other scans found.
            notes.Add(what + ": needs administrator rights.");
        }
        catch (EventLogNotFoundException)
        {
            notes.Add(what + ": log not present on this system.");
        }
        catch (Exception ex)
        {
            // A missing log must not poison the scans that do work.
            notes.Add(what + ": " + ex.Message);
        }
    }
}
