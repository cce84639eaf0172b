using VpnManager.Utilities.Enums;

namespace VpnManager.XRay.Core.EventArgs
{
    /// <summary>
    /// A failure of the client's session; Message carries the payload built by XRayConnectError.
    /// </summary>
    public class SocketErrorEventArgs : System.EventArgs
    {
        public ManagementSocketError Error { get; }
        public Exception? Exception { get; }
        public string? Message { get; init; }

        public SocketErrorEventArgs(ManagementSocketError error, Exception? exception)
        {
            Error = error;
            Exception = exception;
        }
    }
}
