/*
 * Checks a file's embedded Authenticode signature through WinVerifyTrust. It uses the generic
 * verify action with no UI, and revocation is checked along the chain except the root.
 * VerifyEmbeddedSignature places the file path and the file-info block in unmanaged memory, runs a
 * verify that keeps provider state, and on success reads the signer certificate out of that state.
 * It then always sends a close action and frees both buffers. The HRESULT is returned unchanged so
 * callers can compare it with the public codes.
 */
using System.Runtime.InteropServices;
using beltetro.ellaLin.Core.Providers;
using System.Security.Cryptography.X509Certificates;

namespace beltetro.ellaLin.Core.Interop;

internal static class WinTrustNative
{
    private const string DllName = "wintrust.dll";
    private static readonly Guid ActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint UiChoiceNone = 2;
    private const uint RevokeWholeChain = 1;
    private const uint ChoiceFile = 1;
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;
    private const uint RevocationCheckChainExcludeRoot = 0x00000080;
    /// <summary>
    /// A window handle of -1 tells WinVerifyTrust there is no interactive user.
    /// </summary>
    private static readonly IntPtr NoUiWindow = new(-1);

    /// <summary>
    /// Only these results are named; any other HRESULT is still returned as is.
    /// </summary>
    public const int Success = 0;
    public const int NoSignature = unchecked((int)0x800B0100);
    public const int BadDigest = unchecked((int)0x80096010);
    public const int Expired = unchecked((int)0x800B0101);
    public const int UntrustedRoot = unchecked((int)0x800b0109);
    public const int Revoked = unchecked((int)0x800B010C);
    public const int RevocationOffline = unchecked((int)0x80092013);
    public const int FileError = unchecked((int)0x80092003);
    

    [DllImport(DllName, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, ref WinTrustData data);

    [DllImport(DllName)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [DllImport(DllName)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(
        IntPtr providerData,
        uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
        uint counterSignerIndex);

    [DllImport(DllName)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr providerSigner, uint certificateIndex);

    public static int VerifyEmbeddedSignature(string filePath, out X509Certificate2? signer)
    {
        signer = null;
        Guid action = ActionGenericVerifyV2;
        // The path goes into unmanaged memory because WinTrustFileInfo carries it as a raw
        // pointer. The finally block frees it on every path.
        IntPtr filePathPtr = Marshal.StringToHGlobalUni(filePath);
        IntPtr fileInfoPtr = IntPtr.Zero;
        WinTrustData data = default;

        try
        {
            WinTrustFileInfo fileInfo = new()
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = filePathPtr,
            };

            fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            // fDeleteOld is false because the block was just allocated and holds nothing to
            // release.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = UiChoiceNone,
                RevocationChecks = RevokeWholeChain,
                UnionChoice = ChoiceFile,
                FileInfo = fileInfoPtr,
                StateAction = StateActionVerify,
                ProvFlags = RevocationCheckChainExcludeRoot,
            };

            // StateActionVerify makes WinVerifyTrust keep StateData, which GetSignerCertificate
            // reads from. The signer is read only on Success, so signer stays null on any other
            // result.
            int result = WinVerifyTrust(NoUiWindow, ref action, ref data);
            if (result == Success) signer = GetSignerCertificate(data.StateData);
            return result;
        }
        finally
        {
            // The same data block is sent again with the close action to release the provider
            // state. This comes after the signer was read, because the helper pointers live in
            // that state. It is skipped when verification never produced state.
            if (data.StateData != IntPtr.Zero)
            {
                data.StateAction = StateActionClose;
                WinVerifyTrust(NoUiWindow, ref action, ref data);
            }
            if (fileInfoPtr != IntPtr.Zero) Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(filePathPtr);
        }
    }

    /// <summary>
    /// The walk goes from provider data to the first primary signer (index 0, not a countersigner)
    /// and then to the first certificate in that signer's chain. A null at any step yields null.
    /// </summary>
    private static X509Certificate2? GetSignerCertificate(IntPtr stateData)
    {
        IntPtr provider = WTHelperProvDataFromStateData(stateData);
        if (provider == IntPtr.Zero) return null;
        IntPtr signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
        if (signer == IntPtr.Zero) return null;
        IntPtr provisionedCert = WTHelperGetProvCertFromChain(signer, 0);
        if (provisionedCert == IntPtr.Zero) return null;
        // The certificate context pointer is read at offset IntPtr.Size, just after the leading
        // size field padded to pointer width: offset 8 on 64-bit and 4 on 32-bit.
        IntPtr certificateContext = Marshal.ReadIntPtr(provisionedCert, IntPtr.Size);
        return certificateContext == IntPtr.Zero ? null : new X509Certificate2(certificateContext);
    }

    /// <summary>
    /// The fields must keep this order and width because the struct is marshalled as WINTRUST_DATA.
    /// StructSize is filled from Marshal.SizeOf at the call site.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }
}
