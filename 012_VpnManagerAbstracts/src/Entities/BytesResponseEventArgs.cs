namespace VpnManager.Abstracts.Entities
{
    /// <summary>
    /// Bytes received and sent in the current session.
    /// </summary>
    public class BytesResponseEventArgs : EventArgs
    {
        public long Received { get; }
        public long Sent { get; }

        public BytesResponseEventArgs(long received, long sent)
        {
            Received = received;
            Sent = sent;
        }

        public BytesResponseEventArgs(ulong received, ulong sent)
            : this(unchecked((long)received), unchecked((long)sent))
        {
        }
    }
}
