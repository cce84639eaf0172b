using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using H.Wfp.Extensions;
using H.Wfp.Interop;
using Windows.Win32;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace H.Wfp
{
    /// <summary>
    /// Each call adds one filter to an open session, in its running transaction: the given layer,
    /// the session's provider and sublayer, a weight from 0 to 15, and the conditions that the name
    /// says. Ports and protocols are the same fields on both families, so the V4 calls serve the
    /// IPv6 layers too.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
    public static class WfpMethods
    {
        internal const byte UdpProtocol = 17;
        internal const ushort DnsPort = 53;

        public static void AddAppId(SafeHandle engineHandle, ActionType action, Guid providerKey, Guid subLayerKey, Guid layerKey, SafeFwpmHandle appId, byte weight, string name, string description)
        {
            using var conditions = new FilterConditions().AddByteBlob(PInvoke.FWPM_CONDITION_ALE_APP_ID, appId);
            AddFilter(engineHandle, action, providerKey, subLayerKey, layerKey, weight, conditions, name, description);
        }

        public static void AddAddressV4(SafeHandle engineHandle, ActionType action, Guid providerKey, Guid subLayerKey, Guid layerKey, byte weight, IEnumerable<IPAddress> addresses, string name, string description)
        {
            using var conditions = AddressV4Conditions(addresses);
            AddFilter(engineHandle, action, providerKey, subLayerKey, layerKey, weight, conditions, name, description);
        }

        public static void AddSubNetworkV4(SafeHandle engineHandle, ActionType action, Guid providerKey, Guid subLayerKey, Guid layerKey, byte weight, IPAddress address, IPAddress mask, bool isLocal, string name, string description)
        {
            using var conditions = SubNetworkV4Conditions(address, mask, isLocal);
            AddFilter(engineHandle, action, providerKey, subLayerKey, layerKey, weight, conditions, name, description);
        }

        public static void BlockDns(SafeHandle engineHandle, Guid providerKey, Guid subLayerKey, Guid layerKey, byte weight, string name, string description)
        {
            using var conditions = DnsConditions();
            AddFilter(engineHandle, ActionType.Block, providerKey, subLayerKey, layerKey, weight, conditions, name, description);
        }

        public static void PermitNetworkInterface(SafeHandle engineHandle, Guid providerKey, Guid subLayerKey, Guid layerKey, byte weight, ulong interfaceLuid, string name, string description)
        {
            using var conditions = new FilterConditions().AddUInt64(PInvoke.FWPM_CONDITION_IP_LOCAL_INTERFACE, interfaceLuid);
            AddFilter(engineHandle, ActionType.Permit, providerKey, subLayerKey, layerKey, weight, conditions, name, description);
        }

        public static void PermitProtocolV4(SafeHandle engineHandle, Guid providerKey, Guid subLayerKey, Guid layerKey, byte weight, byte protocol, string name, string description)
        {
            using var conditions = new FilterConditions().AddUInt8(PInvoke.FWPM_CONDITION_IP_PROTOCOL, protocol);
            AddFilter(engineHandle, ActionType.Permit, providerKey, subLayerKey, layerKey, weight, conditions, name, description);
        }

        public static void PermitUdpPortV4(SafeHandle engineHandle, Guid providerKey, Guid subLayerKey, Guid layerKey, byte weight, ushort port, string name, string description)
        {
            using var conditions = UdpPortConditions(port);
            AddFilter(engineHandle, ActionType.Permit, providerKey, subLayerKey, layerKey, weight, conditions, name, description);
        }

        /// <summary>Any of the addresses, each compared whole with the remote address.</summary>
        internal static FilterConditions AddressV4Conditions(IEnumerable<IPAddress> addresses)
        {
            var conditions = new FilterConditions();
            foreach (var address in addresses)
            {
                conditions.AddUInt32(PInvoke.FWPM_CONDITION_IP_REMOTE_ADDRESS, address.ToInteger());
            }

            return conditions;
        }

        /// <summary>The local or the remote address within the network; 0.0.0.0/0.0.0.0 matches every address.</summary>
        internal static FilterConditions SubNetworkV4Conditions(IPAddress address, IPAddress mask, bool isLocal)
        {
            var fieldKey = isLocal ? PInvoke.FWPM_CONDITION_IP_LOCAL_ADDRESS : PInvoke.FWPM_CONDITION_IP_REMOTE_ADDRESS;
            return new FilterConditions().AddV4AddressAndMask(fieldKey, address, mask);
        }

        /// <summary>Remote port 53 over any protocol, so DNS over TCP is caught as well as over UDP.</summary>
        internal static FilterConditions DnsConditions()
        {
            return new FilterConditions().AddUInt16(PInvoke.FWPM_CONDITION_IP_REMOTE_PORT, DnsPort);
        }

        internal static FilterConditions UdpPortConditions(ushort port)
        {
            return new FilterConditions()
                .AddUInt8(PInvoke.FWPM_CONDITION_IP_PROTOCOL, UdpProtocol)
                .AddUInt16(PInvoke.FWPM_CONDITION_IP_REMOTE_PORT, port);
        }

        /// <summary>Only blocks and permits: a callout action needs a callout, which no filter here has.</summary>
        internal static FWP_ACTION_TYPE ToFwpActionType(this ActionType action)
        {
            return action switch
            {
                ActionType.Block => FWP_ACTION_TYPE.FWP_ACTION_BLOCK,
                ActionType.Permit => FWP_ACTION_TYPE.FWP_ACTION_PERMIT,
                _ => throw new ArgumentOutOfRangeException(nameof(action), action, "Only Block and Permit filters are added."),
            };
        }

        internal static unsafe ulong AddFilter(SafeHandle engineHandle, ActionType action, Guid providerKey, Guid subLayerKey, Guid layerKey, byte weight, FilterConditions conditions, string name, string description)
        {
            fixed (char* namePointer = name)
            fixed (char* descriptionPointer = description)
            fixed (FWPM_FILTER_CONDITION0* conditionPointer = conditions.Items)
            {
                var filter = new FWPM_FILTER0
                {
                    displayData = new FWPM_DISPLAY_DATA0 { name = namePointer, description = descriptionPointer },
                    providerKey = &providerKey,
                    layerKey = layerKey,
                    subLayerKey = subLayerKey,
                    numFilterConditions = (uint)conditions.Items.Length,
                    filterCondition = conditionPointer,
                };
                filter.weight.type = FWP_DATA_TYPE.FWP_UINT8;
                filter.weight.Anonymous.uint8 = weight;
                filter.action.type = action.ToFwpActionType();

                ulong id;
                PInvoke.FwpmFilterAdd0(engineHandle, filter, default, &id).ThrowIfFailed(nameof(PInvoke.FwpmFilterAdd0));
                return id;
            }
        }

        /// <summary>The filtering engine returns zero on success, else a Win32 or FWP_E_* code.</summary>
        internal static void ThrowIfFailed(this uint result, string function)
        {
            if (result != 0)
            {
                throw new Win32Exception(unchecked((int)result), $"{function} failed: 0x{result:X8}.");
            }
        }
    }
}
