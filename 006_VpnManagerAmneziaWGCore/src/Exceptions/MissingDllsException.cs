namespace VpnManager.AmneziaWG.Core.Exceptions
{
    /// <summary>
    /// tunnel.dll, wintun.dll or another file the tunnel service needs is not in the given folder.
    /// </summary>
    public class MissingDllsException : Exception
    {
        public MissingDllsException()
            : base("The files of the AmneziaWG tunnel service (tunnel.dll, wintun.dll) are missing.")
        {
        }
    }
}
