namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Why a sign-in or a code check failed; None on success. InvalidRecoverCodes stands for the same
/// value as InvalidPinCode: the PIN code sent to restore the codes was wrong.
/// </summary>
public enum AuthErrorCode
{
   None = 0,
   Unknown,
   InvalidPinCode,
   ApiInvalidCodeOrLicense,
   ApiCheckCodeHttpError,
   ApiCheckCodeTimeout,
   ApiResponseEmpty,
   ApiResponseInvalid,
   TlsHandshakeFailed,
   HttpRequestFailed,
   ConnectionReset,
   DnsResolutionFailed,

   InvalidRecoverCodes = InvalidPinCode
}
