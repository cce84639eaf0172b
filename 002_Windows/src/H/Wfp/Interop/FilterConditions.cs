using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using H.Wfp.Extensions;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace H.Wfp.Interop
{
    /// <summary>
    /// The conditions of one filter, with the native memory that their values point to; that memory
    /// lives until Dispose, so the filter must be added before. The engine ORs conditions on one
    /// field and ANDs the fields.
    /// </summary>
    internal sealed unsafe class FilterConditions : IDisposable
    {
        private readonly List<FWPM_FILTER_CONDITION0> _items = new();
        private readonly List<IntPtr> _allocations = new();

        internal ReadOnlySpan<FWPM_FILTER_CONDITION0> Items => CollectionsMarshal.AsSpan(_items);

        internal FilterConditions AddUInt8(Guid fieldKey, byte value)
        {
            var value0 = new FWP_CONDITION_VALUE0 { type = FWP_DATA_TYPE.FWP_UINT8 };
            value0.Anonymous.uint8 = value;
            return Add(fieldKey, FWP_MATCH_TYPE.FWP_MATCH_EQUAL, value0);
        }

        internal FilterConditions AddUInt16(Guid fieldKey, ushort value)
        {
            var value0 = new FWP_CONDITION_VALUE0 { type = FWP_DATA_TYPE.FWP_UINT16 };
            value0.Anonymous.uint16 = value;
            return Add(fieldKey, FWP_MATCH_TYPE.FWP_MATCH_EQUAL, value0);
        }

        /// <summary>An IPv4 address goes in as a number in host byte order.</summary>
        internal FilterConditions AddUInt32(Guid fieldKey, uint value, FWP_MATCH_TYPE matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL)
        {
            var value0 = new FWP_CONDITION_VALUE0 { type = FWP_DATA_TYPE.FWP_UINT32 };
            value0.Anonymous.uint32 = value;
            return Add(fieldKey, matchType, value0);
        }

        internal FilterConditions AddUInt64(Guid fieldKey, ulong value)
        {
            var pointer = (ulong*)Allocate(sizeof(ulong));
            *pointer = value;
            var value0 = new FWP_CONDITION_VALUE0 { type = FWP_DATA_TYPE.FWP_UINT64 };
            value0.Anonymous.uint64 = pointer;
            return Add(fieldKey, FWP_MATCH_TYPE.FWP_MATCH_EQUAL, value0);
        }

        internal FilterConditions AddV4AddressAndMask(Guid fieldKey, IPAddress address, IPAddress mask)
        {
            var pointer = (FWP_V4_ADDR_AND_MASK*)Allocate(sizeof(FWP_V4_ADDR_AND_MASK));
            pointer->addr = address.ToInteger();
            pointer->mask = mask.ToInteger();
            var value0 = new FWP_CONDITION_VALUE0 { type = FWP_DATA_TYPE.FWP_V4_ADDR_MASK };
            value0.Anonymous.v4AddrMask = pointer;
            return Add(fieldKey, FWP_MATCH_TYPE.FWP_MATCH_EQUAL, value0);
        }

        /// <summary>The blob stays owned by the handle, which the caller keeps open until the filter is added.</summary>
        internal FilterConditions AddByteBlob(Guid fieldKey, SafeFwpmHandle blob)
        {
            var value0 = new FWP_CONDITION_VALUE0 { type = FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE };
            value0.Anonymous.byteBlob = (FWP_BYTE_BLOB*)blob.DangerousGetHandle();
            return Add(fieldKey, FWP_MATCH_TYPE.FWP_MATCH_EQUAL, value0);
        }

        public void Dispose()
        {
            foreach (var allocation in _allocations)
            {
                Marshal.FreeHGlobal(allocation);
            }

            _allocations.Clear();
        }

        private FilterConditions Add(Guid fieldKey, FWP_MATCH_TYPE matchType, FWP_CONDITION_VALUE0 value)
        {
            _items.Add(new FWPM_FILTER_CONDITION0 { fieldKey = fieldKey, matchType = matchType, conditionValue = value });
            return this;
        }

        private void* Allocate(int size)
        {
            var allocation = Marshal.AllocHGlobal(size);
            _allocations.Add(allocation);
            return allocation.ToPointer();
        }
    }
}
