/*
 * Checks three parts of NetTables. Parse reads byte tables laid out like the iphlpapi TCP and UDP
 * tables. InternetPidsOf picks the PIDs of connections to public peers. IsInternet sorts an
 * address into public or local. The helpers build rows from little-endian DWORDs, raw address
 * bytes and ports.
 */
using System.Buffers.Binary;
using System.Net;
using PulseTM.Core;
using Xunit;

namespace PulseTM.Tests;

public class NetTablesTests
{
    // Builds a table as iphlpapi lays it out: a DWORD count, then rows of DWORDs, with addresses
    // in network order and each port in the first two bytes of its DWORD, high byte first.
    static byte[] Table(int count, params byte[][] rows)
    {
        // The row count comes first, as four bytes in the machine's byte order.
        var t = new List<byte>(BitConverter.GetBytes(count));
        foreach (var r in rows) t.AddRange(r);
        return t.ToArray();
    }
    static byte[] D(uint v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); return b; }
    /// <summary>
    /// The last two bytes are filler, 0xAA and 0xBB, so only the first two may carry the port.
    /// </summary>
    static byte[] P(int port) => new byte[] { (byte)(port >> 8), (byte)port, 0xAA, 0xBB };
    static byte[] A(string ip) => IPAddress.Parse(ip).GetAddressBytes();
    /// <summary>
    /// An IPv4 TCP row runs: state, local address, local port, remote address, remote port, PID.
    /// </summary>
    static byte[] Tcp4(uint state, string local, int lport, string remote, int rport, uint pid) =>
        [.. D(state), .. A(local), .. P(lport), .. A(remote), .. P(rport), .. D(pid)];
    /// <summary>
    /// An IPv6 TCP row runs: local address, scope, local port, remote address, scope, remote port,
    /// state, PID. Both scopes get the same value.
    /// </summary>
    static byte[] Tcp6(string local, int lport, string remote, int rport, uint state, uint pid, uint scope = 0) =>
        [.. A(local), .. D(scope), .. P(lport), .. A(remote), .. D(scope), .. P(rport), .. D(state), .. D(pid)];

    [Fact]
    public void InternetPids_ComeFromTcp4RowsWithAPublicPeer()
    {
        // States 5, 2 and 11 come out as Established, Listen and TimeWait.
        var rows = NetTables.Parse(Table(4,
            Tcp4(5, "192.168.1.20", 50000, "203.0.113.7", 443, 1234),
            Tcp4(5, "192.168.1.20", 50001, "192.168.1.1", 80, 55),
            Tcp4(2, "0.0.0.0", 445, "0.0.0.0", 0, 4),
            Tcp4(11, "192.168.1.20", 50002, "203.0.113.7", 443, 0)), tcp: true, v6: false);

        var c = rows[0];
        Assert.Equal(("TCP", "192.168.1.20:50000", "203.0.113.7:443", "Established", 1234),
            (c.Protocol, c.Local.ToString(), c.Remote!.ToString(), c.State, c.Pid));
        // Skip(2) leaves the listener and the TIME_WAIT row.
        Assert.Equal(["Listen", "TimeWait"], rows.Skip(2).Select(r => r.State));
        // The private peer, the listener and the PID-0 TIME_WAIT leftover don't count.
        Assert.Equal([1234], NetTables.InternetPidsOf(rows));
    }

    [Fact]
    public void Tcp6Rows_KeepScopeAndMapIPv4Peers()
    {
        var rows = NetTables.Parse(Table(3,
            Tcp6("::ffff:192.168.1.20", 50000, "::ffff:203.0.113.7", 443, 5, 300),
            Tcp6("fe80::1", 5000, "fe80::2", 6000, 5, 301, scope: 12),
            Tcp6("fd00::1", 5000, "fd00::9", 22, 5, 302)), tcp: true, v6: true);

        Assert.Equal(3, rows.Count);
        Assert.All(rows, r => Assert.Equal("TCPv6", r.Protocol));
        // The scope ID written in the row ends up on the remote address.
        Assert.Equal(12, rows[1].Remote!.Address.ScopeId);
        Assert.Equal((5000, 6000, 301), (rows[1].Local.Port, rows[1].Remote!.Port, rows[1].Pid));
        // The fe80 link-local and fd00 unique-local peers don't count.
        Assert.Equal([300], NetTables.InternetPidsOf(rows));
    }

    [Fact]
    public void UdpRows_HaveNoPeerAndNeverCountAsInternet()
    {
        // UDP rows hold only a local address, a port and a PID. The IPv6 row also carries a scope
        // DWORD after the address.
        var v4 = NetTables.Parse(Table(1, [.. A("0.0.0.0"), .. P(53), .. D(900)]), tcp: false, v6: false);
        var v6 = NetTables.Parse(Table(1, [.. A("::"), .. D(0), .. P(5353), .. D(901)]), tcp: false, v6: true);

        Assert.Equal(("UDP", 53, 900), (v4[0].Protocol, v4[0].Local.Port, v4[0].Pid));
        Assert.Equal(("UDPv6", 5353, 901), (v6[0].Protocol, v6[0].Local.Port, v6[0].Pid));
        Assert.All(v4.Concat(v6), r => Assert.Null(r.Remote));
        Assert.Empty(NetTables.InternetPidsOf(v4.Concat(v6)));
    }

    /// <summary>
    /// The cases sit at the edges of each local range. For IPv4: 10/8, loopback, unspecified,
    /// 169.254/16, 172.16/12, 192.168/16, 100.64/10, multicast and broadcast. For IPv6:
    /// unspecified, loopback, fc00::/7, multicast and mapped IPv4. Addresses just outside a range,
    /// such as fe00::1, count as public.
    /// </summary>
    [Theory]
    [InlineData("11.0.0.1", true)]
    [InlineData("10.255.255.255", false)]
    [InlineData("127.0.0.1", false)]
    [InlineData("0.0.0.0", false)]
    [InlineData("169.254.10.1", false)]
    [InlineData("172.15.255.255", true)]
    [InlineData("172.16.0.1", false)]
    [InlineData("172.31.255.255", false)]
    [InlineData("172.32.0.1", true)]
    [InlineData("192.168.0.1", false)]
    [InlineData("192.169.0.1", true)]
    [InlineData("100.63.255.255", true)]
    [InlineData("100.64.0.1", false)]
    [InlineData("100.127.255.255", false)]
    [InlineData("100.128.0.1", true)]
    [InlineData("224.0.0.251", false)]
    [InlineData("255.255.255.255", false)]
    [InlineData("2001:db8::1", true)]
    [InlineData("::", false)]
    [InlineData("::1", false)]
    [InlineData("fc00::1", false)]
    [InlineData("fe00::1", true)]
    [InlineData("ff02::fb", false)]
    [InlineData("::ffff:10.1.2.3", false)]
    public void IsInternet_ExcludesLocalRanges(string ip, bool expected) =>
        Assert.Equal(expected, NetTables.IsInternet(IPAddress.Parse(ip)));
}
