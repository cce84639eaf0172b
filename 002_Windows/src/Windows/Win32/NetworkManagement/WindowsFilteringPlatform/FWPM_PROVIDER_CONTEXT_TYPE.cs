using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using Windows.Win32.Security;
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    /// <include file='FWPM_PROVIDER_CONTEXT_TYPE.xml' path='doc/member[@name="FWPM_PROVIDER_CONTEXT_TYPE"]/*' />
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
    internal enum FWPM_PROVIDER_CONTEXT_TYPE : int
    {
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT_TYPE.FWPM_IPSEC_KEYING_CONTEXT"/>
        FWPM_IPSEC_KEYING_CONTEXT = 0,
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT_TYPE.FWPM_IPSEC_IKE_QM_TRANSPORT_CONTEXT"/>
        FWPM_IPSEC_IKE_QM_TRANSPORT_CONTEXT = 1,
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT_TYPE.FWPM_IPSEC_IKE_QM_TUNNEL_CONTEXT"/>
        FWPM_IPSEC_IKE_QM_TUNNEL_CONTEXT = 2,
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT_TYPE.FWPM_IPSEC_AUTHIP_QM_TRANSPORT_CONTEXT"/>
        FWPM_IPSEC_AUTHIP_QM_TRANSPORT_CONTEXT = 3,
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT_TYPE.FWPM_IPSEC_AUTHIP_QM_TUNNEL_CONTEXT"/>
        FWPM_IPSEC_AUTHIP_QM_TUNNEL_CONTEXT = 4,
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT_TYPE.FWPM_IPSEC_IKE_MM_CONTEXT"/>
        FWPM_IPSEC_IKE_MM_CONTEXT = 5,
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT_TYPE.FWPM_IPSEC_AUTHIP_MM_CONTEXT"/>
        FWPM_IPSEC_AUTHIP_MM_CONTEXT = 6,
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT_TYPE.FWPM_CLASSIFY_OPTIONS_CONTEXT"/>
        FWPM_CLASSIFY_OPTIONS_CONTEXT = 7,
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT_TYPE.FWPM_GENERAL_CONTEXT"/>
        FWPM_GENERAL_CONTEXT = 8,
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT_TYPE.FWPM_IPSEC_IKEV2_QM_TUNNEL_CONTEXT"/>
        FWPM_IPSEC_IKEV2_QM_TUNNEL_CONTEXT = 9,
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT_TYPE.FWPM_IPSEC_IKEV2_MM_CONTEXT"/>
        FWPM_IPSEC_IKEV2_MM_CONTEXT = 10,
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT_TYPE.FWPM_IPSEC_DOSP_CONTEXT"/>
        FWPM_IPSEC_DOSP_CONTEXT = 11,
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT_TYPE.FWPM_IPSEC_IKEV2_QM_TRANSPORT_CONTEXT"/>
        FWPM_IPSEC_IKEV2_QM_TRANSPORT_CONTEXT = 12,
    
        /// <inheritdoc cref="FWPM_PROVIDER_CONTEXT_TYPE.FWPM_NETWORK_CONNECTION_POLICY_CONTEXT"/>
        FWPM_NETWORK_CONNECTION_POLICY_CONTEXT = 13,
    
        FWPM_PROVIDER_CONTEXT_TYPE_MAX = 14,
    }
}
