using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using Windows.Win32.Security;
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
    internal struct FWPM_PROVIDER_CONTEXT0
    {
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0.providerContextKey"/>
        internal global::System.Guid providerContextKey;
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0.displayData"/>
        internal FWPM_DISPLAY_DATA0 displayData;
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0.flags"/>
        internal uint flags;
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0.providerKey"/>
        internal unsafe global::System.Guid* providerKey;
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0.providerData"/>
        internal FWP_BYTE_BLOB providerData;
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0.type"/>
        internal FWPM_PROVIDER_CONTEXT_TYPE type;
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0._Anonymous_e__Union"/>
        internal _Anonymous_e__Union Anonymous;
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0.providerContextId"/>
        internal ulong providerContextId;
    
        [StructLayout(LayoutKind.Explicit)]
        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
        internal struct _Anonymous_e__Union
        {
            /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0._Anonymous_e__Union.keyingPolicy"/>
            [FieldOffset(0)]
            internal unsafe IPSEC_KEYING_POLICY0* keyingPolicy;
    
            /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0._Anonymous_e__Union.ikeQmTransportPolicy"/>
            [FieldOffset(0)]
            internal unsafe IPSEC_TRANSPORT_POLICY0* ikeQmTransportPolicy;
    
            /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0._Anonymous_e__Union.ikeQmTunnelPolicy"/>
            [FieldOffset(0)]
            internal unsafe IPSEC_TUNNEL_POLICY0* ikeQmTunnelPolicy;
    
            /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0._Anonymous_e__Union.authipQmTransportPolicy"/>
            [FieldOffset(0)]
            internal unsafe IPSEC_TRANSPORT_POLICY0* authipQmTransportPolicy;
    
            /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0._Anonymous_e__Union.authipQmTunnelPolicy"/>
            [FieldOffset(0)]
            internal unsafe IPSEC_TUNNEL_POLICY0* authipQmTunnelPolicy;
    
            /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0._Anonymous_e__Union.ikeMmPolicy"/>
            [FieldOffset(0)]
            internal unsafe IKEEXT_POLICY0* ikeMmPolicy;
    
            /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0._Anonymous_e__Union.authIpMmPolicy"/>
            [FieldOffset(0)]
            internal unsafe IKEEXT_POLICY0* authIpMmPolicy;
    
            /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0._Anonymous_e__Union.dataBuffer"/>
            [FieldOffset(0)]
            internal unsafe FWP_BYTE_BLOB* dataBuffer;
    
            /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT0._Anonymous_e__Union.classifyOptions"/>
            [FieldOffset(0)]
            internal unsafe FWPM_CLASSIFY_OPTIONS0* classifyOptions;
        }
    }
}
