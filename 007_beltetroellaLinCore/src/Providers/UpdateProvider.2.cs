/*
 * Downloads an installer from the configured update address into the user's Downloads folder, then
 * runs it elevated and silently and closes the app after a successful install. AutoUpdateAsync
 * drives the flow: it shows a progress dialog and calls TryDownloadUpdateAsync. That call stores
 * the installer path and parsed version in fields. AutoUpdateAsync then calls TryUpdateAsync,
 * which depends on the stored path. Progress is reported with ProgressChangedMessage, and settings
 * are saved by sending ChangeSettingsMessage.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Providers;

public class UpdateProvider
{
    private const string DownloadsFolder = "Downloads";
    private const string Prefix = "vpn_";
    // ReSharper disable once StringLiteralTypo
    private const string Suffix = ".exe";
    
    /// <summary>
    /// Set by TryDownloadUpdateAsync and read by TryUpdateAsync; while it is empty, TryUpdateAsync
    /// returns false at once.
    /// </summary>
    private string _setupFilePath = string.Empty;
    private string _newVersion = string.Empty;

    public async Task<bool> TryDownloadUpdateAsync(string url, CancellationToken cancellationToken)
    {
        var result = false;

        // ReSharper disable once StringLiteralTypo
        var filename = Path.GetFileName(url);
        // The file name is the last path segment of the URL; for "files/vpn_abc.exe" it is
        // "vpn_abc.exe", and the parsed version is "abc".
        _newVersion = GetNewVersionDirectory(filename);
        _setupFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), DownloadsFolder, filename);

        // These settings are sent before the download starts, so they are recorded even when the
        // download later fails or is cancelled.
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("PreviousInstallerPath", _setupFilePath));
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("PreviousVersion", _newVersion));

        try
        {
            // A file left from an earlier attempt is removed before the new download is written to
            // the same path.
            if (File.Exists(_setupFilePath))
                File.Delete(_setupFilePath);

            using var httpClient = new HttpClient();
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // in 8192-byte chunks instead of being buffered whole in memory.
            using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // -1 marks an unknown length; without a Content-Length header, the loop sends no
            // progress messages.
            var totalBytes = response.Content.Headers.ContentLength ?? -1;
            await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var fileStream = new FileStream(_setupFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

            var buffer = new byte[8192];
            long totalBytesRead = 0;
            int bytesRead;

            while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                totalBytesRead += bytesRead;

                if (totalBytes <= 0) continue;
                // Percentage of bytes received so far; for example, 4096 of 16384 bytes gives 25.
                var progress = (double)totalBytesRead / totalBytes * 100;
                WeakReferenceMessenger.Default.Send(new ProgressChangedMessage(progress, true));
            }

            // Cancellation during a read or write throws and lands in the catch below; this check
            // covers a token cancelled after the last chunk.
            result = !cancellationToken.IsCancellationRequested;
        }
        catch (Exception ex)
        {
            // A failed or cancelled download deletes the partial file. Errors from this cleanup
            // are swallowed so that the original error is still logged and false is returned.
            try { if (File.Exists(_setupFilePath)) File.Delete(_setupFilePath); }
            catch (Exception _) { /* ignored */ }

            ServiceLocator.Logger.LogError("Error downloading update: " + ex.Message);
        }

        return result;
    }

    public async Task<bool> TryUpdateAsync()
    {
        if (string.IsNullOrEmpty(_setupFilePath))
        {
            ServiceLocator.Logger.LogInformation("Setup file path is empty. " + _setupFilePath);
            return false;
        }

        // Applies Directory.GetParent twice to the application base directory, and the install
        // folder is placed in the result. A null at either step gives an empty string and an early
        // false.
        var parentDir = Directory
            .GetParent(
                Directory.GetParent(
                        AppDomain.CurrentDomain.BaseDirectory
                    )
                    ?.FullName ?? string.Empty
            )
            ?.FullName ?? string.Empty;

        if (string.IsNullOrEmpty(parentDir))
        {
            ServiceLocator.Logger.LogInformation("Parent directory is empty. " + parentDir);
            return false;
        }

        var newFolderDir = Path.Combine(parentDir, "beltetro.name VPN");

        // The runas verb requests elevation, which needs UseShellExecute set to true; the
        // arguments give the installer the install folder, the launch and shortcut options, and
        // /quiet.
        var startInfo = new ProcessStartInfo
        {
            FileName = _setupFilePath,
            // ReSharper disable once StringLiteralTypo
            Arguments = $"""INSTALLDIR="{newFolderDir}" LAUNCH_AFTER_INSTALL="yes" INSTALL_DESKTOP_SHORTCUT="yes" /quiet""",
            Verb = "runas",
            UseShellExecute = true,
            CreateNoWindow = true
        };

        try
        {
            var process = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };

            var description = Application.Current.TryFindResource("UpdatingDialogDescriptionString")?.ToString()
                              ?? "After updating, the app will restart automatically. Don't close the app during progress.";

            WeakReferenceMessenger.Default.Send(new ProgressChangedMessage(0, false, description));
            // Completed from the Exited handler, so the awaiting caller resumes only when the
            // installer process ends; EnableRaisingEvents is required for Exited to fire.
            var tcs = new TaskCompletionSource<bool>();

            process.Exited += (sender, e) =>
            {
                WeakReferenceMessenger.Default.Send(new ProgressChangedMessage(100, false, description));
                var exitCode = process.ExitCode;
                ServiceLocator.Logger.LogInformation($"Update process completed with exit code: {exitCode}");

                if (exitCode == 0)
                {
                    // The current server id, or -1 when there is none, is saved so that it is
                    // available after the restart.
                    WeakReferenceMessenger.Default.Send(
                        new ChangeSettingsMessage(
                            "LastConnectedServerId",
                            ServiceLocator.VpnService.CurrentServer?.Id ?? -1));

                    ServiceLocator.Logger.LogInformation("Update installed successfully. Closing application.");

                    // Exit is delayed one second on a background task so that the true result and
                    // the log lines above can still be handled before the process ends.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(1000);
                        Environment.Exit(0);
                    });

                    tcs.SetResult(true);
                }
                else
                {
                    ServiceLocator.Logger.LogError($"Update installation failed with exit code: {exitCode}");
                    tcs.SetResult(false);
                }
            };

            process.Start();
            return await tcs.Task;
        }
        catch (Exception ex)
        {
            // Covers exceptions from building or starting the process, for example when the
            // installer file cannot be launched.
            ServiceLocator.Logger.LogError("Error starting update process: " + ex.Message);
        }

        return false;
    }

    /// <summary>
    /// Attempts to automatically update the application by downloading the latest version.
    /// </summary>
    /// <returns>A task that resolves to true if the update was downloaded and installed successfully; otherwise, false.</returns>
    /// <remarks>
    /// This method constructs the update URL by combining the website domain and update endpoint
    /// from application settings. If either setting is missing or invalid, the update is skipped.
    /// Upon successful download, the method pops up an automatic update window(performs installation).
    /// </remarks>
    public async Task<bool> AutoUpdateAsync()
    {
        var result = false;

        var websiteDomain = SettingsProvider.Instance.GetSetting("WebsiteDomain", string.Empty);
        var updateEndpoint = SettingsProvider.Instance.GetSetting("UpdateEndpoint", string.Empty);

        if (string.IsNullOrWhiteSpace(websiteDomain) is false && string.IsNullOrWhiteSpace(updateEndpoint) is false)
        {
            // The dialog and the download get the same token source, so they share one
            // cancellation signal.
            var progressCts = new CancellationTokenSource();

            // Not awaited, so the download starts while the dialog is open.
            DialogLocator.ProgressDialog.ShowAsync(
                new ProgressDialogParams(
                    (Application.Current.TryFindResource("UpdatingString"))?.ToString() ?? "Updating...",
                    (Application.Current.TryFindResource("DownloadingUpdatesString"))?.ToString() ?? "Please wait, updates are downloading",
                    progressCts));

            // Trimming keeps exactly one slash at the join: "a/" with "/b" and "a" with "b" both
            // give "a/b".
            var url = websiteDomain.TrimEnd('/') + "/" + updateEndpoint.TrimStart('/');
            var isDownloadSuccess = await ProviderLocator.UpdateProvider.TryDownloadUpdateAsync(url, progressCts.Token);

            if (isDownloadSuccess)
            {
                if (await ProviderLocator.UpdateProvider.TryUpdateAsync())
                    result = true;
            }

            // Reached after both successful and failed downloads or installs, so the dialog opened
            // above is closed either way.
            DialogLocator.ProgressDialog.Dismiss(); // Dismisses Updating dialog argument opened in the current method
        }

        return result;
    }

    /// <summary>
    /// Returns the text between the first "vpn_" and the next ".exe" after it, matching without
    /// regard to case; "Setup_VPN_abc.EXE" gives "abc". If either marker is missing, it returns an
    /// empty string.
    /// </summary>
    private string GetNewVersionDirectory(string installFileName)
    {
        var result = string.Empty;
        var startVersionIndex = installFileName.IndexOf(Prefix, StringComparison.OrdinalIgnoreCase);

        if (startVersionIndex != -1)
        {
            startVersionIndex += Prefix.Length;
            var endVersionIndex = installFileName.IndexOf(Suffix, startVersionIndex, StringComparison.OrdinalIgnoreCase);

            if (endVersionIndex != -1)
            {
                result = installFileName.Substring(startVersionIndex, endVersionIndex - startVersionIndex);
            }
        }

        return result;
    }
}
