/*
 * Wraps a pointer to memory returned by Windows Filtering Platform management calls so that
 * disposal or finalization frees it with FwpmFreeMemory0. Zero and minus one count as invalid, so
 * release never runs for them.
 */
using System;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace H.Wfp.Interop
{
    [System.Security.SecurityCritical]
    [System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
    public sealed class SafeFwpmHandle :
        SafeHandleZeroOrMinusOneIsInvalid
    {
        #region Constructors

        public SafeFwpmHandle() :
            base(true)
        {
        }

        /// <summary>
        /// With ownsHandle false, release never frees the pointer.
        /// </summary>
        internal SafeFwpmHandle(IntPtr preexistingHandle, bool ownsHandle)
            : base(ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        #endregion

        #region Methods

        [System.Security.SecurityCritical]
        protected override unsafe bool ReleaseHandle()
        {
            // FwpmFreeMemory0 takes the address of a pointer, so a local copy is passed.
            var value = handle.ToPointer();
            PInvoke.FwpmFreeMemory0(&value);
            return true;
        }

        #endregion
    }
}
