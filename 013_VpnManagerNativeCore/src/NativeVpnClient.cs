using VpnManager.Abstracts;
using VpnManager.Abstracts.Entities;
using VpnManager.Abstracts.Interfaces;
using VpnManager.Native.Core.Interop;
using VpnManager.Native.Infrastructure;

namespace VpnManager.Native.Core
{
    /// <summary>
    /// L2TP and PPTP through Windows RAS. Each Connect writes the phonebook entry named after the
    /// application for the config's protocol and dials it; while connected, a timer checks the
    /// connection and reports its byte counts. One instance serves both protocols: its states are
    /// sent with the protocol of the session as sender.
    /// </summary>
    public class NativeVpnClient : VpnClient<NativeVpnConfig>
    {
        /// <summary>
        /// Milliseconds between connection checks while byte counts are off.
        /// </summary>
        private const int StateCheckInterval = 2000;

        private readonly string _entryName;
        private readonly object _lock = new();
        private readonly RasApi.RasDialFunc _dialCallback;
        private readonly Timer _timer;

        private VpnState _state;
        private VpnProtocol _protocol = VpnProtocol.L2TP;
        private IntPtr _connection;
        private int _bytesStatsInterval;
        private CancellationTokenRegistration _cancelRegistration;

        public override event EventHandler<VpnState> StateReceived;
        public override event EventHandler<BytesResponseEventArgs> BytesReceived;

        public NativeVpnClient(string applicationName, ILogger? logger = null)
        {
            _entryName = applicationName;
            _logger = logger;
            // Held in a field so the delegate that RAS calls back is not collected.
            _dialCallback = OnDialStep;
            _timer = new Timer(_ => CheckConnection(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public override VpnState State
        {
            get => _state;
            set
            {
                // Late reports of a dial being torn down do not revive it.
                if (_state == value || (_state == VpnState.Disconnecting && value.IsActive()))
                {
                    return;
                }

                _state = value;
                if (value == VpnState.Connected)
                {
                    RestartTimer();
                }
                else
                {
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                }

                StateReceived?.Invoke(_protocol, value);
            }
        }

        public override int BytesStatsInterval
        {
            set
            {
                _bytesStatsInterval = value;
                if (State == VpnState.Connected)
                {
                    RestartTimer();
                }
            }
        }

        public override void Connect(NativeVpnConfig config, CancellationToken token)
        {
            // One session at a time: any other state is only reported again.
            if (State != VpnState.Disconnected)
            {
                StateReceived?.Invoke(_protocol, State);
                return;
            }

            _protocol = config.Protocol;
            State = VpnState.Connecting;
            try
            {
                var settings = RasEntrySettings.For(config);
                Log($"Dialing {_protocol} server {settings.PhoneNumber}.", "[RAS]");
                lock (_lock)
                {
                    RasApi.WriteEntry(_entryName, settings);
                    _connection = RasApi.Dial(_entryName, settings, _dialCallback);
                }
            }
            catch (Exception ex)
            {
                Log($"Failed to connect {_protocol}: {ex.Message}", "[RAS]");
                State = VpnState.Disconnected;
                return;
            }

            // A cancelled connect hangs up a dial that has not connected yet.
            _cancelRegistration.Dispose();
            _cancelRegistration = token.Register(() =>
            {
                if (State == VpnState.Connecting)
                {
                    Task.Run(Disconnect);
                }
            });
        }

        public override void Disconnect()
        {
            if (!State.IsActive())
            {
                StateReceived?.Invoke(_protocol, State);
                return;
            }

            State = VpnState.Disconnecting;
            HangUp();
            State = VpnState.Disconnected;
        }

        public override void RequestState()
        {
            CheckConnection();
            StateReceived?.Invoke(_protocol, State);
        }

        public override void Dispose()
        {
            _cancelRegistration.Dispose();
            if (State.IsActive())
            {
                Disconnect();
            }

            _timer.Dispose();
        }

        /// <summary>
        /// Called by RAS on its own thread for each step of the dial.
        /// </summary>
        private void OnDialStep(uint message, RasConnState step, int error)
        {
            if (!string.IsNullOrEmpty(_nativeLogFile))
            {
                Log($"{DateTime.Now:dd.MM.yyyy HH:mm:ss} {_protocol} {step}{(error != 0 ? ": " + RasApi.GetErrorText(error) : string.Empty)}",
                    string.Empty, _nativeLogFile);
            }

            VpnState state = step.ToVpnState(error);
            if (state == VpnState.Disconnected)
            {
                // A failed dial still holds its handle; it is released off the RAS thread.
                Task.Run(EndSession);
            }
            else if (State == VpnState.Connecting)
            {
                State = state;
            }
        }

        /// <summary>
        /// Ends the session when RAS no longer holds it up; otherwise reports its byte counts.
        /// </summary>
        private void CheckConnection()
        {
            IntPtr connection = _connection;
            if (connection == IntPtr.Zero || State != VpnState.Connected)
            {
                return;
            }

            int result = RasApi.GetStatus(connection, out RasConnState step, out int error);
            if (result != 0 || step.ToVpnState(error) == VpnState.Disconnected)
            {
                Log($"{_protocol} connection dropped ({(result != 0 ? RasApi.GetErrorText(result) : step.ToString())}).", "[RAS]");
                EndSession();
                return;
            }

            if (_bytesStatsInterval > 0 && RasApi.TryGetStatistics(connection, out long received, out long sent))
            {
                BytesReceived?.Invoke(_protocol, new BytesResponseEventArgs(received, sent));
            }
        }

        private void EndSession()
        {
            if (State == VpnState.Disconnecting)
            {
                return;
            }

            HangUp();
            State = VpnState.Disconnected;
        }

        private void HangUp()
        {
            lock (_lock)
            {
                if (_connection != IntPtr.Zero)
                {
                    RasApi.HangUp(_connection);
                    _connection = IntPtr.Zero;
                }
            }
        }

        private void RestartTimer()
        {
            int period = _bytesStatsInterval > 0 ? _bytesStatsInterval : StateCheckInterval;
            _timer.Change(period, period);
        }
    }
}
