// Written from the Windows SDK's declarations (fwptypes.h) in the shape that
// Microsoft.Windows.CsWin32 generates, for the generated files beside it.
using System.Runtime.InteropServices;
using Windows.Win32.Security;

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    internal enum FWP_DATA_TYPE : int
    {
        FWP_EMPTY = 0,
        FWP_UINT8 = 1,
        FWP_UINT16 = 2,
        FWP_UINT32 = 3,
        FWP_UINT64 = 4,
        FWP_INT8 = 5,
        FWP_INT16 = 6,
        FWP_INT32 = 7,
        FWP_INT64 = 8,
        FWP_FLOAT = 9,
        FWP_DOUBLE = 10,
        FWP_BYTE_ARRAY16_TYPE = 11,
        FWP_BYTE_BLOB_TYPE = 12,
        FWP_SID = 13,
        FWP_SECURITY_DESCRIPTOR_TYPE = 14,
        FWP_TOKEN_INFORMATION_TYPE = 15,
        FWP_TOKEN_ACCESS_INFORMATION_TYPE = 16,
        FWP_UNICODE_STRING_TYPE = 17,
        FWP_BYTE_ARRAY6_TYPE = 18,
        FWP_SINGLE_DATA_TYPE_MAX = 255,
        FWP_V4_ADDR_MASK = 256,
        FWP_V6_ADDR_MASK = 257,
        FWP_RANGE_TYPE = 258,
        FWP_DATA_TYPE_MAX = 259,
    }

    internal enum FWP_MATCH_TYPE : int
    {
        FWP_MATCH_EQUAL = 0,
        FWP_MATCH_GREATER = 1,
        FWP_MATCH_LESS = 2,
        FWP_MATCH_GREATER_OR_EQUAL = 3,
        FWP_MATCH_LESS_OR_EQUAL = 4,
        FWP_MATCH_RANGE = 5,
        FWP_MATCH_FLAGS_ALL_SET = 6,
        FWP_MATCH_FLAGS_ANY_SET = 7,
        FWP_MATCH_FLAGS_NONE_SET = 8,
        FWP_MATCH_EQUAL_CASE_INSENSITIVE = 9,
        FWP_MATCH_NOT_EQUAL = 10,
        FWP_MATCH_PREFIX = 11,
        FWP_MATCH_NOT_PREFIX = 12,
        FWP_MATCH_TYPE_MAX = 13,
    }

    /// <summary>The action codes combine FWP_ACTION_FLAG_TERMINATING, _NON_TERMINATING and _CALLOUT.</summary>
    internal enum FWP_ACTION_TYPE : uint
    {
        FWP_ACTION_BLOCK = 0x1001,
        FWP_ACTION_PERMIT = 0x1002,
        FWP_ACTION_CALLOUT_TERMINATING = 0x5003,
        FWP_ACTION_CALLOUT_INSPECTION = 0x6004,
        FWP_ACTION_CALLOUT_UNKNOWN = 0x4005,
        FWP_ACTION_CONTINUE = 0x2006,
        FWP_ACTION_NONE = 0x7,
        FWP_ACTION_NONE_NO_MATCH = 0x8,
    }

    internal unsafe struct FWP_BYTE_BLOB
    {
        internal uint size;

        internal byte* data;
    }

    internal unsafe struct FWP_BYTE_ARRAY6
    {
        internal fixed byte byteArray6[6];
    }

    internal unsafe struct FWP_BYTE_ARRAY16
    {
        internal fixed byte byteArray16[16];
    }

    /// <summary>Address and mask in host byte order.</summary>
    internal struct FWP_V4_ADDR_AND_MASK
    {
        internal uint addr;

        internal uint mask;
    }

    internal unsafe struct FWP_V6_ADDR_AND_MASK
    {
        internal fixed byte addr[16];

        internal byte prefixLength;
    }

    internal struct FWP_RANGE0
    {
        internal FWP_VALUE0 valueLow;

        internal FWP_VALUE0 valueHigh;
    }

    internal unsafe struct FWP_TOKEN_INFORMATION
    {
        internal uint sidCount;

        internal SID_AND_ATTRIBUTES* sids;

        internal uint restrictedSidCount;

        internal SID_AND_ATTRIBUTES* restrictedSids;
    }
}
