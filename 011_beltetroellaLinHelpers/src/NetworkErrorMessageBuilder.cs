/*
 * Describes a network or HTTP failure as a resource key plus English fallback text, and leaves
 * looking up the key to the caller. TLS, generic socket and HTTP failures get a fallback sentence
 * that wraps the exception message or status. Connection-reset and DNS failures pass the raw
 * exception message through unchanged as their fallback.
 */
using System.Net.Sockets;

namespace beltetro.ellaLin.Helpers;

/// <summary>
/// Extracts WHAT goes wrong; caller decides HOW to localise by resolving the ResourceKey at presentation time.
/// </summary>
public static class NetworkErrorMessageBuilder
{
    public record ErrorMessageParts(string ResourceKey, string Fallback);

    public static ErrorMessageParts BuildTlsErrorParts(string exceptionMessage)
    {
        return new ErrorMessageParts(
            "TlsConnectionErrorPrefixString",
            "Can't establish secure connection to API server: " + exceptionMessage);
    }

    public static ErrorMessageParts BuildTimeoutErrorParts()
    {
        return new ErrorMessageParts(
            "ConnectionTimeOutString",
            "Connection to API server has timed out, check your Internet connection");
    }

    /// <summary>
    /// HostNotFound and TryAgain both come from name resolution, so they share the DNS key. Every
    /// other SocketError value, Success included, takes the generic branch.
    /// </summary>
    public static ErrorMessageParts BuildSocketErrorParts(SocketError code, string exceptionMessage)
    {
        return code switch
        {
            SocketError.ConnectionReset => new ErrorMessageParts("ConnectionResetErrorString", exceptionMessage),
            SocketError.HostNotFound or SocketError.TryAgain =>
                new ErrorMessageParts("DnsResolveErrorString", exceptionMessage),
            _ => new ErrorMessageParts(
                "GenericConnectionErrorPrefixString",
                "Can't connect to API server: " + exceptionMessage)
        };
    }

    /// <summary>
    /// Trim drops the trailing space left by an empty or null reasonPhrase. For example, 503 with
    /// "" gives "Server returned error 503".
    /// </summary>
    public static ErrorMessageParts BuildHttpErrorParts(int statusCode, string reasonPhrase)
    {
        return new ErrorMessageParts(
            "HttpServerReturnedErrorPrefixString",
            $"Server returned error {statusCode} {reasonPhrase}".Trim());
    }
}
