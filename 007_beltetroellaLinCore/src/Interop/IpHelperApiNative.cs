using System.Net;
using System.Runtime.InteropServices;

namespace beltetro.ellaLin.Core.Interop;

/// <summary>
/// One row of the IPv4 route table (MIB_IPFORWARDROW). Addresses and masks are in network byte
/// order, as <see cref="IpHelperApiNative.ToNative"/> gives them.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MibIpForwardRow
{
    public uint Destination;
    public uint Mask;
    public uint Policy;
    public uint NextHop;
    public uint InterfaceIndex;
    public uint Type;
    public uint Protocol;
    public uint Age;
    public uint NextHopAs;
    public uint Metric1;
    public uint Metric2;
    public uint Metric3;
    public uint Metric4;
    public uint Metric5;
}

/// <summary>
/// The IP Helper and DNS client calls the program makes: the IPv4 route table and the resolver
/// cache.
/// </summary>
internal static class IpHelperApiNative
{
    private const int ErrorInsufficientBuffer = 122;

    [DllImport("dnsapi.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DnsFlushResolverCache();

    [DllImport("iphlpapi.dll")]
    internal static extern int CreateIpForwardEntry(ref MibIpForwardRow route);

    [DllImport("iphlpapi.dll")]
    internal static extern int DeleteIpForwardEntry(ref MibIpForwardRow route);

    [DllImport("iphlpapi.dll")]
    private static extern int GetIpForwardTable(IntPtr table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order);

    internal static uint ToNative(IPAddress address) => BitConverter.ToUInt32(address.GetAddressBytes(), 0);

    /// <summary>
    /// The IPv4 route table; empty when it cannot be read.
    /// </summary>
    internal static List<MibIpForwardRow> GetRoutes()
    {
        var size = 0;
        if (GetIpForwardTable(IntPtr.Zero, ref size, false) != ErrorInsufficientBuffer)
        {
            return [];
        }

        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (GetIpForwardTable(buffer, ref size, false) != 0)
            {
                return [];
            }

            // The table is a row count followed by the rows.
            var count = Marshal.ReadInt32(buffer);
            var rowSize = Marshal.SizeOf<MibIpForwardRow>();
            var routes = new List<MibIpForwardRow>(count);
            for (var i = 0; i < count; i++)
            {
                routes.Add(Marshal.PtrToStructure<MibIpForwardRow>(buffer + sizeof(int) + i * rowSize));
            }

            return routes;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
