namespace VpnManager.AmneziaWG.Core.Exceptions
{
    /// <summary>
    /// The tunnel service is not installed or not running.
    /// </summary>
    public class WireGuardServiceException : Exception
    {
        public WireGuardServiceException()
            : base("The AmneziaWG tunnel service is not running.")
        {
        }
    }
}
