// Stands in for SessionExtensions of the H.Firewall package, which NuGet here does not serve.
// Written from its callers: the provider, the sublayer and the broad filters of a firewall
// session, added inside the session's transaction over H.Wfp.
using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using H.Wfp;
using H.Wfp.Interop;
using Windows.Win32;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace H.Firewall;

[System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
public static class SessionExtensions
{
    private const string Name = "H.Firewall";

    /// <summary>The private IPv4 networks and multicast.</summary>
    private static readonly (string Address, string Mask)[] LocalNetworks =
    [
        ("10.0.0.0", "255.0.0.0"),
        ("172.16.0.0", "255.240.0.0"),
        ("192.168.0.0", "255.255.0.0"),
        ("224.0.0.0", "240.0.0.0"),
    ];

    /// <summary>
    /// Adds a new provider and a sublayer of the highest weight that belongs to it, and returns
    /// their keys for the filters.
    /// </summary>
    public static unsafe (Guid ProviderKey, Guid SubLayerKey) RegisterKeys(SafeHandle engineHandle)
    {
        var providerKey = Guid.NewGuid();
        var subLayerKey = Guid.NewGuid();
        fixed (char* name = Name)
        {
            var provider = new FWPM_PROVIDER0 { providerKey = providerKey };
            provider.displayData.name = name;
            PInvoke.FwpmProviderAdd0(engineHandle, provider, default).ThrowIfFailed(nameof(PInvoke.FwpmProviderAdd0));

            var subLayer = new FWPM_SUBLAYER0 { subLayerKey = subLayerKey, providerKey = &providerKey, weight = ushort.MaxValue };
            subLayer.displayData.name = name;
            PInvoke.FwpmSubLayerAdd0(engineHandle, subLayer, default).ThrowIfFailed(nameof(PInvoke.FwpmSubLayerAdd0));
        }

        return (providerKey, subLayerKey);
    }

    public static void BlockAll(SafeHandle engineHandle, Guid providerKey, Guid subLayerKey, byte weight)
    {
        foreach (var layerKey in Layers.V4.Values.Concat(Layers.V6.Values))
        {
            using var conditions = new FilterConditions();
            WfpMethods.AddFilter(engineHandle, ActionType.Block, providerKey, subLayerKey, layerKey, weight, conditions, Name, "Block all");
        }
    }

    public static void PermitLoopback(SafeHandle engineHandle, Guid providerKey, Guid subLayerKey, byte weight)
    {
        foreach (var layerKey in Layers.V4.Values.Concat(Layers.V6.Values))
        {
            using var conditions = new FilterConditions().AddUInt32(
                PInvoke.FWPM_CONDITION_FLAGS, PInvoke.FWP_CONDITION_FLAG_IS_LOOPBACK, FWP_MATCH_TYPE.FWP_MATCH_FLAGS_ALL_SET);
            WfpMethods.AddFilter(engineHandle, ActionType.Permit, providerKey, subLayerKey, layerKey, weight, conditions, Name, "Permit loopback");
        }
    }

    public static void PermitLan(SafeHandle engineHandle, Guid providerKey, Guid subLayerKey, byte weight)
    {
        foreach (var layerKey in Layers.V4.Values)
        {
            foreach (var (address, mask) in LocalNetworks)
            {
                WfpMethods.AddSubNetworkV4(
                    engineHandle, ActionType.Permit, providerKey, subLayerKey, layerKey, weight,
                    IPAddress.Parse(address), IPAddress.Parse(mask), false, Name, "Permit the local network");
            }
        }
    }

    /// <summary>The engine's id of the program at the path; the handle frees it.</summary>
    public static unsafe SafeFwpmHandle GetAppId(string fileName)
    {
        PInvoke.FwpmGetAppIdFromFileName0(fileName, out var appId).ThrowIfFailed(nameof(PInvoke.FwpmGetAppIdFromFileName0));
        return new SafeFwpmHandle((IntPtr)appId, true);
    }
}
