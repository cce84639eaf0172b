using System;
using System.Collections.Generic;
using Windows.Win32;

namespace H.Wfp
{
    /// <summary>
    /// The filtering layers that a firewall filters on, by family: where connections are made
    /// (connect) and where they are accepted (receive/accept).
    /// </summary>
    public static class Layers
    {
        public static IReadOnlyDictionary<string, Guid> V4 { get; } = new Dictionary<string, Guid>
        {
            ["ALE_AUTH_CONNECT_V4"] = PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
            ["ALE_AUTH_RECV_ACCEPT_V4"] = PInvoke.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4,
        };

        public static IReadOnlyDictionary<string, Guid> V6 { get; } = new Dictionary<string, Guid>
        {
            ["ALE_AUTH_CONNECT_V6"] = PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6,
            ["ALE_AUTH_RECV_ACCEPT_V6"] = PInvoke.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6,
        };
    }
}
