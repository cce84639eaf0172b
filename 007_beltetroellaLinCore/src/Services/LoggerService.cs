/*
 * Writes each log message to two files, one in the app-data version folder and Logs.log beside the
 * executable, and serialises the writes across processes with a named system mutex. Log waits
 * briefly for the mutex, creates the folders, masks the configured ApiDomain setting, then hands
 * the text to AppendLineWithShare, which retries on IOException with doubling delays. The prefixed
 * helpers add a level tag and local timestamp before calling Log. Failures inside Log are
 * swallowed, so a message may be silently lost.
 */
using System.Threading;
using beltetro.ellaLin.Models.Constants;
using AbandonedMutexException = System.Threading.AbandonedMutexException;
using ILogger = beltetro.ellaLin.Models.Interfaces.ILogger;
using VpnManagerILogger = VpnManager.Abstracts.Interfaces.ILogger;

namespace beltetro.ellaLin.Core.Services;

public class LoggerService : ILogger, VpnManagerILogger, IDisposable
{
    private const string MutexName = "beltetro.ellaLin.LoggerService.Mutex";
    private const string LogsFileName = "Logs.log";

    /// <summary>
    /// A static named mutex, so every instance and every process opening the same name shares one
    /// lock; false means it is created without taking ownership.
    /// </summary>
    public static Mutex FileMutex { get; } = new(false, MutexName);

    private readonly string _logFilename;

    /// <summary>
    /// The suffix is added here, so "Service" becomes "Service.log".
    /// </summary>
    public LoggerService(string fileName) => _logFilename = fileName + ".log";

    public void Log(string message, string? fileName = null)
    {
        var hasMutex = false;

        try
        {
            try
            {
                // Waits at most two seconds, after which the message is dropped.
                hasMutex = FileMutex.WaitOne(TimeSpan.FromSeconds(2));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex still passes ownership to this thread, so the write proceeds
                // and the mutex must be released below.
                hasMutex = true;
            }

            if (!hasMutex)
            {
                return;
            }

            if (!Directory.Exists(Constants.AppDataFolder))
            {
                Directory.CreateDirectory(Constants.AppDataFolder);
            }

            if (!Directory.Exists(Constants.AppDataVersionFolder))
            {
                Directory.CreateDirectory(Constants.AppDataVersionFolder);
            }

            // A non-empty fileName argument replaces the instance file name as given, without the
            // ".log" suffix being added.
            var versionLogFilename = Path.Combine(Constants.AppDataVersionFolder,
                string.IsNullOrEmpty(fileName) ? _logFilename : fileName);
            var exeLogFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LogsFileName);
            var apiDomain = Settings.SettingsProvider.Instance.GetSetting("ApiDomain", string.Empty);

            // The guard is needed because string.Replace throws on an empty search value.
            if (!string.IsNullOrEmpty(apiDomain))
            {
                message = message.Replace(apiDomain, "domain");
            }

            // If the first write still fails after its retries, the second file is skipped and the
            // exception is swallowed below.
            AppendLineWithShare(versionLogFilename, message);
            AppendLineWithShare(exeLogFilename, message);
        }
        catch (Exception)
        {
            // ignored
        }
        finally
        {
            // Releasing a mutex this thread does not own would throw, so release only after a
            // successful wait.
            if (hasMutex)
            {
                FileMutex.ReleaseMutex();
            }
        }
    }

    // Open the file for each write with share-read so concurrent readers
    // can never block the write, and the write never blocks them.
    private static void AppendLineWithShare(string filePath, string message)
    {
        // Failed attempts sleep 20, 40, 80, 160 and 320 ms; the sixth IOException escapes the
        // filter and propagates to Log.
        const int maxAttempts = 6;
        var delayMs = 20;

        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                // OpenOrCreate starts at position zero, so the seek to the end is what makes this
                // an append; FileShare.ReadWrite keeps other open handles from blocking it.
                using var fileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                fileStream.Seek(0, SeekOrigin.End);

                using var sw = new StreamWriter(fileStream);
                // The newline goes before the message, so each entry starts on its own line and a
                // new file begins with an empty line.
                sw.Write('\n');
                sw.Write(message);

                return;
            }
            catch (IOException) when (attempt < maxAttempts - 1)
            {
                Thread.Sleep(delayMs);
                delayMs *= 2;
            }
        }

        using var fs = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
        fs.Seek(0, SeekOrigin.End);

        using var sw2 = new StreamWriter(fs);
        sw2.Write('\n');
        sw2.Write(message);
    }

    public Func<string, string, bool, Task>? LoggerFunc { get; set; }

    /// <summary>
    /// The prefix is left-aligned in 15 characters, so "[INFO]" gets nine trailing spaces, and the
    /// time is local, as day.month.year and 24-hour time.
    /// </summary>
    private void LogWithPrefix(string message, string prefix)
        => Log($"{prefix,-15} | {DateTime.Now:dd.MM.yyyy HH:mm:ss} | {message}");

    public void LogError(string message) => LogWithPrefix(message, "[ERROR]");

    public void LogInformation(string message) => LogWithPrefix(message, "[INFO]");

    public void LogDebug(string message) => LogWithPrefix(message, "[DEBUG]");

    public void Dispose() { }
}
