/*
 * Trims the app's log files. Initialize subscribes to messages, loads or creates a persisted daily
 * deadline, then runs a timed check; the check runs again whenever the window becomes visible.
 * Once the deadline has passed, each log drops lines older than 24 hours and a new deadline is
 * saved through a settings message. A login error instead empties every log. A zero-wait semaphore
 * makes overlapping checks skip rather than queue.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Providers;

public class LogsProvider
{
    private static readonly string[] SupportedDateTimeFormats =
    {
        "dd.MM.yyyy HH:mm:ss",
        "dd.MM.yyyy HH:mm:ss.fff",
        "dd.MM.yyyy HH:mm:ss.ffffff",

        "yyyy/MM/dd HH:mm:ss",
        "yyyy/MM/dd HH:mm:ss.fff",
        "yyyy/MM/dd HH:mm:ss.ffffff",

        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd HH:mm:ss.fff",
        "yyyy-MM-dd HH:mm:ss.ffffff"
    };

    private static readonly Regex DateTimePattern = new(
    @"\d{1,4}[./-]\d{1,2}[./-]\d{2,4}\s+\d{1,2}:\d{2}(:\d{2}(\.\d+)?)?",
    RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly SemaphoreSlim _checkingSemaphoreSlim = new(1);
    private DateTimeOffset _nextTimeToDeleteLogs;

    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
        WeakReferenceMessenger.Default.Register<WindowVisibilityChangedMessage>(this, OnWindowVisibilityChanged);

        var nextTimeToDeleteLogsTimestamp =
            SettingsProvider.Instance.GetSetting<long>("NextTimeToDeleteLogs", 0L);
        if (nextTimeToDeleteLogsTimestamp == 0)
        {
            // With no stored deadline, it is set 24 hours ahead, so the timed check in this run
            // deletes nothing.
            nextTimeToDeleteLogsTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 24 * 3600;
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NextTimeToDeleteLogs",
                nextTimeToDeleteLogsTimestamp));
        }

        _nextTimeToDeleteLogs = DateTimeOffset.FromUnixTimeSeconds(nextTimeToDeleteLogsTimestamp);
        CheckAndDeleteLogs(true);
    }

    public void CheckAndDeleteLogs(bool checkTime = false)
    {
        // Wait(0) returns false immediately if another check holds the semaphore, and that call is
        // dropped.
        if (!_checkingSemaphoreSlim.Wait(0)) return;

        if (checkTime)
        {
            if (DateTimeOffset.Now >= _nextTimeToDeleteLogs)
            {
                // The deadline moves before deleting, so a visibility change during deletion
                // cannot trigger a second pass.
                _nextTimeToDeleteLogs = DateTimeOffset.Now.AddSeconds(24 * 3600);
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NextTimeToDeleteLogs",
                    _nextTimeToDeleteLogs.ToUnixTimeSeconds()));
                DeleteLogs(true);
            }
        }
        else
        {
            DeleteLogs(true);
        }

        _checkingSemaphoreSlim.Release();
    }

    public (string, string) GetLogFilePath(string key)
    {
        // An unknown key yields an empty path, which File.Exists rejects, so DeleteLog does
        // nothing.
        if (!Constants.LogFiles.TryGetValue(key, out var logFile)) return (string.Empty, string.Empty);

        var logFilePath = Path.Combine(Constants.AppDataVersionFolder, logFile.FileName);

        return (logFilePath, logFile.DisplayName);
    }

    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        if (message.CurrentState == Models.Enums.AuthState.LoginError)
            DeleteLogs();
    }

    private void DeleteLogs(bool needCheckTime = false)
    {
        string[] keyLogFiles = { "applogs", "ovpnlogs", "wglogs", "xrayLogs" };
        foreach (var key in keyLogFiles)
            DeleteLog(key, needCheckTime);
    }

    private void DeleteLog(string key, bool needCheckTime = false)
    {
        var filePath = GetLogFilePath(key).Item1;
        if (!File.Exists(filePath)) return;

        try
        {
            if (!needCheckTime)
            {
                // Without the age check, the file is emptied but kept.
                File.WriteAllText(filePath, string.Empty);
                return;
            }

            var now = DateTime.Now;
            var isLastLineDeleted = false;
            var isFirstLine = true;
            var lines = File.ReadLines(filePath).ToList();

            var newLines = lines
                .Where(line =>
                {
                    // Lines without a timestamp inherit the fate of the last timestamped line
                    // above them, so multi-line entries are kept or dropped whole; lines before
                    // the first timestamp are always dropped. Example: at 10:00 on day 2, a line
                    // stamped 09:00 on day 1 is 25 hours old and goes, along with its continuation
                    // lines.
                    if (TryExtractLogDateTime(line.AsSpan(), out var timestamp))
                    {
                        isLastLineDeleted = (now - timestamp).TotalHours >= 24;
                        isFirstLine = false;
                    }

                    return !isFirstLine && !isLastLineDeleted;
                })
                .ToList();

            // The file is rewritten only when at least one line was removed.
            if (newLines.Count < lines.Count) File.WriteAllLines(filePath, newLines);
        }
        catch
        {
            // ignored
        }
    }

    private bool TryExtractLogDateTime(ReadOnlySpan<char> line, out DateTime dateTime)
    {
        dateTime = default;

        var match = DateTimePattern.Match(line.ToString());
        if (!match.Success)
            return false;

        // The regex also matches forms without seconds or with single-digit fields, which none of
        // the formats accept, so such lines count as having no timestamp.
        return DateTime.TryParseExact(
            match.Value,
            SupportedDateTimeFormats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out dateTime);
    }

    private void OnWindowVisibilityChanged(object recipient, WindowVisibilityChangedMessage message)
    {
        // Hiding the window never triggers a check.
        if (!message.IsVisible) return;
        CheckAndDeleteLogs(true);
    }
}
