// Written from the Windows SDK's declaration (rpcdce.h) in the shape that
// Microsoft.Windows.CsWin32 generates, for the generated files beside it.
namespace Windows.Win32.System.Rpc
{
    internal unsafe struct SEC_WINNT_AUTH_IDENTITY_W
    {
        internal ushort* User;

        internal uint UserLength;

        internal ushort* Domain;

        internal uint DomainLength;

        internal ushort* Password;

        internal uint PasswordLength;

        /// <summary>SEC_WINNT_AUTH_IDENTITY_ANSI (1) or SEC_WINNT_AUTH_IDENTITY_UNICODE (2).</summary>
        internal uint Flags;
    }
}
