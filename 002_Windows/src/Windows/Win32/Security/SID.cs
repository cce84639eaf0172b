// Written from the Windows SDK's declarations (winnt.h) in the shape that
// Microsoft.Windows.CsWin32 generates, for the generated files beside it.
namespace Windows.Win32.Security
{
    internal struct SID
    {
        internal byte Revision;

        internal byte SubAuthorityCount;

        internal SID_IDENTIFIER_AUTHORITY IdentifierAuthority;

        /// <summary>The first of SubAuthorityCount values that follow the struct in memory.</summary>
        internal __uint_1 SubAuthority;
    }

    internal unsafe struct SID_IDENTIFIER_AUTHORITY
    {
        internal fixed byte Value[6];
    }
}
