/*
 * Immutable payload describing a failed API request: the URL, endpoint path and method, the caught
 * exception with its category and stage, optional OS, socket and TLS error details, and whether
 * the request was cancelled. All values are set once in the constructor.
 */
namespace beltetro.ellaLin.Models.Messages;

public class ApiRequestFailedMessage
{
    public ApiRequestFailedMessage(
        string url,
        string endpointPath,
        string method,
        Exception exception,
        ApiErrorCategory category,
        string stage,
        int? osErrorCode,
        string socketErrorCode,
        string tlsErrorMessage,
        bool cancelled)
    {
        Url = url;
        EndpointPath = endpointPath;
        Method = method;
        Exception = exception;
        Category = category;
        Stage = stage;
        OsErrorCode = osErrorCode;
        SocketErrorCode = socketErrorCode;
        TlsErrorMessage = tlsErrorMessage;
        Cancelled = cancelled;
    }

    public string Url { get; }
    public string EndpointPath { get; }
    public string Method { get; }
    public Exception Exception { get; }
    public ApiErrorCategory Category { get; }
    public string Stage { get; }
    /// <summary>
    /// Null when no OS error code applies.
    /// </summary>
    public int? OsErrorCode { get; }
    public string SocketErrorCode { get; }
    public string TlsErrorMessage { get; }
    public bool Cancelled { get; }
}
