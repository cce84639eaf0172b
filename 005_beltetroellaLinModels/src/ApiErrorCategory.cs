namespace beltetro.ellaLin.Models;

/// <summary>
/// Class of a failed API call, as NetworkErrorClassifier sorts it.
/// </summary>
public enum ApiErrorCategory
{
   Unknown = 0,
   Cancelled,
   OperationTimeout,
   Timeout,
   DnsFailure,
   ConnectionRefused,
   ConnectionReset,
   TlsFailure,
   ServerError
}
