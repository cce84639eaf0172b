/*
 * Declares the WinDivert packet-capture API and small helpers that read and write IPv4 header
 * fields and TCP/UDP ports straight from raw packet bytes. It also lays out the address structure
 * WinDivert fills on each receive. With WinDivert, a handle is opened with a filter, layer and
 * flags, then packets are received into a buffer along with a WinDivertAddress. They can be
 * rewritten with these helpers, given fresh checksums and sent back, and finally the handle is
 * closed.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace beltetro.ellaLin.Core.Interop;

internal static class WinDivertNative
{
    private const string DllName = "WinDivert";
    /// <summary>
    /// WinDivertOpen returns -1 on failure rather than zero, so a handle must be compared with this
    /// value.
    /// </summary>
    public static readonly nint InvalidHandle = new IntPtr(-1);
    public const int LayerNetwork = 0;
    public const int LayerFlow = 2;
    public const int EventNetworkPacket = 0;
    public const int EventFlowEstablished = 1;
    public const int EventFlowDeleted = 2;
    public const ulong FlagSniff = 0x0001;
    public const ulong FlagRecvOnly = 0x0004;
    public const byte ProtoTcp = 6;
    public const byte ProtoUdp = 17;

    [DllImport(DllName, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint WinDivertOpen(string filter, int layer, short priority, ulong flags);

    [DllImport(DllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool WinDivertClose(nint handle);

    [DllImport(DllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern bool WinDivertRecv(nint handle, byte* pPacket, uint packetLen, out uint recvLen,
        ref WinDivertAddress addr);

    [DllImport(DllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern bool WinDivertSend(nint handle, byte* pPacket, uint packetLen, out uint sendLen,
        ref WinDivertAddress addr);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern bool WinDivertHelperCalcChecksums(byte* pPacket, uint packetLen,
        ref WinDivertAddress addr, ulong flags);

    /// <summary>
    /// Converts between host and network byte order. On little-endian hosts the bytes swap, e.g.
    /// 8080 = 0x1F90 becomes 0x901F, and the cast drops the bits shifted past 16. Big-endian hosts
    /// get the value back unchanged.
    /// </summary>
    public static ushort SwapPort(ushort port)
        => BitConverter.IsLittleEndian ? (ushort)((port >> 8) | (port << 8)) : port;

    /// <summary>
    /// Bytes 12–15 are read little-endian, so the first address octet lands in the lowest byte.
    /// WriteSrcAddr and WriteDstAddr use the same order, so a value read and written back is
    /// unchanged. A span shorter than 20 bytes throws.
    /// </summary>
    public static uint ReadSrcAddr(ReadOnlySpan<byte> packet)
        => BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(12));

    public static uint ReadDstAddr(ReadOnlySpan<byte> packet)
        => BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(16));

    public static void WriteSrcAddr(Span<byte> packet, uint addr)
        => BinaryPrimitives.WriteUInt32LittleEndian(packet.Slice(12), addr);

    public static void WriteDstAddr(Span<byte> packet, uint addr)
        => BinaryPrimitives.WriteUInt32LittleEndian(packet.Slice(16), addr);

    /// <summary>
    /// The IHL is the low nibble of byte 0, counted in 32-bit words, e.g. 0x45 gives 5 * 4 = 20
    /// bytes. The transport header starts at that offset.
    /// </summary>
    public static int GetIpHeaderLength(ReadOnlySpan<byte> packet) => (packet[0] & 0xF) * 4;

    public static byte GetProtocol(ReadOnlySpan<byte> packet) => packet[9];

    /// <summary>
    /// The span must begin at the TCP or UDP header. Ports sit big-endian at offsets 0 and 2 and
    /// are returned in host order.
    /// </summary>
    public static ushort ReadSrcPort(ReadOnlySpan<byte> transportHeader)
        => BinaryPrimitives.ReadUInt16BigEndian(transportHeader);

    public static ushort ReadDstPort(ReadOnlySpan<byte> transportHeader)
        => BinaryPrimitives.ReadUInt16BigEndian(transportHeader.Slice(2));

    /// <summary>
    /// The struct is 80 bytes. Network and Flow overlap at offset 16, and which view holds valid
    /// data depends on Layer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 80)]
    public struct WinDivertAddress
    {
        [FieldOffset(0)] public long Timestamp;
        [FieldOffset(8)] public uint Flags;
        [FieldOffset(12)] public uint Reserved2;
        [FieldOffset(16)] public WinDivertDataNetwork Network;
        [FieldOffset(16)] public WinDivertDataFlow Flow;

        /// <summary>
        /// Flags packs Layer into bits 0–7 and Event into bits 8–15, with Outbound in bit 17 and
        /// Impostor in bit 19. For example, Flags 0x00020100 gives layer 0, event 1 and Outbound
        /// true.
        /// </summary>
        public byte Layer => (byte)(Flags & 0xFF);
        public byte Event => (byte)((Flags >> 8) & 0xFF);
        public bool Outbound
        {
            get => ((Flags >> 17) & 1) != 0;
            set
            {
                // Sets or clears only bit 17 and leaves the layer, event and other bits in place.
                if (value) Flags |= 1u << 17;
                else Flags &= ~(1u << 17);
            }
        }

        public bool Impostor
        {
            get => ((Flags >> 19) & 1) != 0;
            set
            {
                if (value) Flags |= 1u << 19;
                else Flags &= ~(1u << 19);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WinDivertDataNetwork
    {
        public uint IfIdx;
        public uint SubIfIdx;
    }

    /// <summary>
    /// The 64-byte flow view is only meaningful when Layer equals LayerFlow.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct WinDivertDataFlow
    {
        [FieldOffset(0)] public ulong Endpoint;
        [FieldOffset(8)] public ulong ParentEndpoint;
        [FieldOffset(16)] public uint ProcessId;
        /// <summary>
        /// The local and remote address arrays start at 20 and 36. Offsets 20 and 36 are their first
        /// 32-bit words, which is where WinDivert keeps an IPv4 address.
        /// </summary>
        [FieldOffset(20)] public uint LocalAddrV4;
        [FieldOffset(36)] public uint RemoteAddrV4;
        [FieldOffset(52)] public ushort LocalPort;
        [FieldOffset(54)] public ushort RemotePort;
        [FieldOffset(56)] public byte Protocol;
    }
}
