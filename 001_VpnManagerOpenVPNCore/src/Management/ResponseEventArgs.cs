namespace VpnManager.OpenVPN.Core.Management
{
    /// <summary>
    /// One value read from the management interface.
    /// </summary>
    public class ResponseEventArgs<T> : EventArgs
    {
        public ResponseEventArgs(T message)
        {
            Message = message;
        }

        public T Message { get; }
    }
}
