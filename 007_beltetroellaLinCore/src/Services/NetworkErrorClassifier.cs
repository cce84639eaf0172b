/*
 * Turns an exception from a network call into a Classification that names an error category, the
 * connection stage where it probably failed, and whatever socket or TLS detail the exception chain
 * carries. Cancellation is checked first and depends on whether the caller's token was cancelled.
 * Otherwise the exception and its inner exceptions are collected once. A SocketException anywhere
 * in that chain decides the result first, then an AuthenticationException, and anything else
 * becomes a server error.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using beltetro.ellaLin.Models;

namespace beltetro.ellaLin.Core.Services;

public static class NetworkErrorClassifier
{
    /// <summary>
    /// OsError and SocketErrorCode are filled only from a SocketException, and TlsError only when
    /// an AuthenticationException is found.
    /// </summary>
    public readonly record struct Classification(
        ApiErrorCategory Category,
        string Stage,
        int? OsError,
        string? SocketErrorCode,
        string? TlsError,
        bool Cancelled);

    public static class Stages
    {
        public const string Dns = "Dns";
        public const string TcpConnect = "TcpConnect";
        public const string TlsHandshake = "TlsHandshake";
        public const string AfterTlsBeforeResponse = "AfterTlsBeforeResponse";
        public const string DuringResponse = "DuringResponse";
        public const string Unknown = "Unknown";
    }

    // Pass userToken when the caller knows a cancellation came from a user/host-supplied
    // token. Left null, an OperationCanceledException is classified as a TCP timeout instead.
    public static Classification Classify(Exception ex, CancellationToken? userToken)
    {
        // Only the outer exception is tested here, and the type test also matches subclasses such
        // as TaskCanceledException.
        if (ex is OperationCanceledException)
        {
            // A null token fails this pattern, so an uncancelled or missing token leads to the
            // timeout result.
            if (userToken is { IsCancellationRequested: true })
            {
                return new Classification(ApiErrorCategory.Cancelled, Stages.Unknown, null, null, null, Cancelled: true);
            }

            return new Classification(ApiErrorCategory.OperationTimeout, Stages.TcpConnect, null, null, null, Cancelled: false);
        }

        // Walk yields the outer exception first and then each InnerException, so FirstOrDefault
        // below picks the outermost match of each type; the list lets the three searches reuse one
        // walk.
        var exceptions = Walk(ex).ToList();
        var socketException = exceptions.OfType<SocketException>().FirstOrDefault();
        var authenticationException = exceptions.OfType<AuthenticationException>().FirstOrDefault();
        var ioException = exceptions.OfType<IOException>().FirstOrDefault();

        // A socket error takes precedence even when an AuthenticationException is also in the
        // chain.
        if (socketException is not null)
        {
            // For aborts and resets the stage is inferred from the rest of the chain: an
            // AuthenticationException gives TlsHandshake, else an IOException gives
            // AfterTlsBeforeResponse, else TcpConnect; an IOException wrapping a ConnectionReset
            // SocketException thus yields ConnectionReset at AfterTlsBeforeResponse.
            return socketException.SocketErrorCode switch
            {
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoRecovery or SocketError.NoData
                    => new Classification(ApiErrorCategory.DnsFailure, Stages.Dns, socketException.NativeErrorCode, socketException.SocketErrorCode.ToString(), null, false),
                SocketError.TimedOut
                    => new Classification(ApiErrorCategory.Timeout, Stages.TcpConnect, socketException.NativeErrorCode, socketException.SocketErrorCode.ToString(), null, false),
                SocketError.ConnectionRefused
                    => new Classification(ApiErrorCategory.ConnectionRefused, Stages.TcpConnect, socketException.NativeErrorCode, socketException.SocketErrorCode.ToString(), null, false),
                SocketError.ConnectionAborted or SocketError.ConnectionReset
                    => new Classification(ApiErrorCategory.ConnectionReset,
                        authenticationException is not null
                            ? Stages.TlsHandshake
                            : ioException is not null
                                ? Stages.AfterTlsBeforeResponse
                                : Stages.TcpConnect,
                        socketException.NativeErrorCode, socketException.SocketErrorCode.ToString(), authenticationException?.Message, false),
                _ => new Classification(ApiErrorCategory.Unknown, Stages.Unknown, socketException.NativeErrorCode, socketException.SocketErrorCode.ToString(), null, false)
            };
        }

        if (authenticationException is not null)
        {
            // The TLS text is the innermost message of the whole chain below the authentication
            // exception, which is usually the most specific reason.
            return new Classification(ApiErrorCategory.TlsFailure, Stages.TlsHandshake, null, null, InnermostMessage(authenticationException), false);
        }

        // A plain IOException or any other exception without a socket or authentication error
        // lands here.
        return new Classification(ApiErrorCategory.ServerError, Stages.Unknown, null, null, null, false);
    }

    private static IEnumerable<Exception> Walk(Exception? ex)
    {
        while (ex is not null)
        {
            yield return ex;
            ex = ex.InnerException;
        }
    }

    /// <summary>
    /// Follows InnerException to the end of the chain and returns the message of the last
    /// exception.
    /// </summary>
    private static string InnermostMessage(Exception ex)
    {
        var inner = ex;

        while (inner.InnerException is not null)
        {
            inner = inner.InnerException;
        }

        return inner.Message;
    }
}
