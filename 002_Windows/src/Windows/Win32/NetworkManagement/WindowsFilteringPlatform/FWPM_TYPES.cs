// Written from the Windows SDK's declarations (fwpmtypes.h) in the shape that
// Microsoft.Windows.CsWin32 generates, for the generated files beside it.
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Security;

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    /// <summary>The filters here are added with no flags.</summary>
    [global::System.Flags]
    internal enum FWPM_FILTER_FLAGS : uint
    {
    }

    internal struct FWPM_DISPLAY_DATA0
    {
        internal PWSTR name;

        internal PWSTR description;
    }

    internal unsafe struct FWPM_SESSION0
    {
        internal global::System.Guid sessionKey;

        internal FWPM_DISPLAY_DATA0 displayData;

        internal uint flags;

        internal uint txnWaitTimeoutInMSec;

        internal uint processId;

        internal SID* sid;

        internal PWSTR username;

        internal BOOL kernelMode;
    }

    internal unsafe struct FWPM_PROVIDER0
    {
        internal global::System.Guid providerKey;

        internal FWPM_DISPLAY_DATA0 displayData;

        internal uint flags;

        internal FWP_BYTE_BLOB providerData;

        internal PWSTR serviceName;
    }

    internal unsafe struct FWPM_SUBLAYER0
    {
        internal global::System.Guid subLayerKey;

        internal FWPM_DISPLAY_DATA0 displayData;

        internal uint flags;

        internal global::System.Guid* providerKey;

        internal FWP_BYTE_BLOB providerData;

        internal ushort weight;
    }

    internal unsafe struct FWPM_CALLOUT0
    {
        internal global::System.Guid calloutKey;

        internal FWPM_DISPLAY_DATA0 displayData;

        internal uint flags;

        internal global::System.Guid* providerKey;

        internal FWP_BYTE_BLOB providerData;

        internal global::System.Guid applicableLayer;

        internal uint calloutId;
    }

    internal struct FWPM_ACTION0
    {
        internal FWP_ACTION_TYPE type;

        internal _Anonymous_e__Union Anonymous;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal global::System.Guid filterType;

            [FieldOffset(0)]
            internal global::System.Guid calloutKey;
        }
    }

    internal struct FWPM_FILTER_CONDITION0
    {
        internal global::System.Guid fieldKey;

        internal FWP_MATCH_TYPE matchType;

        internal FWP_CONDITION_VALUE0 conditionValue;
    }

    // FWPM_PROVIDER_CONTEXT0 only points to the IPsec/IKE policies below, and nothing here fills
    // one: they are declared without their fields, so the whole IPsec/IKE tree is not brought in.
    internal struct IPSEC_KEYING_POLICY0 { }

    internal struct IPSEC_TRANSPORT_POLICY0 { }

    internal struct IPSEC_TUNNEL_POLICY0 { }

    internal struct IKEEXT_POLICY0 { }

    internal struct FWPM_CLASSIFY_OPTIONS0 { }
}
