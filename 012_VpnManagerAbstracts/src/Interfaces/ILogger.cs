namespace VpnManager.Abstracts.Interfaces
{
    /// <summary>
    /// Log sink handed to the VPN clients. A null fileName means the logger's own file.
    /// </summary>
    public interface ILogger
    {
        void Log(string message, string? fileName = null);
    }
}
