/*
 * Keeps a Windows background service alive from the GUI process. StartWatchdog starts a
 * thread-pool task that, unless the service already runs, launches the watcher executable elevated
 * with --watch, waits for it to exit, then polls `sc query` until the service reports running or
 * start-pending. Success, or a service that was already running, leads to StartMonitoring, whose
 * loop polls the service and, when it stops or cannot be queried, calls the bootstrap again and
 * ends. Failures schedule delayed retries unless a non-retryable exit code or a cancelled UAC
 * prompt sets the suppression flag, which stays set for the object's lifetime. Shutdown cancels
 * monitoring and stops the service with `sc stop`.
 */
#pragma warning disable IDE0130
namespace beltetro.ellaLin.Services;
#pragma warning restore IDE0130

using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Watcher;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

public class WatcherService
{
    /// <summary>
    /// Owned by the current monitor loop. StartMonitoring cancels it and replaces it each time, and
    /// Shutdown cancels it.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _monitorTask;

    // How long the GUI waits for "watcher.exe --watch" to stand the service up
    // before giving up on that bootstrap attempt.
    private const short StartWatchdogDelay = 30000; // milliseconds

    // Win32 error code surfaced when a UAC prompt is cancelled.
    private const int UacCanceledErrorCode = 1223; // ERROR_CANCELLED

    // Once set, the GUI stops scheduling fresh bootstrap attempts until the
    // process restarts. The exit code of the failing bootstrap is remembered.
    private bool _watchdogRetrySuppressed;
    /// <summary>
    /// Holds the code given to SuppressRetries: the watcher's exit code, or 16002 after a cancelled
    /// UAC prompt. It is only read for log messages.
    /// </summary>
    private int _suppressedExitCode;

    // Last logged SCM state, used to emit a status line only when the state
    // actually changes (silent on the happy path).
    private ScServiceState _lastLoggedState = ScServiceState.Unknown;

    // SCM service state as reported by `sc query`.
    private enum ScServiceState
    {
        /// <summary>
        /// Returned for a non-zero sc exit code, for any exception, or for output with no
        /// recognised STATE line. The monitor loop treats it as a missing service.
        /// </summary>
        Unknown,
        Stopped,
        StartPending,
        StopPending,
        Running
    }

    /// <summary>
    /// Pause between status checks in the monitor loop.
    /// </summary>
    private readonly int _monitoringDelay = 3000; // 3 seconds
    /// <summary>
    /// Wait before the first status check of each monitor loop.
    /// </summary>
    private readonly int _initialDelay = 5000; // 5 seconds initial delay

    /// <summary>
    /// Returns at once and runs the bootstrap on the thread pool. With withRestart false, a failed
    /// start is not retried through ScheduleRetry.
    /// </summary>
    public void StartWatchdog(bool withRestart = true)
    {
        if (_watchdogRetrySuppressed)
        {
            ServiceLocator.Logger.LogInformation(
                $"Skipping watchdog bootstrap: retries suppressed due to exit code {_suppressedExitCode}.");
            return;
        }

        // The task is discarded, so errors surface only through the method's own logging.
        Task.Run(async () => await StartWatchdogAsync(withRestart));
    }

    /// <summary>
    /// Each launch may raise a UAC prompt because of the runas verb. ScheduleRetry and the monitor
    /// loop call this method directly, and each checks suppression itself first.
    /// </summary>
    private async Task StartWatchdogAsync(bool withRestart = true)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            ServiceLocator.Logger.LogError($"Watcher service is only supported on Windows. Current OS: {RuntimeInformation.OSDescription}");
            return;
        }

        // A running or start-pending service skips the elevated launch and goes straight to
        // monitoring.
        if (IsWatchdogRunning())
        {
            ServiceLocator.Logger.LogInformation("Watchdog service is already running.");
            StartMonitoring();
            return;
        }

        var watcherExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.ApplicationExe);
        ServiceLocator.Logger.LogInformation("Starting Watcher Service.");

        if (!File.Exists(watcherExePath))
        {
            ServiceLocator.Logger.LogError($"Watcher executable not found at: {watcherExePath}");
            return;
        }

        // The runas verb, which asks for elevation, needs UseShellExecute. Under shell execute
        // CreateNoWindow has no effect, and the hidden window style applies instead.
        var startInfo = new ProcessStartInfo
        {
            FileName = watcherExePath,
            Arguments = "--watch",
            UseShellExecute = true,
            Verb = "runas",
            CreateNoWindow = true,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        try
        {
            ServiceLocator.Logger.LogInformation($"Starting watcher process: {watcherExePath} --watch");
            // A cancelled UAC prompt throws a Win32Exception here, which is caught by the first
            // handler below.
            var process = Process.Start(startInfo);

            if (process == null)
            {
                throw new InvalidOperationException("Failed to start the Watcher process - Process.Start returned null.");
            }

            ServiceLocator.Logger.LogInformation($"Watcher process started with PID: {process.Id}");

            // The launcher must exit within 30000 ms. Otherwise its process tree is killed and the
            // TimeoutException reaches the general handler, which retries after 60000 ms when
            // withRestart is set.
            if (!process.WaitForExit(StartWatchdogDelay))
            {
                ServiceLocator.Logger.LogError($"Watcher process did not exit within {StartWatchdogDelay}ms timeout. Killing it.");
                try
                {
                    process.Kill(true);
                    process.WaitForExit(5000); // Wait for kill to complete
                }
                catch (Exception killEx)
                {
                    ServiceLocator.Logger.LogError($"Error killing watcher process: {killEx.Message}");
                }
                throw new System.TimeoutException("Watcher Service process did not start within the expected time.");
            }

            ServiceLocator.Logger.LogInformation($"Watcher process exited with code: {process.ExitCode}");

            // A non-zero exit code that is retryable still goes on to the service check below, so
            // a service that did come up still gets monitored.
            if (process.ExitCode != 0)
            {
                // The cast to uint prints negative codes as unsigned hex, so -1 shows as
                // 0xFFFFFFFF.
                var exitCode = (uint)process.ExitCode;
                ServiceLocator.Logger.LogError($"Watcher process failed with exit code: {process.ExitCode} (0x{exitCode:X8})");

                if (process.ExitCode == -532462766) // 0xE0434352 - .NET exception pattern
                {
                    ServiceLocator.Logger.LogError($"Watcher process crashed with unhandled .NET exception. Check for PlatformNotSupportedException or other runtime errors.");
                }

                // Non-retryable bootstrap failures cannot
                // be fixed by running the bootstrap again. Stop scheduling fresh
                // attempts to avoid an endless retry + UAC-prompt loop.
                if (WatcherBootstrapExitCodes.IsNonRetryable(process.ExitCode))
                {
                    SuppressRetries(process.ExitCode, "watcher bootstrap returned non-retryable exit code");
                    return;
                }
            }

            await Task.Delay(3000);

            // Polls for up to 45 seconds, and start-pending counts as running.
            if (!WaitForServiceRunning(TimeSpan.FromSeconds(45)))
            {
                ServiceLocator.Logger.LogInformation("Watcher process exited but service is not running. Will retry.");

                // Without restart, a service that is not running still falls through to
                // StartMonitoring. Its first check finds the service stopped and calls the
                // bootstrap again, this time with restart enabled.
                if (withRestart)
                {
                    ScheduleRetry(8000);
                    return;
                }
            }
            else
            {
                ServiceLocator.Logger.LogInformation("Watcher service is now running. Starting monitoring.");
            }

            StartMonitoring();
        }
        catch (Win32Exception win32Ex) when (win32Ex.NativeErrorCode == UacCanceledErrorCode)
        {
            ServiceLocator.Logger.LogError(
                $"Watcher startup was canceled by UAC prompt (Win32 error {UacCanceledErrorCode}). Suppressing automatic retries.");
            // Once suppressed, neither ScheduleRetry nor the monitor loop starts the watcher
            // again.
            SuppressRetries(16002, "UAC prompt was cancelled");
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogError($"Failed to start Watcher Service: {ex.Message}");

            if (withRestart)
            {
                // Both arguments are 60000, so this retry always waits 60000 ms.
                var delay = Math.Min(60000, 60000); // 1 minute default
                ScheduleRetry(delay);
            }
        }
    }

    /// <summary>
    /// Monitoring is cancelled first so the loop does not react to the stop by bootstrapping the
    /// service again.
    /// </summary>
    public void Shutdown()
    {
        ServiceLocator.Logger.LogInformation("Shutting down WatcherService monitoring.");
        _cancellationTokenSource?.Cancel();

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            ServiceLocator.Logger.LogInformation("Not on Windows - skipping service shutdown.");
            return;
        }

        // Only a Running service is stopped; pending or stopped states are just logged.
        var state = ScQuery(Constants.BackgroundServiceName);
        if (state == ScServiceState.Running)
        {
            ServiceLocator.Logger.LogInformation("Stopping background watcher service.");
            ScStop(Constants.BackgroundServiceName);
            // Start time of a 30-second wait for Stopped, polled every 500 ms. The "stopped"
            // message is logged even if the wait runs out.
            var timeout = DateTime.UtcNow;
            while (DateTime.UtcNow - timeout < TimeSpan.FromSeconds(30))
            {
                if (ScQuery(Constants.BackgroundServiceName) == ScServiceState.Stopped)
                {
                    break;
                }
                Thread.Sleep(500);
            }
            ServiceLocator.Logger.LogInformation("Background watcher service stopped.");
        }
        else
        {
            ServiceLocator.Logger.LogInformation($"Background watcher service is not running (status: {state}).");
        }
    }

    private void StartMonitoring()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            ServiceLocator.Logger.LogInformation("Not on Windows - skipping service monitoring.");
            return;
        }

        // Any earlier loop is cancelled before a new token replaces it, so that loop ends at its
        // next delay or loop check.
        if (_cancellationTokenSource != null)
        {
            try
            {
                _cancellationTokenSource.Cancel();
            }
            catch (Exception)
            {
                // Ignore disposal exceptions
            }
        }

        _cancellationTokenSource = new CancellationTokenSource();
        var token = _cancellationTokenSource.Token;

        _monitorTask = Task.Run(async () =>
        {
            ServiceLocator.Logger.LogInformation("Starting watcher service monitoring.");

            // Cancellation during this delay, or during the one at the end of the loop, throws.
            // The task then ends as cancelled without the final log line.
            await Task.Delay(_initialDelay, token);

            while (!token.IsCancellationRequested)
            {
                try
                {
                    var state = ScQuery(Constants.BackgroundServiceName);

                    // The state is logged only when it changes, so repeated identical states stay
                    // silent. The field is shared by every loop this instance starts.
                    if (_lastLoggedState != state)
                    {
                        ServiceLocator.Logger.LogInformation($"Watcher Service status: {state}");
                        _lastLoggedState = state;
                    }

                    if (state == ScServiceState.Unknown) // Error querying the service
                    {
                        ServiceLocator.Logger.LogError("Watcher Service not found. Restarting...");
                        if (!_watchdogRetrySuppressed)
                        {
                            _ = StartWatchdogAsync(); // Fire-and-forget restart
                        }
                        return; // Exit monitoring loop
                    }
                    else if (state != ScServiceState.Running && state != ScServiceState.StartPending)
                    {
                        // Stopped and StopPending both trigger a restart, while StartPending is
                        // accepted as still starting.
                        ServiceLocator.Logger.LogInformation($"Watcher Service is not running (status: {state}). Restarting...");
                        if (!_watchdogRetrySuppressed)
                        {
                            _ = StartWatchdogAsync(); // Fire-and-forget restart
                        }
                        return; // Exit monitoring loop
                    }
                }
                catch (Exception ex)
                {
                    // ScQuery catches its own errors, so this handles failures elsewhere in the
                    // loop body, and polling goes on.
                    ServiceLocator.Logger.LogError($"Error monitoring Watcher Service: {ex.Message}");
                }

                await Task.Delay(_monitoringDelay, token);
            }

            ServiceLocator.Logger.LogInformation("Watcher service monitoring stopped.");
        }, token);
    }

    /// <summary>
    /// Runs `sc query` and maps the first line that contains STATE and a known keyword. For
    /// example, a line "STATE : 4 RUNNING" maps to Running.
    /// </summary>
    private static ScServiceState ScQuery(string serviceName)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo("sc", $"query \"{serviceName}\"")
                {
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };

            process.Start();
            // The output is read in full before waiting for exit, so the child cannot block on a
            // full output pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // Any non-zero sc exit code maps to Unknown.
            if (process.ExitCode != 0)
            {
                return ScServiceState.Unknown;
            }

            foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Matching is by substring on the English keywords. A STATE line with none of them
                // is skipped, and the scan goes on with later lines.
                if (line.Contains("STATE"))
                {
                    if (line.Contains("RUNNING"))
                        return ScServiceState.Running;
                    if (line.Contains("START_PENDING"))
                        return ScServiceState.StartPending;
                    if (line.Contains("STOP_PENDING"))
                        return ScServiceState.StopPending;
                    if (line.Contains("STOPPED"))
                        return ScServiceState.Stopped;
                }
            }

            return ScServiceState.Unknown;
        }
        catch
        {
            return ScServiceState.Unknown;
        }
    }

    private static bool ScStop(string serviceName)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo("sc", $"stop \"{serviceName}\"")
                {
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false
                }
            };

            process.Start();
            // Waits up to 30 seconds. If sc has not exited by then, reading ExitCode throws and
            // the catch returns false.
            process.WaitForExit(30000);

            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Start-pending counts as running, so a service that is still starting is not launched a
    /// second time.
    /// </summary>
    private static bool IsWatchdogRunning()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            ServiceLocator.Logger?.LogInformation("Not on Windows - cannot check if watchdog is running.");
            return false;
        }
        var state = ScQuery(Constants.BackgroundServiceName);
        return state == ScServiceState.StartPending || state == ScServiceState.Running;
    }


    /// <summary>
    /// Polls every 500 ms, or every 1000 ms while Stopped, and logs each state change. It returns
    /// true as soon as the service is running or start-pending, and false once the timeout has
    /// passed since the start time.
    /// </summary>
    private static bool WaitForServiceRunning(TimeSpan timeout)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            ServiceLocator.Logger.LogError("Not on Windows - cannot wait for service to run.");
            return false;
        }

        var deadline = DateTime.UtcNow;
        var lastState = ScServiceState.Unknown;

        ServiceLocator.Logger.LogInformation($"Waiting up to {timeout.TotalSeconds} seconds for service to start...");

        while (DateTime.UtcNow - deadline < timeout)
        {
            var state = ScQuery(Constants.BackgroundServiceName);
            if (state != lastState)
            {
                ServiceLocator.Logger.LogInformation($"Service status changed: {lastState} -> {state}");
                lastState = state;
            }

            if (state == ScServiceState.StartPending || state == ScServiceState.Running)
            {
                ServiceLocator.Logger.LogInformation($"Service is now {state}");
                return true;
            }

            Thread.Sleep(state == ScServiceState.Stopped ? 1000 : 500);
        }

        ServiceLocator.Logger.LogError($"Service did not start within {timeout.TotalSeconds} seconds timeout");
        return false;
    }

    /// <summary>
    /// After the delay the bootstrap runs with restart enabled. A failure then schedules another
    /// retry, so attempts repeat until one succeeds or retries are suppressed.
    /// </summary>
    private void ScheduleRetry(int delay)
    {
        if (_watchdogRetrySuppressed)
        {
            ServiceLocator.Logger.LogInformation(
                $"Retry skipped: watchdog retries are suppressed (exit code {_suppressedExitCode}).");
            return;
        }

        ServiceLocator.Logger.LogInformation($"Will retry starting watcher service in {delay}ms");
        _ = Task.Delay(delay).ContinueWith(_ => StartWatchdogAsync(), TaskScheduler.Default);
    }

    /// <summary>
    /// Nothing in the class clears the flag, so only a new instance will try to start the watcher
    /// again.
    /// </summary>
    private void SuppressRetries(int exitCode, string reason)
    {
        _watchdogRetrySuppressed = true;
        _suppressedExitCode = exitCode;
        ServiceLocator.Logger.LogError(
            $"Watcher retries suppressed: {reason}. Exit code: {exitCode} (0x{(uint)exitCode:X8}).");
    }
}
