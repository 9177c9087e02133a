using System.Buffers.Binary;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace PulseTM.Core;

/// <summary>The system's TCP connections and UDP listeners with their owning processes (iphlpapi).</summary>
public static class NetTables
{
    /// <summary>One row of a table. Remote is null for UDP, which has no peer and no state.</summary>
    public sealed record Conn(string Protocol, IPEndPoint Local, IPEndPoint? Remote, string State, int Pid);

    const int AF_INET = 2, AF_INET6 = 23;
    const int TCP_TABLE_OWNER_PID_ALL = 5, UDP_TABLE_OWNER_PID = 1;
    const uint ERROR_INSUFFICIENT_BUFFER = 122;

    // A blittable byte[] is pinned for the call, so the table is written straight into it; a null
    // buffer asks only for the size.
    [DllImport("iphlpapi.dll")]
    static extern uint GetExtendedTcpTable([Out] byte[]? table, ref int size, bool order, int af, int tableClass, uint reserved);
    [DllImport("iphlpapi.dll")]
    static extern uint GetExtendedUdpTable([Out] byte[]? table, ref int size, bool order, int af, int tableClass, uint reserved);

    /// <summary>Every TCP connection and UDP listener, IPv4 then IPv6. Throws if a table can't be read.</summary>
    public static List<Conn> Read()
    {
        var all = Tcp();
        all.AddRange(Parse(Table(false, AF_INET), false, false));
        all.AddRange(Parse(Table(false, AF_INET6), false, true));
        return all;
    }

    public static List<Conn> Tcp()
    {
        var all = Parse(Table(true, AF_INET), true, false);
        all.AddRange(Parse(Table(true, AF_INET6), true, true));
        return all;
    }

    /// <summary>The PIDs with a TCP connection to an address on the internet (Sampler → ProcInfo.HasInternet).</summary>
    public static HashSet<int> InternetPids() => InternetPidsOf(Tcp());

    /// <summary>PID 0 owns the TIME_WAIT leftovers of closed sockets, which belong to no process.</summary>
    internal static HashSet<int> InternetPidsOf(IEnumerable<Conn> rows) =>
        rows.Where(c => c.Pid > 0 && c.Remote != null && IsInternet(c.Remote.Address)).Select(c => c.Pid).ToHashSet();

    static byte[] Table(bool tcp, int af)
    {
        int size = 0;
        byte[]? buf = null;
        // The table can grow between the size query and the read, which fails again with the new
        // size; a few rounds settle it.
        for (int i = 0; i < 5; i++)
        {
            uint rc = tcp ? GetExtendedTcpTable(buf, ref size, true, af, TCP_TABLE_OWNER_PID_ALL, 0)
                          : GetExtendedUdpTable(buf, ref size, true, af, UDP_TABLE_OWNER_PID, 0);
            if (rc == 0 && buf != null) return buf;
            if (rc != 0 && rc != ERROR_INSUFFICIENT_BUFFER) throw new Win32Exception((int)rc);
            buf = new byte[size];
        }
        throw new Win32Exception((int)ERROR_INSUFFICIENT_BUFFER);
    }

    static readonly string[] States = { "", "Closed", "Listen", "SynSent", "SynReceived", "Established", "FinWait1",
        "FinWait2", "CloseWait", "Closing", "LastAck", "TimeWait", "DeleteTcb" };

    /// <summary>
    /// Parses a MIB_TCPTABLE_OWNER_PID, MIB_TCP6TABLE_OWNER_PID, MIB_UDPTABLE_OWNER_PID or
    /// MIB_UDP6TABLE_OWNER_PID: a DWORD row count, then rows of DWORDs (little-endian) with the
    /// addresses in network order.
    /// </summary>
    internal static List<Conn> Parse(ReadOnlySpan<byte> t, bool tcp, bool v6)
    {
        // Row layouts:
        //   TCP4 state, local addr, local port, remote addr, remote port, pid                  24 bytes
        //   TCP6 local addr[16], scope, local port, remote addr[16], scope, remote port, state, pid  56
        //   UDP4 local addr, local port, pid                                                   12
        //   UDP6 local addr[16], scope, local port, pid                                        28
        int rowSize = tcp ? (v6 ? 56 : 24) : (v6 ? 28 : 12);
        var list = new List<Conn>();
        if (t.Length < 4) return list;
        // Only whole rows inside the buffer are read, whatever the count says.
        long n = Math.Min(U(t, 0), (t.Length - 4) / rowSize);
        string proto = (tcp ? "TCP" : "UDP") + (v6 ? "v6" : "");
        for (int i = 0; i < n; i++)
        {
            var r = t.Slice(4 + i * rowSize, rowSize);
            if (!tcp)
                list.Add(v6 ? new Conn(proto, new IPEndPoint(new IPAddress(r[..16], U(r, 16)), Port(r, 20)), null, "", (int)U(r, 24))
                            : new Conn(proto, new IPEndPoint(new IPAddress(r[..4]), Port(r, 4)), null, "", (int)U(r, 8)));
            else if (v6)
                list.Add(new Conn(proto, new IPEndPoint(new IPAddress(r[..16], U(r, 16)), Port(r, 20)),
                    new IPEndPoint(new IPAddress(r.Slice(24, 16), U(r, 40)), Port(r, 44)), State(U(r, 48)), (int)U(r, 52)));
            else
                list.Add(new Conn(proto, new IPEndPoint(new IPAddress(r.Slice(4, 4)), Port(r, 8)),
                    new IPEndPoint(new IPAddress(r.Slice(12, 4)), Port(r, 16)), State(U(r, 0)), (int)U(r, 20)));
        }
        return list;
    }

    static uint U(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);
    /// <summary>The port sits in the low 16 bits of its DWORD in network order: its first two bytes, high byte first.</summary>
    static int Port(ReadOnlySpan<byte> b, int at) => b[at] << 8 | b[at + 1];
    static string State(uint s) => s < States.Length ? States[s] : s.ToString();

    /// <summary>
    /// False for the addresses that never leave the machine or the local network: unspecified,
    /// loopback, link-local, private (10/8, 172.16/12, 192.168/16), carrier-grade NAT (100.64/10),
    /// IPv6 unique-local (fc00::/7) and site-local (fec0::/10), multicast and the 240/4 block.
    /// </summary>
    internal static bool IsInternet(IPAddress a)
    {
        // Dual-stack sockets list IPv4 peers as ::ffff:a.b.c.d in the IPv6 table.
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        Span<byte> b = stackalloc byte[16];
        a.TryWriteBytes(b, out _);
        if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            return !(b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224
                || b[0] == 169 && b[1] == 254 || b[0] == 172 && (b[1] & 0xF0) == 16
                || b[0] == 192 && b[1] == 168 || b[0] == 100 && (b[1] & 0xC0) == 64);
        // :: and ::1 are fifteen zero bytes and then 0 or 1; the scope id plays no part.
        bool unspecOrLoop = b[..15].IndexOfAnyExcept((byte)0) < 0 && b[15] <= 1;
        return !(unspecOrLoop || a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || a.IsIPv6Multicast || (b[0] & 0xFE) == 0xFC);
    }
}
