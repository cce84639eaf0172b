namespace VpnManager.OpenVPN.Core.Exceptions
{
    /// <summary>
    /// A step of preparing the TAP adapter failed (a tool wrote to stderr, the adapter could not
    /// be freed, created or enabled).
    /// </summary>
    public class TapException : Exception
    {
        public TapException()
        {
        }

        public TapException(string message) : base(message)
        {
        }
    }

    public class FailedToCreateTapException : TapException
    {
        public FailedToCreateTapException(string message) : base(message)
        {
        }
    }

    public class FailedToEnableTapException : TapException
    {
        public FailedToEnableTapException()
        {
        }

        public FailedToEnableTapException(string message) : base(message)
        {
        }
    }
}
