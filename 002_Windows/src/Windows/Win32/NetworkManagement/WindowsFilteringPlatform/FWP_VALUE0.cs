using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using Windows.Win32.Security;
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    /// <include file='FWP_VALUE0.xml' path='doc/member[@name="FWP_VALUE0"]/*' />
    
    [StructLayout(LayoutKind.Sequential)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
    internal struct FWP_VALUE0
    {
        /// <inheritdoc cref="FWP_VALUE0.type"/>
        internal FWP_DATA_TYPE type;
    
        /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union"/>
        internal _Anonymous_e__Union Anonymous;
    
        [StructLayout(LayoutKind.Explicit)]
        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
        internal struct _Anonymous_e__Union
        {
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.uint8"/>
            [FieldOffset(0)]
            internal byte uint8;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.uint16"/>
            [FieldOffset(0)]
            internal ushort uint16;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.uint32"/>
            [FieldOffset(0)]
            internal uint uint32;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.uint64"/>
            [FieldOffset(0)]
            internal unsafe ulong* uint64;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.int8"/>
            [FieldOffset(0)]
            internal sbyte int8;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.int16"/>
            [FieldOffset(0)]
            internal short int16;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.int32"/>
            [FieldOffset(0)]
            internal int int32;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.int64"/>
            [FieldOffset(0)]
            internal unsafe long* int64;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.float32"/>
            [FieldOffset(0)]
            internal float float32;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.double64"/>
            [FieldOffset(0)]
            internal unsafe double* double64;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.byteArray16"/>
            [FieldOffset(0)]
            internal unsafe FWP_BYTE_ARRAY16* byteArray16;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.byteBlob"/>
            [FieldOffset(0)]
            internal unsafe FWP_BYTE_BLOB* byteBlob;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.sid"/>
            [FieldOffset(0)]
            internal unsafe SID* sid;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.sd"/>
            [FieldOffset(0)]
            internal unsafe FWP_BYTE_BLOB* sd;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.tokenInformation"/>
            [FieldOffset(0)]
            internal unsafe FWP_TOKEN_INFORMATION* tokenInformation;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.tokenAccessInformation"/>
            [FieldOffset(0)]
            internal unsafe FWP_BYTE_BLOB* tokenAccessInformation;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.unicodeString"/>
            [FieldOffset(0)]
            internal PWSTR unicodeString;
    
            /// <inheritdoc cref="FWP_VALUE0._Anonymous_e__Union.byteArray6"/>
            [FieldOffset(0)]
            internal unsafe FWP_BYTE_ARRAY6* byteArray6;
        }
    }
}
