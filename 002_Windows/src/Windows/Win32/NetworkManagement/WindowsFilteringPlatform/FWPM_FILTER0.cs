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
    /// <include file='FWPM_FILTER0.xml' path='doc/member[@name="FWPM_FILTER0"]/*' />
    
    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
    internal struct FWPM_FILTER0
    {
        /// <inheritdoc cref="FWPM_FILTER0.filterKey"/>
        internal global::System.Guid filterKey;
    
        /// <inheritdoc cref="FWPM_FILTER0.displayData"/>
        internal FWPM_DISPLAY_DATA0 displayData;
    
        /// <inheritdoc cref="FWPM_FILTER0.flags"/>
        internal FWPM_FILTER_FLAGS flags;
    
        /// <inheritdoc cref="FWPM_FILTER0.providerKey"/>
        internal unsafe global::System.Guid* providerKey;
    
        /// <inheritdoc cref="FWPM_FILTER0.providerData"/>
        internal FWP_BYTE_BLOB providerData;
    
        /// <inheritdoc cref="FWPM_FILTER0.layerKey"/>
        internal global::System.Guid layerKey;
    
        /// <inheritdoc cref="FWPM_FILTER0.subLayerKey"/>
        internal global::System.Guid subLayerKey;
    
        /// <inheritdoc cref="FWPM_FILTER0.weight"/>
        internal FWP_VALUE0 weight;
    
        /// <inheritdoc cref="FWPM_FILTER0.numFilterConditions"/>
        internal uint numFilterConditions;
    
        /// <inheritdoc cref="FWPM_FILTER0.filterCondition"/>
        internal unsafe FWPM_FILTER_CONDITION0* filterCondition;
    
        /// <inheritdoc cref="FWPM_FILTER0.action"/>
        internal FWPM_ACTION0 action;
    
        /// <inheritdoc cref="FWPM_FILTER0._Anonymous_e__Union"/>
        internal _Anonymous_e__Union Anonymous;
    
        /// <inheritdoc cref="FWPM_FILTER0.reserved"/>
        internal unsafe global::System.Guid* reserved;
    
        /// <inheritdoc cref="FWPM_FILTER0.filterId"/>
        internal ulong filterId;
    
        /// <inheritdoc cref="FWPM_FILTER0.effectiveWeight"/>
        internal FWP_VALUE0 effectiveWeight;
    
        [StructLayout(LayoutKind.Explicit)]
        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
        internal struct _Anonymous_e__Union
        {
            /// <inheritdoc cref="FWPM_FILTER0._Anonymous_e__Union.rawContext"/>
            [FieldOffset(0)]
            internal ulong rawContext;
    
            /// <inheritdoc cref="FWPM_FILTER0._Anonymous_e__Union.providerContextKey"/>
            [FieldOffset(0)]
            internal global::System.Guid providerContextKey;
        }
    }
}
