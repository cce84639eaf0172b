/*
 * Trims the application's log files. Initialize registers handlers, loads or seeds the persisted
 * next-run time in Unix seconds and runs a time-gated check. That check runs at most once per 24
 * hours and removes entries older than 24 hours from four log files. An auth state of Loaded
 * empties those files completely, and a non-blocking semaphore drops overlapping checks instead of
 * queuing them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Providers;

public class LogsProvider
{
    /// <summary>
    /// Tried in turn against the regex match; every format needs seconds and two-digit hours, with
    /// 0, 3 or 6 fractional digits.
    /// </summary>
    private static readonly string[] SupportedDateTimeFormats =
    [
        "dd.MM.yyyy HH:mm:ss",
        "dd.MM.yyyy HH:mm:ss.fff",
        "dd.MM.yyyy HH:mm:ss.ffffff",
        "yyyy/MM/dd HH:mm:ss",
        "yyyy/MM/dd HH:mm:ss.fff",
        "yyyy/MM/dd HH:mm:ss.ffffff",
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd HH:mm:ss.fff",
        "yyyy-MM-dd HH:mm:ss.ffffff"
    ];

    /// <summary>
    /// Loosely finds the first date-time-like substring, and TryParseExact decides whether it
    /// counts. A match with a one-digit hour or no seconds fails every format, so that line is
    /// treated as having no timestamp.
    /// </summary>
    private static readonly Regex DateTimePattern = new(
        @"\d{1,4}[./-]\d{1,2}[./-]\d{2,4}\s+\d{1,2}:\d{2}(:\d{2}(\.\d+)?)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    
    /// <summary>
    /// Count of 1; Wait(0) either takes it at once or gives up.
    /// </summary>
    private readonly SemaphoreSlim _checkingSemaphoreSlim = new(1);
    /// <summary>
    /// In-memory copy of the persisted setting, which is saved through ChangeSettingsMessage.
    /// </summary>
    private DateTimeOffset _nextTimeToDeleteLogs;
    
    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
        WeakReferenceMessenger.Default.Register<WindowVisibilityChangedMessage>(this, OnWindowVisibilityChanged);
        
        var nextTimeToDeleteLogsInt64 = SettingsProvider.Instance.GetSetting<long>("NextTimeToDeleteLogs");

        // A value of 0 means nothing is stored yet, so the first run is set a day out; the
        // CheckAndDeleteLogs call below then deletes nothing.
        if (nextTimeToDeleteLogsInt64 == 0)
        {
            nextTimeToDeleteLogsInt64 = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 24 * 60 * 60;
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NextTimeToDeleteLogs", nextTimeToDeleteLogsInt64));
        }
        
        _nextTimeToDeleteLogs = DateTimeOffset.FromUnixTimeSeconds(nextTimeToDeleteLogsInt64);
        
        CheckAndDeleteLogs(true);
    }
    
    public void CheckAndDeleteLogs(bool checkTime = false)
    {
        // A concurrent call returns at once and skips this check instead of waiting.
        if(!_checkingSemaphoreSlim.Wait(0))
            return;

        if (checkTime)
        {
            // DateTimeOffset comparison uses the absolute instant, so a local Now compared with a
            // time loaded from Unix seconds is consistent.
            if (DateTimeOffset.Now >= _nextTimeToDeleteLogs)
            {
                // The next run is saved before trimming begins.
                _nextTimeToDeleteLogs = DateTimeOffset.Now.AddSeconds(24 * 60 * 60);
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NextTimeToDeleteLogs", _nextTimeToDeleteLogs.ToUnixTimeSeconds()));
                DeleteLogs(true);
            }
        }
        else
        {
            // Without the time gate it still trims by age rather than emptying the files.
            DeleteLogs(true);
        }
        
        _checkingSemaphoreSlim.Release();
    }
    
    public (string Path, string Name) GetLogFilePath(string key)
    {
        // An unknown key yields empty strings, and DeleteLog then finds no file at the empty path
        // and returns.
        if (!Constants.LogFiles.TryGetValue(key, out var logFile))
            return (string.Empty, string.Empty);

        var path = Path.Combine(Constants.AppDataVersionFolder, logFile.FileName);

        return (path, logFile.DisplayName);
    }

    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        // Loaded empties all four files completely, with no age check.
        if (message.CurrentState == Models.Enums.AuthState.Loaded)
            DeleteLogs();
    }
    
    private void DeleteLogs(bool needCheckTime = false)
    {
        string[] keyList =
        [
            "applogs",
            "ovpnlogs",
            "wglogs",
            "xrayLogs"
        ];

        foreach (var key in keyList)
        {
            DeleteLog(key, needCheckTime);
        }
    }
    
    private void DeleteLog(string key, bool needCheckTime = false)
    {
        var logFilePath = GetLogFilePath(key).Path;
        if (!File.Exists(logFilePath))
            return;

        try
        {
            if (!needCheckTime)
            {
                // Without the age check the file is truncated to empty.
                File.WriteAllText(logFilePath, string.Empty);
                return;
            }

            var now = DateTime.Now;

            // Lines with no timestamp take the verdict of the nearest stamped line above them, and
            // lines before the first stamped line are dropped. With lines [plain, 30 h old, plain,
            // 2 h old, plain], only the last two are kept.
            var isLastLineDeleted = false;
            var isFirstLine = true;
            var lines = File.ReadLines(logFilePath).ToList();
            var filteredLines = lines
                .Where(line =>
                {
                    if (TryExtractLogDateTime(line.AsSpan(), out var lineDateTime))
                    {
                        // Parsed stamps have no time zone and are compared with local time.
                        isLastLineDeleted = (now - lineDateTime).TotalHours >= 24;
                        isFirstLine = false;
                    }

                    return !isFirstLine && !isLastLineDeleted;
                })
                .ToList();

            // The file is rewritten only when something was removed; IO errors such as a locked
            // file are swallowed.
            if (filteredLines.Count < lines.Count)
                File.WriteAllLines(logFilePath, filteredLines);
        }
        catch (Exception)
        {
            // ignored
        }
    }
    
    private bool TryExtractLogDateTime(ReadOnlySpan<char> line, out DateTime dateTime)
    {
        dateTime = default;

        // The span is copied to a string because the regex is matched on a string here.
        var match = DateTimePattern.Match(line.ToString());
        return match.Success &&
               DateTime.TryParseExact(
                   match.Value,
                   SupportedDateTimeFormats,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out dateTime);
    }
    
    private void OnWindowVisibilityChanged(object recipient, WindowVisibilityChangedMessage message)
    {
        // Only a window becoming visible triggers the time-gated check.
        if (!message.IsVisible) return;
        CheckAndDeleteLogs(true);
    }
}
