using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace VpnManager.XRay.Core.Utilities
{
    /// <summary>
    /// The IPv4 routing table and TCP listeners of Windows, through the IP Helper API (iphlpapi).
    /// </summary>
    public static class NativeRouting
    {
        private const ushort AfInet = 2;
        private const int TcpTableOwnerPidListener = 3;
        /// <summary>
        /// MIB_IPFORWARD_TABLE2 holds NumEntries, then the rows at their 8-byte alignment.
        /// </summary>
        private const int RouteTableHeaderSize = 8;
        /// <summary>
        /// MIB_TCPROW_OWNER_PID: state, local address, local port, remote address, remote port, pid.
        /// </summary>
        private const int TcpRowSize = 24;

        /// <summary>
        /// SOCKADDR_INET: IPv4 view of the union (family, address; the port is not used), padded to the IPv6 size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 28)]
        public struct SOCKADDR_INET
        {
            [FieldOffset(0)] public ushort si_family;
            [FieldOffset(4)] public uint Ipv4Addr;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct IP_ADDRESS_PREFIX
        {
            public SOCKADDR_INET Prefix;
            public byte PrefixLength;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_IPFORWARD_ROW2
        {
            public ulong InterfaceLuid;
            public uint InterfaceIndex;
            public IP_ADDRESS_PREFIX DestinationPrefix;
            public SOCKADDR_INET NextHop;
            public byte SitePrefixLength;
            public uint ValidLifetime;
            public uint PreferredLifetime;
            public uint Metric;
            public uint Protocol;
            public byte Loopback;
            public byte AutoconfigureAddress;
            public byte Publish;
            public byte Immortal;
            public uint Age;
            public uint Origin;
        }

        [DllImport("iphlpapi.dll")]
        public static extern void InitializeIpForwardEntry(out MIB_IPFORWARD_ROW2 row);

        [DllImport("iphlpapi.dll")]
        public static extern uint CreateIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);

        [DllImport("iphlpapi.dll")]
        public static extern uint DeleteIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);

        [DllImport("iphlpapi.dll")]
        private static extern uint GetIpForwardTable2(ushort family, out IntPtr table);

        [DllImport("iphlpapi.dll")]
        private static extern void FreeMibTable(IntPtr memory);

        [DllImport("iphlpapi.dll")]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int ipVersion, int tableClass, uint reserved);

        /// <summary>
        /// The IPv4 address as it lies in memory (network byte order).
        /// </summary>
        public static uint IPToUint(string ip)
        {
            return BitConverter.ToUInt32(IPAddress.Parse(ip).GetAddressBytes(), 0);
        }

        /// <summary>
        /// Deletes every IPv4 route to destination/prefixLength, on any interface; returns how many.
        /// </summary>
        public static int DeleteRoutesByDestination(string destination, byte prefixLength)
        {
            var address = IPToUint(destination);
            return DeleteRoutes(row => row.DestinationPrefix.Prefix.Ipv4Addr == address
                                       && row.DestinationPrefix.PrefixLength == prefixLength);
        }

        /// <summary>
        /// Deletes the IPv4 routes to destination/prefixLength on one interface; returns how many.
        /// </summary>
        public static int DeleteRoutesByDestinationAndInterface(string destination, byte prefixLength, uint interfaceIndex)
        {
            var address = IPToUint(destination);
            return DeleteRoutes(row => row.InterfaceIndex == interfaceIndex
                                       && row.DestinationPrefix.Prefix.Ipv4Addr == address
                                       && row.DestinationPrefix.PrefixLength == prefixLength);
        }

        /// <summary>
        /// The process that listens on the TCP port over IPv4, or 0 when none does.
        /// </summary>
        public static int GetPidListeningOnPort(int port)
        {
            var size = 0;
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidListener, 0);
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(buffer, ref size, false, AfInet, TcpTableOwnerPidListener, 0) != 0)
                {
                    return 0;
                }

                var count = Marshal.ReadInt32(buffer);
                for (var i = 0; i < count; i++)
                {
                    var row = buffer + sizeof(int) + i * TcpRowSize;
                    // The port sits in network byte order in the low 16 bits.
                    var rawPort = Marshal.ReadInt32(row, 8);
                    if (((rawPort & 0xFF) << 8 | (rawPort >> 8) & 0xFF) == port)
                    {
                        return Marshal.ReadInt32(row, 20);
                    }
                }

                return 0;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static int DeleteRoutes(Func<MIB_IPFORWARD_ROW2, bool> match)
        {
            var result = GetIpForwardTable2(AfInet, out var table);
            if (result != 0)
            {
                throw new Win32Exception((int)result);
            }

            try
            {
                var count = Marshal.ReadInt32(table);
                var rowSize = Marshal.SizeOf<MIB_IPFORWARD_ROW2>();
                var removed = 0;
                for (var i = 0; i < count; i++)
                {
                    var row = Marshal.PtrToStructure<MIB_IPFORWARD_ROW2>(table + RouteTableHeaderSize + i * rowSize);
                    if (match(row) && DeleteIpForwardEntry2(ref row) == 0)
                    {
                        removed++;
                    }
                }

                return removed;
            }
            finally
            {
                FreeMibTable(table);
            }
        }
    }
}
