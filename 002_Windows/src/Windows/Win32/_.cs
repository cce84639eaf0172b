using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.Security;

namespace Windows.Win32 {
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
    internal static class PInvoke {
        internal const uint FWPM_CALLOUT_FLAG_PERSISTENT = 65536u;

        internal const uint FWPM_CALLOUT_FLAG_USES_PROVIDER_CONTEXT = 131072u;

        internal const uint FWPM_CALLOUT_FLAG_REGISTERED = 262144u;

        internal const uint FWPM_SESSION_FLAG_DYNAMIC = 1u;

        internal const uint INFINITE = 4294967295u;

        internal const uint RPC_C_AUTHN_WINNT = 10u;

        internal const int RPC_C_AUTHN_DEFAULT = -1;

        internal const uint FWP_CONDITION_FLAG_IS_LOOPBACK = 1u;

        internal const uint FWP_V6_ADDR_SIZE = 16u;

        internal const uint FWP_OPTION_VALUE_ALLOW_MULTICAST_STATE = 0u;

        internal const uint FWP_OPTION_VALUE_DENY_MULTICAST_STATE = 1u;

        internal const uint FWP_OPTION_VALUE_ALLOW_GLOBAL_MULTICAST_STATE = 2u;

        internal const uint FWP_OPTION_VALUE_DISABLE_LOOSE_SOURCE = 0u;

        internal const uint FWP_OPTION_VALUE_ENABLE_LOOSE_SOURCE = 1u;

        internal const uint FWP_ACTION_FLAG_TERMINATING = 4096u;

        internal const uint FWP_ACTION_FLAG_NON_TERMINATING = 8192u;

        internal const uint FWP_ACTION_FLAG_CALLOUT = 16384u;

        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmEngineOpen0", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows6.0.6000")]
        internal static extern unsafe uint FwpmEngineOpen0(
            PCWSTR serverName,
            uint authnService,
            [Optional] Windows.Win32.System.Rpc.SEC_WINNT_AUTH_IDENTITY_W* authIdentity,
            [Optional] Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_SESSION0* session,
            HANDLE* engineHandle);

        /// <inheritdoc cref="FwpmEngineClose0(HANDLE)"/>
        [SupportedOSPlatform("windows6.0.6000")]
        internal static uint FwpmEngineClose0(SafeHandle engineHandle)
        {
            bool enginehandleAddRef = false;
            try
            {
                if (engineHandle is null)
                    throw new ArgumentNullException(nameof(engineHandle));
                engineHandle.DangerousAddRef(ref enginehandleAddRef);
                var __result = FwpmEngineClose0((HANDLE)engineHandle.DangerousGetHandle());
                return __result;
            }
            finally
            {
                if (enginehandleAddRef)
                    engineHandle!.DangerousRelease();
            }
        }

        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmEngineClose0", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows6.0.6000")]
        internal static extern uint FwpmEngineClose0(HANDLE engineHandle);

        /// <inheritdoc cref="FwpmTransactionBegin0(HANDLE, uint)"/>
        [SupportedOSPlatform("windows6.0.6000")]
        internal static uint FwpmTransactionBegin0(SafeHandle engineHandle, uint flags)
        {
            bool enginehandleAddRef = false;
            try
            {
                if (engineHandle is null)
                    throw new ArgumentNullException(nameof(engineHandle));
                engineHandle.DangerousAddRef(ref enginehandleAddRef);
                var __result = FwpmTransactionBegin0((HANDLE)engineHandle.DangerousGetHandle(), flags);
                return __result;
            }
            finally
            {
                if (enginehandleAddRef)
                    engineHandle!.DangerousRelease();
            }
        }

        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmTransactionBegin0", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows6.0.6000")]
        internal static extern uint FwpmTransactionBegin0(HANDLE engineHandle, uint flags);

        /// <inheritdoc cref="FwpmTransactionAbort0(HANDLE)"/>
        [SupportedOSPlatform("windows6.0.6000")]
        internal static uint FwpmTransactionAbort0(SafeHandle engineHandle)
        {
            bool enginehandleAddRef = false;
            try
            {
                if (engineHandle is null)
                    throw new ArgumentNullException(nameof(engineHandle));
                engineHandle.DangerousAddRef(ref enginehandleAddRef);
                var __result = FwpmTransactionAbort0((HANDLE)engineHandle.DangerousGetHandle());
                return __result;
            }
            finally
            {
                if (enginehandleAddRef)
                    engineHandle!.DangerousRelease();
            }
        }

        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmTransactionAbort0", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows6.0.6000")]
        internal static extern uint FwpmTransactionAbort0(HANDLE engineHandle);

        /// <inheritdoc cref="FwpmTransactionCommit0(HANDLE)"/>
        [SupportedOSPlatform("windows6.0.6000")]
        internal static uint FwpmTransactionCommit0(SafeHandle engineHandle)
        {
            bool enginehandleAddRef = false;
            try
            {
                if (engineHandle is null)
                    throw new ArgumentNullException(nameof(engineHandle));
                engineHandle.DangerousAddRef(ref enginehandleAddRef);
                var __result = FwpmTransactionCommit0((HANDLE)engineHandle.DangerousGetHandle());
                return __result;
            }
            finally
            {
                if (enginehandleAddRef)
                    engineHandle!.DangerousRelease();
            }
        }

        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmTransactionCommit0", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows6.0.6000")]
        internal static extern uint FwpmTransactionCommit0(HANDLE engineHandle);

        /// <inheritdoc cref="FwpmSubLayerAdd0(HANDLE, FWPM_SUBLAYER0*, PSECURITY_DESCRIPTOR)"/>
        [SupportedOSPlatform("windows6.0.6000")]
        internal static unsafe uint FwpmSubLayerAdd0(SafeHandle engineHandle, in Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_SUBLAYER0 subLayer, PSECURITY_DESCRIPTOR sd)
        {
            bool enginehandleAddRef = false;
            try
            {
                fixed (Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_SUBLAYER0* subLayerLocal = &subLayer)
                {
                    if (engineHandle is null)
                        throw new ArgumentNullException(nameof(engineHandle));
                    engineHandle.DangerousAddRef(ref enginehandleAddRef);
                    var __result = FwpmSubLayerAdd0((HANDLE)engineHandle.DangerousGetHandle(), subLayerLocal, sd);
                    return __result;
                }
            }
            finally
            {
                if (enginehandleAddRef)
                    engineHandle!.DangerousRelease();
            }
        }

        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmSubLayerAdd0", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows6.0.6000")]
        internal static extern unsafe uint FwpmSubLayerAdd0(
            HANDLE engineHandle,
            Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_SUBLAYER0* subLayer,
            PSECURITY_DESCRIPTOR sd);

        /// <inheritdoc cref="FwpmProviderAdd0(HANDLE, FWPM_PROVIDER0*, PSECURITY_DESCRIPTOR)"/>
        [SupportedOSPlatform("windows6.0.6000")]
        internal static unsafe uint FwpmProviderAdd0(SafeHandle engineHandle, in Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_PROVIDER0 provider, PSECURITY_DESCRIPTOR sd)
        {
            bool enginehandleAddRef = false;
            try
            {
                fixed (Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_PROVIDER0* providerLocal = &provider)
                {
                    if (engineHandle is null)
                        throw new ArgumentNullException(nameof(engineHandle));
                    engineHandle.DangerousAddRef(ref enginehandleAddRef);
                    var __result = FwpmProviderAdd0((HANDLE)engineHandle.DangerousGetHandle(), providerLocal, sd);
                    return __result;
                }
            }
            finally
            {
                if (enginehandleAddRef)
                    engineHandle!.DangerousRelease();
            }
        }

        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmProviderAdd0", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows6.0.6000")]
        internal static extern unsafe uint FwpmProviderAdd0(
            HANDLE engineHandle,
            Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_PROVIDER0* provider,
            PSECURITY_DESCRIPTOR sd);

        /// <inheritdoc cref="FwpmProviderContextAdd0(HANDLE, FWPM_PROVIDER_CONTEXT0*, PSECURITY_DESCRIPTOR, ulong*)"/>
        [SupportedOSPlatform("windows6.0.6000")]
        internal static unsafe uint FwpmProviderContextAdd0(SafeHandle engineHandle, in Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_PROVIDER_CONTEXT0 providerContext, PSECURITY_DESCRIPTOR sd, ulong* id)
        {
            bool enginehandleAddRef = false;
            try
            {
                fixed (Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_PROVIDER_CONTEXT0* providerContextLocal = &providerContext)
                {
                    if (engineHandle is null)
                        throw new ArgumentNullException(nameof(engineHandle));
                    engineHandle.DangerousAddRef(ref enginehandleAddRef);
                    var __result = FwpmProviderContextAdd0((HANDLE)engineHandle.DangerousGetHandle(), providerContextLocal, sd, id);
                    return __result;
                }
            }
            finally
            {
                if (enginehandleAddRef)
                    engineHandle!.DangerousRelease();
            }
        }

        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmProviderContextAdd0", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows6.0.6000")]
        internal static extern unsafe uint FwpmProviderContextAdd0(
            HANDLE engineHandle,
            Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_PROVIDER_CONTEXT0* providerContext,
            PSECURITY_DESCRIPTOR sd,
            [Optional] ulong* id);

        /// <inheritdoc cref="FwpmCalloutAdd0(HANDLE, FWPM_CALLOUT0*, PSECURITY_DESCRIPTOR, uint*)"/>
        [SupportedOSPlatform("windows6.0.6000")]
        internal static unsafe uint FwpmCalloutAdd0(SafeHandle engineHandle, in Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_CALLOUT0 callout, PSECURITY_DESCRIPTOR sd, uint* id)
        {
            bool enginehandleAddRef = false;
            try
            {
                fixed (Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_CALLOUT0* calloutLocal = &callout)
                {
                    if (engineHandle is null)
                        throw new ArgumentNullException(nameof(engineHandle));
                    engineHandle.DangerousAddRef(ref enginehandleAddRef);
                    var __result = FwpmCalloutAdd0((HANDLE)engineHandle.DangerousGetHandle(), calloutLocal, sd, id);
                    return __result;
                }
            }
            finally
            {
                if (enginehandleAddRef)
                    engineHandle!.DangerousRelease();
            }
        }

        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmCalloutAdd0", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows6.0.6000")]
        internal static extern unsafe uint FwpmCalloutAdd0(
            HANDLE engineHandle,
            Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_CALLOUT0* callout,
            PSECURITY_DESCRIPTOR sd,
            [Optional] uint* id);

        /// <inheritdoc cref="FwpmFilterAdd0(HANDLE, FWPM_FILTER0*, PSECURITY_DESCRIPTOR, ulong*)"/>
        [SupportedOSPlatform("windows6.0.6000")]
        internal static unsafe uint FwpmFilterAdd0(SafeHandle engineHandle, in Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_FILTER0 filter, PSECURITY_DESCRIPTOR sd, ulong* id)
        {
            bool enginehandleAddRef = false;
            try
            {
                fixed (Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_FILTER0* filterLocal = &filter)
                {
                    if (engineHandle is null)
                        throw new ArgumentNullException(nameof(engineHandle));
                    engineHandle.DangerousAddRef(ref enginehandleAddRef);
                    var __result = FwpmFilterAdd0((HANDLE)engineHandle.DangerousGetHandle(), filterLocal, sd, id);
                    return __result;
                }
            }
            finally
            {
                if (enginehandleAddRef)
                    engineHandle!.DangerousRelease();
            }
        }

        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmFilterAdd0", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows6.0.6000")]
        internal static extern unsafe uint FwpmFilterAdd0(
            HANDLE engineHandle,
            Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWPM_FILTER0* filter,
            PSECURITY_DESCRIPTOR sd,
            [Optional] ulong* id);

        /// <inheritdoc cref="FwpmGetAppIdFromFileName0(PCWSTR, FWP_BYTE_BLOB**)"/>
        [SupportedOSPlatform("windows6.0.6000")]
        internal static unsafe uint FwpmGetAppIdFromFileName0(string fileName, out Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWP_BYTE_BLOB* appId)
        {
            fixed (char* fileNameLocal = fileName)
            {
                fixed (Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWP_BYTE_BLOB** appIdLocal = &appId)
                {
                    var __result = FwpmGetAppIdFromFileName0((PCWSTR)fileNameLocal, appIdLocal);
                    return __result;
                }
            }
        }

        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmGetAppIdFromFileName0", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows6.0.6000")]
        internal static extern unsafe uint FwpmGetAppIdFromFileName0(
            PCWSTR fileName,
            Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWP_BYTE_BLOB** appId);

        /// <inheritdoc cref="FwpmFreeMemory0(void**)"/>
        [SupportedOSPlatform("windows6.0.6000")]
        internal static unsafe void FwpmFreeMemory0(ref void* p)
        {
            fixed (void** pLocal = &p)
            {
                FwpmFreeMemory0(pLocal);
            }
        }

        [DllImport("fwpuclnt.dll", EntryPoint = "FwpmFreeMemory0", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows6.0.6000")]
        internal static extern unsafe void FwpmFreeMemory0(void** p);

        [DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [SupportedOSPlatform("windows5.0")]
        internal static extern BOOL CloseHandle(HANDLE hObject);

        internal static readonly global::System.Guid FWPM_CONDITION_PEER_NAME = new global::System.Guid(0x9B539082, 0xEB90, 0x4186, 0xA6, 0xCC, 0xDE, 0x5B, 0x63, 0x23, 0x50, 0x16);

        internal static readonly global::System.Guid FWPM_CONDITION_IP_LOCAL_INTERFACE = new global::System.Guid(0x4CD62A49, 0x59C3, 0x4969, 0xB7, 0xF3, 0xBD, 0xA5, 0xD3, 0x28, 0x90, 0xA4);

        internal static readonly global::System.Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new global::System.Guid(0xB235AE9A, 0x1D64, 0x49B8, 0xA4, 0x4C, 0x5F, 0xF3, 0xD9, 0x09, 0x50, 0x45);

        internal static readonly global::System.Guid FWPM_CONDITION_IP_PROTOCOL = new global::System.Guid(0x3971EF2B, 0x623E, 0x4F9A, 0x8C, 0xB1, 0x6E, 0x79, 0xB8, 0x06, 0xB9, 0xA7);

        internal static readonly global::System.Guid FWPM_CONDITION_IP_LOCAL_PORT = new global::System.Guid(0x0C1BA1AF, 0x5765, 0x453F, 0xAF, 0x22, 0xA8, 0xF7, 0x91, 0xAC, 0x77, 0x5B);

        internal static readonly global::System.Guid FWPM_CONDITION_IP_REMOTE_PORT = new global::System.Guid(0xC35A604D, 0xD22B, 0x4E1A, 0x91, 0xB4, 0x68, 0xF6, 0x74, 0xEE, 0x67, 0x4B);

        internal static readonly global::System.Guid FWPM_CONDITION_ALE_APP_ID = new global::System.Guid(0xD78E1E87, 0x8644, 0x4EA5, 0x94, 0x37, 0xD8, 0x09, 0xEC, 0xEF, 0xC9, 0x71);

        internal static readonly global::System.Guid FWPM_CONDITION_ALE_USER_ID = new global::System.Guid(0xAF043A0A, 0xB34D, 0x4F86, 0x97, 0x9C, 0xC9, 0x03, 0x71, 0xAF, 0x6E, 0x66);

        internal static readonly global::System.Guid FWPM_CONDITION_IP_LOCAL_ADDRESS = new global::System.Guid(0xD9EE00DE, 0xC1EF, 0x4617, 0xBF, 0xE3, 0xFF, 0xD8, 0xF5, 0xA0, 0x89, 0x57);

        internal static readonly global::System.Guid FWPM_CONDITION_L2_FLAGS = new global::System.Guid(0x7BC43CBF, 0x37BA, 0x45F1, 0xB7, 0x4A, 0x82, 0xFF, 0x51, 0x8E, 0xEB, 0x10);

        internal static readonly global::System.Guid FWPM_CONDITION_FLAGS = new global::System.Guid(0x632CE23B, 0x5167, 0x435C, 0x86, 0xD7, 0xE9, 0x03, 0x68, 0x4A, 0xA8, 0x0C);

        internal static readonly global::System.Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new global::System.Guid(0xC38D57D1, 0x05A7, 0x4C33, 0x90, 0x4F, 0x7F, 0xBC, 0xEE, 0xE6, 0x0E, 0x82);

        internal static readonly global::System.Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4 = new global::System.Guid(0xE1CD9FE7, 0xF4B5, 0x4273, 0x96, 0xC0, 0x59, 0x2E, 0x48, 0x7B, 0x86, 0x50);

        internal static readonly global::System.Guid FWPM_LAYER_ALE_FLOW_ESTABLISHED_V4 = new global::System.Guid(0xAF80470A, 0x5596, 0x4C13, 0x99, 0x92, 0x53, 0x9E, 0x6F, 0xE5, 0x79, 0x67);

        internal static readonly global::System.Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new global::System.Guid(0x4A72393B, 0x319F, 0x44BC, 0x84, 0xC3, 0xBA, 0x54, 0xDC, 0xB3, 0xB6, 0xB4);

        internal static readonly global::System.Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6 = new global::System.Guid(0xA3B42C97, 0x9F04, 0x4672, 0xB8, 0x7E, 0xCE, 0xE9, 0xC4, 0x83, 0x25, 0x7F);

        internal static readonly global::System.Guid FWPM_LAYER_OUTBOUND_MAC_FRAME_NATIVE = new global::System.Guid(0x94C44912, 0x9D6F, 0x4EBF, 0xB9, 0x95, 0x05, 0xAB, 0x8A, 0x08, 0x8D, 0x1B);

        internal static readonly global::System.Guid FWPM_LAYER_INBOUND_MAC_FRAME_NATIVE = new global::System.Guid(0xD4220BD3, 0x62CE, 0x4F08, 0xAE, 0x88, 0xB5, 0x6E, 0x85, 0x26, 0xDF, 0x50);

        internal static readonly global::System.Guid FWPM_LAYER_ALE_BIND_REDIRECT_V4 = new global::System.Guid(0x66978CAD, 0xC704, 0x42AC, 0x86, 0xAC, 0x7C, 0x1A, 0x23, 0x1B, 0xD2, 0x53);

        internal static readonly global::System.Guid FWPM_SUBLAYER_UNIVERSAL = new global::System.Guid(0xEEBECC03, 0xCED4, 0x4380, 0x81, 0x9A, 0x27, 0x34, 0x39, 0x7B, 0x2B, 0x74);
    }
}

namespace Windows.Win32.Security {
    /// <summary>
    /// <para>Represents a SECURITY_DESCRIPTOR structure.</para>
    /// </summary>
    /// <remarks>
    /// <para><see href="https://learn.microsoft.com/windows/win32/api/winnt/ns-winnt-security_descriptor">Learn more about this API from learn.microsoft.com</see>.</para>
    /// </remarks>
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
    internal unsafe readonly struct PSECURITY_DESCRIPTOR : global::System.IEquatable<PSECURITY_DESCRIPTOR>
    {
        /// <summary>
        /// The raw value of the struct.
        /// </summary>
        internal readonly void* Value;

        /// <summary>
        /// Initializes a new instance of the <see cref="PSECURITY_DESCRIPTOR" /> struct.
        /// </summary>
        /// <param name="value">The value of the struct.</param>
        internal PSECURITY_DESCRIPTOR(void* value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Converts to a <see cref="void*"/>.
        /// </summary>
        /// <param name="value">The value of this instance.</param>
        public static implicit operator void*(PSECURITY_DESCRIPTOR value) => value.Value;

        /// <summary>
        /// Converts to a <see cref="PSECURITY_DESCRIPTOR" />.
        /// </summary>
        /// <param name="value">A pointer</param>
        public static explicit operator PSECURITY_DESCRIPTOR(void* value) => new PSECURITY_DESCRIPTOR(value);

        /// <inheritdoc cref="IEquatable{T}.Equals(T)" />
        public static bool operator ==(PSECURITY_DESCRIPTOR left, PSECURITY_DESCRIPTOR right) => left.Value == right.Value;

        /// <inheritdoc />
        public static bool operator !=(PSECURITY_DESCRIPTOR left, PSECURITY_DESCRIPTOR right) => !(left == right);

        /// <inheritdoc />
        public bool Equals(PSECURITY_DESCRIPTOR other) => this.Value == other.Value;

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is PSECURITY_DESCRIPTOR other && this.Equals(other);

        /// <inheritdoc />
        public override int GetHashCode() => unchecked((int)this.Value);

        /// <inheritdoc />
        public override string ToString() => $"0x{unchecked((nuint)this.Value):x}";
    }
}

namespace Windows.Win32 {
    /// <content>
    /// Contains the <see langword="fixed" /> UINT values of <see cref="__uint_1" />.
    /// </content>
    internal unsafe struct __uint_1
    {
        [StructLayout(LayoutKind.Sequential, Size = 1 * sizeof(uint))]
        public struct ValueBuffer
        {
            public uint FixedElementField;
        }

        /// <summary>
        /// The length of the fixed array.
        /// </summary>
        private const int SpanLength = 1;

        /// <summary>
        /// Gets a value indicating the length of the fixed array.
        /// </summary>
        internal readonly int Length => SpanLength;

        internal ValueBuffer Value;

        /// <summary>
        /// Creates a new <see cref="Span{T}" /> for the fixed array.
        /// </summary>
        [UnscopedRef]
        internal Span<uint> AsSpan() => MemoryMarshal.CreateSpan(ref this.Value.FixedElementField, SpanLength);

        /// <inheritdoc cref="AsSpan()"/>
        [UnscopedRef]
        internal readonly ReadOnlySpan<uint> AsReadOnlySpan() => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in this.Value.FixedElementField), SpanLength);

        /// <summary>
        /// Checks if the <see cref="__uint_1"/> is equal to some other collection.
        /// </summary>
        /// <param name="value">The value to check equality against.</param>
        /// <returns><see langword="true"/> if all elements are equal; otherwise, <see langword="false"/>.</returns>
        internal readonly bool Equals(ReadOnlySpan<uint> value) => this.AsReadOnlySpan().SequenceEqual(value);

        /// <summary>
        /// Writes the specified value to a stack allocated <see cref="__uint_1"/>.
        /// </summary>
        /// <param name="value">The value to write.</param>
        public static implicit operator __uint_1(ReadOnlySpan<uint> value)
        {
            // Just to satisfy definite assignment rules even though
            // it will blit the memory for the entire fixed array.
            __uint_1 result = default;

            value.CopyTo(result.AsSpan());
            var tail = result.AsSpan()[value.Length..];

            // Clear the rest similar to stackalloc.
            tail.Clear();
            return result;
        }
    }
}
