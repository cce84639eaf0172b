/*
 * Downloads, checks and launches an installer that updates the application. AutoUpdateAsync builds
 * the update URL from two settings, shows a progress dialog holding a cancellation source, then
 * calls TryDownloadUpdateAsync and, if that succeeds, TryUpdateAsync. The download accepts only an
 * HTTPS URL naming an .exe file, writes it into an Updates folder that PrepareUpdatesDirectory
 * limits to LocalSystem and Administrators, caps its size, and keeps it only if
 * VerifySignedInstaller accepts its Authenticode signature and signer subject. _setupFilePath
 * carries the file path from the download to TryUpdateAsync, which verifies the signature again,
 * runs the installer elevated and quietly, and exits the application after exit code 0.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Interop;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Providers;

public class UpdateProvider
{
    private const string Suffix = ".exe";
    
    /// <summary>
    /// 1 GiB, that is 1,073,741,824 bytes, checked against both Content-Length and the bytes
    /// actually read.
    /// </summary>
    private const long MaxUpdateBytes = 1L * 1024L * 1024L * 1024L;
    /// <summary>
    /// The signer subject's organization and serialNumber attributes must equal these two strings
    /// exactly.
    /// </summary>
    private const string TrustedPublisherOrganization = "Example Publisher Ltd";
    private const string TrustedPublisherRegistrationNumber = "00000000";
    /// <summary>
    /// Standard X.500 attribute OIDs for organizationName and serialNumber, matched against the
    /// subject's relative distinguished names.
    /// </summary>
    private const string OrganizationOid = "2.5.4.10";
    private const string SerialNumberOid = "2.5.4.5";
    private static readonly string UpdatesFolder = Path.Combine(Constants.AppDataFolder, "Updates");
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan InstallerTimeout = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Empty until a download call gets past the URL and folder checks; it is set before the file
    /// is fetched, so after a failed download it names a deleted file, which TryUpdateAsync rejects
    /// through File.Exists.
    /// </summary>
    private string _setupFilePath = string.Empty;

    public async Task<bool> TryDownloadUpdateAsync(string url, CancellationToken cancellationToken)
    {
        var result = false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var downloadUri) || downloadUri.Scheme != Uri.UriSchemeHttps)
        {
            ServiceLocator.Logger.LogError("Update download was rejected: an HTTPS URL is required.");
            return false;
        }

        var fileName = Path.GetFileName(downloadUri.LocalPath);
        if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase))
        {
            ServiceLocator.Logger.LogError("Update download was rejected: the installer must be an .exe file.");
            return false;
        }
        if (!PrepareUpdatesDirectory())
        {
            return false;
        }

        _setupFilePath = Path.Combine(UpdatesFolder, fileName);

        // A file already present from an earlier download is reused without fetching it again, but
        // only if its signature still passes.
        if (File.Exists(_setupFilePath) && VerifySignedInstaller(_setupFilePath))
        {
            return true;
        }

        // An existing file that failed verification is removed so FileMode.Create starts from an
        // empty file.
        if (File.Exists(_setupFilePath))
        {
            File.Delete(_setupFilePath);
        }

        try
        {
            // The linked source cancels on either the caller's token or the 15 minute limit,
            // whichever comes first.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(DownloadTimeout);
            var token = timeoutCts.Token;
            using var httpClient = AppHttpClientFactory.CreateClient();
            // ResponseHeadersRead returns once headers arrive, so Content-Length can be checked
            // before any of the body is read.
            using var response = await httpClient.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();

            // -1 when the server sends no length: the header check passes, the per-chunk count
            // still enforces the cap, and no progress is reported.
            var totalBytes = response.Content.Headers.ContentLength ?? -1;
            if (totalBytes > MaxUpdateBytes)
            {
                throw new InvalidDataException($"Update is larger than the permitted {MaxUpdateBytes} bytes.");
            }
            await using var contentStream = await response.Content.ReadAsStreamAsync(token);
            await using (var fileStream = new FileStream(_setupFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
            {
                var buffer = new byte[8192];
                long totalBytesRead = 0;
                int bytesRead;
                while ((bytesRead = await contentStream.ReadAsync(buffer, token)) > 0)
                {
                    totalBytesRead += bytesRead;
                    // Checked before the write, so the file on disk never exceeds the cap.
                    if (totalBytesRead > MaxUpdateBytes)
                    {
                        throw new InvalidDataException($"Update is larger than the permitted {MaxUpdateBytes} bytes.");
                    }

                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), token);
                    if (totalBytes > 0)
                    {
                        // Example: 50 MiB read of 200 MiB total gives 25.
                        double percentage = (double)totalBytesRead / totalBytes * 100;
                        WeakReferenceMessenger.Default.Send(new ProgressChangedMessage(percentage, true));
                    }
                }
            }

            // Verification runs after the file stream is disposed, so it reads the complete,
            // closed file.
            result = !token.IsCancellationRequested && VerifySignedInstaller(_setupFilePath);
            if (!result)
            {
                // Throwing routes this case into the catch below, which deletes the rejected file.
                throw new InvalidDataException("The downloaded update does not have a trusted Authenticode signer.");
            }
        }
        catch (Exception e)
        {
            // Delete errors are ignored so that the original failure is the one logged.
            try
            {
                if (File.Exists(_setupFilePath))
                {
                    File.Delete(_setupFilePath);
                }
            }
            catch (Exception)
            {
            }

            ServiceLocator.Logger.LogError("Error downloading update: " + e.Message);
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

        // The signature is checked again right before launch, because the file can change after
        // the download finished.
        if (!File.Exists(_setupFilePath) || !VerifySignedInstaller(_setupFilePath))
        {
            ServiceLocator.Logger.LogError("Update launch was rejected because installer signature validation failed.");
            return false;
        }

        var result = false;
        // BaseDirectory usually ends with a separator, so the first GetParent only strips it.
        // Example: "C:\Apps\Vendor\app\" gives "C:\Apps\Vendor", and the install folder becomes
        // "C:\Apps\Vendor\beltetro.name VPN".
        var parentDirectory = Directory.GetParent(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory)?.FullName ?? string.Empty)?.FullName ?? string.Empty;
        if (string.IsNullOrEmpty(parentDirectory))
        {
            ServiceLocator.Logger.LogInformation("Parent directory is empty. " + parentDirectory);
            return false;
        }

        var installDirectory = Path.Combine(parentDirectory, "beltetro.name VPN");
        // Verb "runas" works only with UseShellExecute and asks Windows to start the installer
        // elevated.
        var startInfo = new ProcessStartInfo
        {
            FileName = _setupFilePath,
            Arguments = "INSTALLDIR=\""+ installDirectory + "\" LAUNCH_AFTER_INSTALL=\"yes\" INSTALL_DESKTOP_SHORTCUT=\"yes\" /quiet",
            Verb = "runas",
            UseShellExecute = true
        };

        try
        {
            // EnableRaisingEvents is required for the Exited event to fire.
            var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };

            var description = Application.Current.TryFindResource("UpdatingDialogDescriptionString")?.ToString() ??
                              "After updating, the app will restart automatically. Don't close the app during progress.";
            WeakReferenceMessenger.Default.Send(new ProgressChangedMessage(0, false, description));

            var tcs = new TaskCompletionSource<bool>();

            // Runs on a thread pool thread when the installer exits; it completes tcs with true
            // for exit code 0 and false otherwise.
            process.Exited += (_, _) =>
            {
                WeakReferenceMessenger.Default.Send(new ProgressChangedMessage(100, false, description));
                var exitCode = process.ExitCode;
                ServiceLocator.Logger.LogInformation($"Update process completed with exit code: {exitCode}");

                if (exitCode == 0)
                {
                    // Sends the current server id, or -1 when there is none, as the
                    // LastConnectedServerId setting before the process ends.
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("LastConnectedServerId", ServiceLocator.VpnService.CurrentServer?.Id ?? -1));
                    ServiceLocator.Logger.LogInformation("Update installed successfully. Closing application.");

                    // Exit is delayed by one second and started before SetResult, so the awaiting
                    // caller gets true before the process ends.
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

            // Process.Start can also throw, for example when the elevation prompt is declined;
            // that goes to the catch and leaves result false.
            if (!process.Start()) return false;

            // WaitAsync throws TimeoutException after 20 minutes without an exit; the catch logs
            // it and the method returns false.
            result = await tcs.Task.WaitAsync(InstallerTimeout);
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogError("Error starting update process: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Accepts a file only when the trust result is 0, a signer certificate was returned and its
    /// subject matches; any exception also yields false, so callers only see true or false.
    /// </summary>
    private static bool VerifySignedInstaller(string installerPath)
    {
        try
        {
            var trustResult = WinTrustNative.VerifyEmbeddedSignature(installerPath, out var cert);
            // The using disposes the returned certificate on every return path, and does nothing
            // when it is null.
            using var signer = cert;

            if (trustResult != 0)
            {
                ServiceLocator.Logger.LogError(
                    $"Update signature was rejected: {DescribeTrustResult(trustResult)} (0x{trustResult:X8}).");
                return false;
            }
            if (signer is null)
            {
                ServiceLocator.Logger.LogError("Update signature was rejected: the signer certificate could not be read.");
                return false;
            }
            if (!IsTrustedPublisher(signer))
            {
                ServiceLocator.Logger.LogError(
                    $"Update signature was rejected: the installer is signed by '{signer.GetNameInfo(X509NameType.SimpleName, false)}', not by {TrustedPublisherOrganization}.");
                return false;
            }

            return true;
        }
        catch (Exception exception)
        {
            ServiceLocator.Logger.LogError("Could not validate update signature: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Relative distinguished names with several values are skipped; if an attribute appears more
    /// than once the last one wins, and both values are compared case-sensitively with ==.
    /// </summary>
    private static bool IsTrustedPublisher(X509Certificate2 signer)
    {
        string? organization = null;
        string? registrationNumber = null;
        foreach (var relativeDistinguishedName in signer.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            if (relativeDistinguishedName.HasMultipleElements)
            {
                continue;
            }

            var oid = relativeDistinguishedName.GetSingleElementType().Value;
            if (oid == OrganizationOid)
            {
                organization = relativeDistinguishedName.GetSingleElementValue();
            }
            else if (oid == SerialNumberOid)
            {
                registrationNumber = relativeDistinguishedName.GetSingleElementValue();
            }
        }

        return organization == TrustedPublisherOrganization
               && registrationNumber == TrustedPublisherRegistrationNumber;
    }

    /// <summary>
    /// The casts are unchecked because these HRESULT values exceed int.MaxValue; codes not listed
    /// get the generic text.
    /// </summary>
    private static string DescribeTrustResult(int result) => result switch
    {
        unchecked((int)0x800B0100) => "the installer is not signed",
        unchecked((int)0x80096010) => "the installer was modified after signing",
        unchecked((int)0x800B0101) => "the signing certificate has expired",
        unchecked((int)0x800B0109) => "the signing certificate is not trusted",
        unchecked((int)0x800B010C) => "the signing certificate was revoked",
        unchecked((int)0x80092013) => "the certificate revocation status could not be checked",
        unchecked((int)0x80092003) => "the installer file could not be read",
        _ => "the signature is not valid",
    };

    /// <summary>
    /// Steps run in order: check the owner of the app data folder, remove a file that occupies the
    /// Updates path, recreate the folder if someone else owns it, apply the two-entry ACL, then
    /// recheck ownership; any exception returns false.
    /// </summary>
    private static bool PrepareUpdatesDirectory()
    {
        try
        {
            var trustedDataDirectory = new DirectoryInfo(Constants.AppDataFolder);
            if (!IsOwnedByAdministrators(trustedDataDirectory))
            {
                ServiceLocator.Logger.LogError("Update was rejected: the application data folder is not owned by administrators.");
                return false;
            }

            // A plain file at this path would block creating the directory.
            if (File.Exists(UpdatesFolder))
            {
                File.Delete(UpdatesFolder);
            }

            var directory = new DirectoryInfo(UpdatesFolder);
            if (directory.Exists && !IsOwnedByAdministrators(directory))
            {
                ServiceLocator.Logger.LogInformation("The updates folder was not created by the application and is recreated.");
                DeleteUpdatesFolder();
                // Refresh updates the cached Exists value after the deletion.
                directory.Refresh();
            }

            // Allow only LocalSystem and BUILTIN\Administrators.
            var security = CreateUpdatesDirectorySecurity();
            if (directory.Exists)
            {
                // An existing folder gets the same protected ACL as a new one, which replaces
                // whatever rules it had.
                directory.SetAccessControl(security);
            }
            else
            {
                directory.Create(security);
            }
            directory.Refresh();

            // Rechecks owner and reparse attribute on the final folder, since setting an ACL does
            // not change the owner.
            if (!IsOwnedByAdministrators(directory))
            {
                ServiceLocator.Logger.LogError("Update was rejected: the updates folder could not be secured.");
                return false;
            }

            return true;
        }
        catch (Exception exception)
        {
            ServiceLocator.Logger.LogError("Update was rejected: could not prepare the updates folder: " + exception.Message);
            return false;
        }
    }

    private static bool IsOwnedByAdministrators(DirectoryInfo directory)
    {
        // A reparse point (junction or symbolic link) resolves to another
        // folder. Reject it instead of reading the owner of the target.
        if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return false;
        }

        // An owner that cannot be expressed as a SecurityIdentifier also fails the check.
        var identity = directory.GetAccessControl().GetOwner(typeof(SecurityIdentifier));
        return identity is SecurityIdentifier owner
               && (owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                   || owner.IsWellKnown(WellKnownSidType.LocalSystemSid));
    }

    private static DirectorySecurity CreateUpdatesDirectorySecurity()
    {
        var security = new DirectorySecurity();
        // Protection drops rules inherited from the parent folder, leaving only the two rules
        // added below.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        var trustedSids = new[]
        {
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
        };

        foreach (var sid in trustedSids)
        {
            // The inheritance flags give files and subfolders inside the folder the same two
            // rules.
            security.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        return security;
    }

    private static void DeleteUpdatesFolder()
    {
        var directory = new DirectoryInfo(UpdatesFolder);
        if (!directory.Exists)
        {
            return;
        }

        // Deleting a reparse point non-recursively removes the link itself without descending into
        // the folder it points to.
        if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            directory.Delete();
        }
        else
        {
            directory.Delete(recursive: true);
        }
    }

    /// <summary>
    /// Tries three times, five seconds apart; a missing folder counts as success, and the last
    /// failure is logged rather than thrown.
    /// </summary>
    public static async Task CleanUpdatesDirectoryAsync()
    {
        var delay = TimeSpan.FromSeconds(5);
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                DeleteUpdatesFolder();
                break;
            }
            catch (Exception e)
            {
                if (attempt == 3)
                {
                    ServiceLocator.Logger.LogError("Could not clean the updates folder: " + e.Message);
                    break;
                }

                await Task.Delay(delay);
            }
        }
    }

    public async Task<bool> AutoUpdateAsync()
    {
        var result = false;
        var websiteDomain = SettingsProvider.Instance.GetSetting<string>("WebsiteDomain", string.Empty);
        var updateEndpoint = SettingsProvider.Instance.GetSetting<string>("UpdateEndpoint", string.Empty);
        // Without both settings no dialog is shown and false is returned.
        if (!string.IsNullOrWhiteSpace(websiteDomain) && !string.IsNullOrWhiteSpace(updateEndpoint))
        {
            var cancelTokenSource = new CancellationTokenSource();
            // ShowAsync is not awaited, so the download starts while the dialog is open; the
            // dialog and the download share one token source.
            DialogLocator.ProgressDialog.ShowAsync(new ProgressDialogParams(
                Application.Current.TryFindResource("UpdatingString")?.ToString() ?? "Updating...",
                Application.Current.TryFindResource("DownloadingUpdatesString")?.ToString() ?? "Please wait, updates are downloading",
                cancelTokenSource));

            var url = RemoteDomainResolver.JoinUrl(websiteDomain, updateEndpoint);
            // Both calls go through ProviderLocator.UpdateProvider, so they share that instance's
            // _setupFilePath.
            if (await ProviderLocator.UpdateProvider.TryDownloadUpdateAsync(url, cancelTokenSource.Token))
            {
                if (await ProviderLocator.UpdateProvider.TryUpdateAsync())
                {
                    result = true;
                }
            }

            // Reached after failure and after success; on success the exit task ends the process
            // about one second later.
            DialogLocator.ProgressDialog.Dismiss();
        }
        return result;
    }
}
