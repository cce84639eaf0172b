using System.ComponentModel;

namespace VpnManager.AmneziaWG.Core.Extensions
{
    /// <summary>
    /// Turns a failed Win32 call, a zero handle or false, into a Win32Exception with its last error.
    /// </summary>
    public static class Win32ResultExtensions
    {
        public static nint ThrowIfInvalid(this nint handle)
        {
            return handle != 0 ? handle : throw new Win32Exception();
        }

        public static void ThrowIfFailed(this bool succeeded)
        {
            if (!succeeded)
                throw new Win32Exception();
        }
    }
}
