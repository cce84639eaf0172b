/*
 * Wraps a Windows Filtering Platform engine session handle so that disposal or finalization closes
 * it with FwpmEngineClose0. Zero and minus one count as invalid, so no close is attempted for
 * them.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace H.Wfp.Interop
{
    [System.Security.SecurityCritical]
    [System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
    public sealed class SafeWfpSessionHandle :
        SafeHandleZeroOrMinusOneIsInvalid
    {
        #region Constructors

        public SafeWfpSessionHandle() :
            base(true)
        {
        }

        /// <summary>
        /// Adopts an existing handle; with ownsHandle false, release never closes it.
        /// </summary>
        public SafeWfpSessionHandle(IntPtr preexistingHandle, bool ownsHandle) :
            base(ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        #endregion

        #region Methods

        [System.Security.SecurityCritical]
        protected override bool ReleaseHandle()
        {
            var error = PInvoke.FwpmEngineClose0(new HANDLE(handle));
            // A nonzero error code reports the release as failed.
            return error == 0;
        }

        #endregion
    }
}
