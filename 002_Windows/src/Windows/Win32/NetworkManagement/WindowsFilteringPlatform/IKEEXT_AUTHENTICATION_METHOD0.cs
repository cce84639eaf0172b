using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using Windows.Win32.Security;
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    /// <include file='IKEEXT_AUTHENTICATION_METHOD0.xml' path='doc/member[@name="IKEEXT_AUTHENTICATION_METHOD0"]/*' />
    
    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
    internal struct IKEEXT_AUTHENTICATION_METHOD0
    {
        /// <inheritdoc cref="IKEEXT_AUTHENTICATION_METHOD0.authenticationMethodType"/>
        internal IKEEXT_AUTHENTICATION_METHOD_TYPE authenticationMethodType;
    
        /// <inheritdoc cref="IKEEXT_AUTHENTICATION_METHOD0._Anonymous_e__Union"/>
        internal _Anonymous_e__Union Anonymous;
    
        [StructLayout(LayoutKind.Explicit)]
        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
        internal struct _Anonymous_e__Union
        {
            /// <inheritdoc cref="IKEEXT_AUTHENTICATION_METHOD0._Anonymous_e__Union.presharedKeyAuthentication"/>
            [FieldOffset(0)]
            internal IKEEXT_PRESHARED_KEY_AUTHENTICATION0 presharedKeyAuthentication;
    
            /// <inheritdoc cref="IKEEXT_AUTHENTICATION_METHOD0._Anonymous_e__Union.certificateAuthentication"/>
            [FieldOffset(0)]
            internal IKEEXT_CERTIFICATE_AUTHENTICATION0 certificateAuthentication;
    
            /// <inheritdoc cref="IKEEXT_AUTHENTICATION_METHOD0._Anonymous_e__Union.kerberosAuthentication"/>
            [FieldOffset(0)]
            internal IKEEXT_KERBEROS_AUTHENTICATION0 kerberosAuthentication;
    
            /// <inheritdoc cref="IKEEXT_AUTHENTICATION_METHOD0._Anonymous_e__Union.ntlmV2Authentication"/>
            [FieldOffset(0)]
            internal IKEEXT_NTLM_V2_AUTHENTICATION0 ntlmV2Authentication;
    
            /// <inheritdoc cref="IKEEXT_AUTHENTICATION_METHOD0._Anonymous_e__Union.sslAuthentication"/>
            [FieldOffset(0)]
            internal IKEEXT_CERTIFICATE_AUTHENTICATION0 sslAuthentication;
    
            /// <inheritdoc cref="IKEEXT_AUTHENTICATION_METHOD0._Anonymous_e__Union.cgaAuthentication"/>
            [FieldOffset(0)]
            internal IKEEXT_IPV6_CGA_AUTHENTICATION0 cgaAuthentication;
        }
    }
}
