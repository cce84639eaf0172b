using VpnManager.Abstracts.Entities;
using VpnManager.Abstracts.Interfaces;

namespace VpnManager.Abstracts
{
    /// <summary>
    /// Base of every VPN client: one config type, one state, and logging to the handed-in logger.
    /// </summary>
    public abstract class VpnClient<TConfig> : IVpnClient
    {
        protected ILogger? _logger;

        /// <summary>
        /// File that the native program's output goes to; null while native logging is off.
        /// </summary>
        protected string? _nativeLogFile;

        public abstract VpnState State { get; set; }
        public abstract int BytesStatsInterval { set; }

        public abstract event EventHandler<VpnState> StateReceived;
        public abstract event EventHandler<BytesResponseEventArgs> BytesReceived;

        public abstract void Connect(TConfig config, CancellationToken token);
        public abstract void Disconnect();
        public abstract void RequestState();
        public abstract void Dispose();

        public virtual void EnableNativeLogging(string fileName, ILogger? logger = null)
        {
            _nativeLogFile = fileName;
            _logger ??= logger;
        }

        public virtual void DisableNativeLogging()
        {
            _nativeLogFile = null;
        }

        /// <summary>
        /// An empty prefix writes the message as it is (native output); otherwise the line gets
        /// the prefix and the local time. Without a logger the line goes to the console.
        /// </summary>
        protected virtual void Log(string message, string? prefix = null, string? fileName = null)
        {
            string line = string.IsNullOrEmpty(prefix)
                ? message
                : $"{prefix,-15} | {DateTime.Now:dd.MM.yyyy HH:mm:ss} | {message}";

            if (_logger == null)
            {
                Console.WriteLine(line);
                return;
            }

            _logger.Log(line, fileName);
        }
    }
}
