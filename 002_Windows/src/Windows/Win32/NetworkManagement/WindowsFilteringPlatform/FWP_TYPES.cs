// Written from the Windows SDK's declarations (fwptypes.h) in the shape that
// Microsoft.Windows.CsWin32 generates, for the generated files beside it.

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    /// <summary>The value types that the filters here are built from.</summary>
    internal enum FWP_DATA_TYPE : int
    {
        FWP_UINT8 = 1,
        FWP_UINT16 = 2,
        FWP_UINT32 = 3,
        FWP_UINT64 = 4,
        FWP_BYTE_BLOB_TYPE = 12,
        FWP_V4_ADDR_MASK = 256,
    }

    internal enum FWP_MATCH_TYPE : int
    {
        FWP_MATCH_EQUAL = 0,
        FWP_MATCH_FLAGS_ALL_SET = 6,
    }

    /// <summary>The terminating actions; the codes combine FWP_ACTION_FLAG_TERMINATING with the action.</summary>
    internal enum FWP_ACTION_TYPE : uint
    {
        FWP_ACTION_BLOCK = 0x1001,
        FWP_ACTION_PERMIT = 0x1002,
    }

    internal unsafe struct FWP_BYTE_BLOB
    {
        internal uint size;

        internal byte* data;
    }

    /// <summary>Address and mask in host byte order.</summary>
    internal struct FWP_V4_ADDR_AND_MASK
    {
        internal uint addr;

        internal uint mask;
    }

    // The values below are only pointed to by the condition and value unions, and nothing here
    // fills one: they are declared without their fields.
    internal struct FWP_BYTE_ARRAY6 { }

    internal struct FWP_BYTE_ARRAY16 { }

    internal struct FWP_V6_ADDR_AND_MASK { }

    internal struct FWP_RANGE0 { }

    internal struct FWP_TOKEN_INFORMATION { }
}
