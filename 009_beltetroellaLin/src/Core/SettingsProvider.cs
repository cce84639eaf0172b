/*
 * Persists application settings through Properties.Settings and moves user data forward from older
 * installs into the current version's storage. The singleton registers for ChangeSettingsMessage;
 * each message is written to storage and, when the message asks for it, rebroadcast as
 * SettingsChangedMessage. Three keys are sensitive: writes encrypt them with
 * SettingsSecretProtector, reads decrypt them, and Initialize first encrypts any of them still
 * held as plain text. Separate one-time imports run at startup. They copy user.config values and
 * the AppData folder from the newest older version, recover a code from a legacy INI file
 * encrypted with a key tied to the machine, and load legacy JSON server lists into repositories
 * before deleting those files. Each import catches and logs its own errors.
 */
#region << Using >>

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System.Xml;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Properties;
using beltetro.ellaLin.Settings;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using Microsoft.Win32;

#endregion

namespace beltetro.ellaLin.Core;

public class SettingsProvider
{
    /// <summary>
    /// Created on first access to Instance, so every caller shares one provider and one messenger
    /// registration.
    /// </summary>
    private static readonly Lazy<SettingsProvider> Lazy = new(() => new());
    private static readonly object _saveLock = new();

    public static SettingsProvider Instance => Lazy.Value;

    /// <summary>
    /// Safe to call more than once: the registration check makes later calls return before
    /// migrating or registering again.
    /// </summary>
    public void Initialize()
    {
        if (WeakReferenceMessenger.Default.IsRegistered<ChangeSettingsMessage>(this))
            return;

        // Migration runs before registration, so the sensitive keys are already encrypted on disk
        // when the first message arrives.
        MigrateSensitiveSettings();
        WeakReferenceMessenger.Default.Register<ChangeSettingsMessage>(this, OnChangeSettingsValue);
    }

    /// <summary>
    /// A failed write is only logged and sends no notification.
    /// </summary>
    private void OnChangeSettingsValue(object recipient, ChangeSettingsMessage message)
    {
        if (TryWriteSettingToStorage(message.Key, message.Value))
        {
            if (message.NeedNotify)
                WeakReferenceMessenger.Default.Send(new SettingsChangedMessage(message.Key, message.Value, message.WithError));
        }
        else
        {
            // Sensitive values are masked so passwords and codes never reach the log in plain
            // text.
            var loggedValue = SettingsSecretProtector.IsSensitive(message.Key) ? "***" : message.Value;
            ServiceLocator.Logger.LogInformation($"Key or value is null: {message.Key} {loggedValue}");
        }
    }

    /// <summary>
    /// Returns false, and writes nothing, when the current stored value for the key is null;
    /// otherwise it assigns and saves immediately.
    /// </summary>
    internal static bool TryWriteSettingToStorage(string key, object value)
    {
        var setting = Properties.Settings.Default[key];
        if (setting is null)
            return false;

        // Only string values of sensitive keys are encrypted; any other value, sensitive or not,
        // is stored as given.
        Properties.Settings.Default[key] = SettingsSecretProtector.IsSensitive(key) && value is string plainText
            ? SettingsSecretProtector.Protect(plainText)
            : value;
        Properties.Settings.Default.Save();

        return true;
    }

    /// <summary>
    /// The caller must pass a T that matches the stored type, or the final cast throws
    /// InvalidCastException.
    /// </summary>
    internal static T ReadSettingFromStorage<T>(string key)
    {
        // Reload rereads the persisted file, so values saved since the last load are seen, and
        // unsaved in-memory changes are dropped.
        Properties.Settings.Default.Reload();

        var value = Properties.Settings.Default[key];
        if (SettingsSecretProtector.IsSensitive(key) && value is string storedValue)
        {
            value = SettingsSecretProtector.Unprotect(storedValue);
        }

        return (T)value;
    }

    /// <summary>
    /// Does the same decryption as ReadSettingFromStorage, but on a value the caller already holds,
    /// with no reload.
    /// </summary>
    internal static object? DecodeSettingForRuntime(string key, object? value) =>
        SettingsSecretProtector.IsSensitive(key) && value is string storedValue
            ? SettingsSecretProtector.Unprotect(storedValue)
            : value;

    /// <summary>
    /// One-time upgrade of plain-text secrets. These literal key names and prefix match
    /// SensitiveKeys and Prefix in SettingsSecretProtector.
    /// </summary>
    private static void MigrateSensitiveSettings()
    {
        var changed = false;
        foreach (var key in new[] { "SelectedCode", "ProxyAuthenticationPassword", "L2TpPptpPassword" })
        {
            // Skips non-strings, empty values and values that already carry the encryption prefix,
            // so running this again changes nothing.
            if (Properties.Settings.Default[key] is not string value || string.IsNullOrEmpty(value) ||
                value.StartsWith("dpapi:v1:", StringComparison.Ordinal))
            {
                continue;
            }

            Properties.Settings.Default[key] = SettingsSecretProtector.Protect(value);
            changed = true;
        }

        // Saves only if at least one value was encrypted, which avoids a rewrite on every start.
        if (changed)
        {
            Properties.Settings.Default.Save();
        }
    }

    /// <summary>
    /// Imports user.config from the highest older version found under
    /// LocalApplicationData\beltetro.ellaLin_3.0\beltetro.ellaLin_*\&lt;version&gt;, then removes
    /// the old folder. Returns false when nothing was imported; any exception is logged and also
    /// gives false.
    /// </summary>
    public bool CopySettingsFromPreviousVersion()
    {
        try
        {
            // The search covers only this one fixed subfolder of LocalApplicationData.
            var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "beltetro.ellaLin_3.0");
            if (!Directory.Exists(appDataPath))
            {
                ServiceLocator.Logger.LogInformation("AppData doesn't exist");
                return false;
            }

            var appDataDirs = Directory.GetDirectories(appDataPath, "beltetro.ellaLin_*");
            if (!appDataDirs.Any())
            {
                ServiceLocator.Logger.LogInformation("version directories is empty");
                return false;
            }

            string? previousVersionFolder = null;
            string? highestPreviousVersion = null;

            var currentVersion = Path.GetFileName(Path.GetDirectoryName(
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath)) ?? string.Empty;
            
            ServiceLocator.Logger.LogInformation($"Current version: {currentVersion}");

            foreach (var dir in appDataDirs)
            {
                // Only subfolders whose names parse as a System.Version count.
                var versions = Directory.GetDirectories(dir)
                    .Where(d => IsVersionDirectory(Path.GetFileName(d)))
                    .ToList();

                ServiceLocator.Logger.LogInformation($"Versions subdirectories length: {versions.Count}");

                foreach (var item in versions)
                {
                    var vStr = Path.GetFileName(item);
                    ServiceLocator.Logger.LogInformation($"Previous Version: {vStr}");

                    var textService = ServiceLocator.TextService;
                    if (textService.CompareVersions(vStr, currentVersion) < 0)
                    {
                        if (highestPreviousVersion == null || textService.CompareVersions(vStr, highestPreviousVersion) > 0)
                        {
                            highestPreviousVersion = vStr;
                            previousVersionFolder = item;
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(previousVersionFolder))
            {
                ServiceLocator.Logger.LogInformation("Previous version folder empty");
                return false;
            }

            // Searches the chosen version folder recursively and takes the first user.config
            // found; errors give an empty path.
            var userConfig = FindUserConfigFile(previousVersionFolder);
            ServiceLocator.Logger.LogInformation($"Previous user config path: {userConfig}");
            
            if (string.IsNullOrEmpty(userConfig) || !File.Exists(userConfig))
            {
                ServiceLocator.Logger.LogInformation("Doesn't exist previous user config path");
                return false;
            }

            // Parse the old config XML directly so that characters illegal in XML
            // are stripped from string values before they are stored.
            ApplySettingsFromPreviousXml(userConfig);
            ServiceLocator.Logger.LogInformation("Imported settings from the previous application version.");

            // Only the chosen version folder is deleted; other older version folders stay on disk.
            var versionDirToDelete = previousVersionFolder;
            if (!string.IsNullOrEmpty(versionDirToDelete))
            {
                Directory.Delete(versionDirToDelete, true);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including a failed delete after the import, is logged and reported as
            // false.
            ServiceLocator.Logger.LogInformation($"Error copying settings from previous version: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Copies every setting under the application's userSettings section into the in-memory
    /// settings. This method does not call Save.
    /// </summary>
    private static void ApplySettingsFromPreviousXml(string xmlPath)
    {
        var doc = new XmlDocument();
        doc.Load(xmlPath);

        // The XPath matches the section at any depth; a file without it imports nothing.
        var root = doc.SelectSingleNode("//userSettings/beltetro.ellaLin.Properties.Settings");
        if (root is null)
            return;

        foreach (XmlNode settingNode in root.SelectNodes("setting")!)
        {
            var name = settingNode.Attributes?["name"]?.Value;
            var valueNode = settingNode.SelectSingleNode("value");
            if (string.IsNullOrEmpty(name) || valueNode is null)
                continue;

            // These two keys always keep their current values and are never taken from the old
            // config.
            var skipSettings = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "TcpPort",
                "LastConnectedServerId"
            };
            if (skipSettings.Contains(name))
                continue;

            try
            {
                var prop = Properties.Settings.Default.Properties[name];
                if (prop is null)
                    continue;

                // Each value is converted from its XML text with the type converter of the current
                // property type.
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(prop.PropertyType);
                var xmlValue = valueNode.InnerText;

                // Sanitize XML-illegal characters from string settings (e.g. \x08 in UserLogin)
                // to prevent downstream ArgumentException on serialization/deserialization.
                if (prop.PropertyType == typeof(string))
                {
                    xmlValue = XmlSanitizer.Sanitize(xmlValue);
                }

                // For example, the text "8080" for an int property becomes 8080. A conversion that
                // throws leaves that one setting unchanged, and the loop goes on to the next.
                var value = converter.ConvertFromInvariantString(xmlValue);
                Properties.Settings.Default[name] = value;
            }
            catch (SettingsPropertyNotFoundException)
            {
                // Setting no longer exists in the current version — skip it
            }
            catch (Exception)
            {
                // Value couldn't be converted (e.g. unknown custom type) — leave default
            }
        }
    }

    /// <summary>
    /// Copies the newest older AppData version folder into the current version folder, then deletes
    /// the old one. Errors are logged, not thrown.
    /// </summary>
    public void CopyAppDataFolderFromPreviousVersion()
    {
        try
        {
            var baseDir = Constants.AppDataFolder;
            var versionFolders = Directory.GetDirectories(baseDir)
                .Select(Path.GetFileName)
                .ToList();

            var textService = ServiceLocator.TextService;
            string previousVersionFolder = string.Empty;

            // For example, with folders v3.0.0 and v3.1.0 and AppVersion 3.2.0, v3.1.0 is chosen.
            // The current version folder compares equal, so it is never chosen.
            foreach (var version in versionFolders)
            {
                // Folder is named like "v3.2.0" — strip the leading 'v'
                if (!string.IsNullOrEmpty(version) && version.Length > 1 && 
                    textService.CompareVersions(version.Substring(1), Constants.AppVersion.ToString()) < 0)
                {
                    // The 'v' is stripped from the best folder found so far as well, so both sides
                    // of the comparison are bare version strings.
                    if (string.IsNullOrEmpty(previousVersionFolder) || 
                        textService.CompareVersions(version.Substring(1), previousVersionFolder.Substring(1)) > 0)
                    {
                        previousVersionFolder = version!;
                    }
                }
            }

            if (!string.IsNullOrEmpty(previousVersionFolder))
            {
                var previousPath = Path.Combine(Constants.AppDataFolder, previousVersionFolder);
                var currentPath = Constants.AppDataVersionFolder;

                ServiceLocator.Logger.LogInformation($"Copying AppData from previous version: {previousVersionFolder} to current version: v{Constants.AppVersion}");

                if (!Directory.Exists(currentPath))
                    Directory.CreateDirectory(currentPath);

                // The log file is not copied.
                var logFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "beltetro.ellaLin.log" };
                // Overwrites files that already exist in the current folder. The log file is
                // skipped only at the top level of the old folder.
                CopyDirectory(previousPath, currentPath, true, logFileNames);

                // Runs only after the copy succeeds; if the copy throws, the old folder is kept.
                Directory.Delete(previousPath, true);

                ServiceLocator.Logger.LogInformation($"Successfully copied and deleted previous version folder: {previousVersionFolder}");
            }
            else
            {
                ServiceLocator.Logger.LogInformation("No previous version folder found to copy from");
            }
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogInformation($"Error copying AppData from previous version: {ex.Message}");
        }
    }

    /// <summary>
    /// Imports the selected code from the legacy settings file once. The guards below return early
    /// when a code already exists or the import is marked done.
    /// </summary>
    public void ImportSelectedCodeFromLegacyQt()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.SelectedCode))
                return;

            if (IsLegacyQtCodeImportCompleted())
                return;

            // Uses the first existing candidate file; returns if none exist.
            if (!TryFindLegacyQtSettingsPath(out var settingsPath))
                return;

            // Returns unless the file holds a non-blank Code entry.
            if (!TryReadLegacyQtSettings(settingsPath, out var encryptedCodeValue, out var timeRemaining))
                return;

            var selectedCode = DecryptLegacyQtCode(encryptedCodeValue);
            if (string.IsNullOrWhiteSpace(selectedCode))
            {
                ServiceLocator.Logger.LogInformation("Legacy Qt selected code was not decrypted.");
                return;
            }

            Properties.Settings.Default.SelectedCode = selectedCode;
            // The remaining time is in seconds and counts from now. For example, a code_remain of
            // 3600 gives an expiry of the current Unix time plus 3600; zero or negative leaves the
            // expiry as it was.
            if (timeRemaining > 0)
            {
                var expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + timeRemaining;
                Properties.Settings.Default.SelectedCodeExpires = (ulong)expires;
            }

            // Set only after a successful decrypt, so a failed attempt is retried on the next
            // start.
            Properties.Settings.Default.LegacyQtCodeImported = true;
            ServiceLocator.Logger.LogInformation($"Imported legacy Qt selected code from: {settingsPath}");
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogInformation($"Error importing selected code from legacy Qt app: {ex.Message}");
        }
    }

    /// <summary>
    /// When the database already existed, the legacy file is just deleted. Otherwise its JSON map
    /// of code to server list is written into the servers repository first, then the file is
    /// deleted.
    /// </summary>
    public async Task ImportLegacyServersAsync(bool dbExistedBefore)
    {
        var legacyPath = Path.Combine(Constants.AppDataVersionFolder, "servers");
        try
        {
            if (!File.Exists(legacyPath))
                return;

            if (dbExistedBefore)
            {
                TryDeleteLegacyFile(legacyPath);
                return;
            }

            var json = await File.ReadAllTextAsync(legacyPath);
            Dictionary<string, List<CountryServer>>? serversByCode;
            try
            {
                serversByCode = JsonSerializer.Deserialize<Dictionary<string, List<CountryServer>>>(json);
            }
            catch (JsonException ex)
            {
                // Returns without deleting, so an unparsable file stays on disk and is read again
                // on the next call.
                ServiceLocator.Logger.LogError($"Failed to parse legacy servers JSON: {ex.Message}");
                return;
            }

            if (serversByCode is { Count: > 0 })
            {
                var importedCodes = 0;
                var importedServers = 0;
                foreach (var (code, servers) in serversByCode)
                {
                    // Entries with a blank code or no servers are skipped and not counted.
                    if (string.IsNullOrWhiteSpace(code) || servers is not { Count: > 0 })
                        continue;

                    // Replaces that code's servers in the repository; a repository exception skips
                    // the delete below and keeps the file.
                    await ServiceLocator.ServersRepository.ReplaceForCodeAsync(code, servers, CancellationToken.None);
                    importedCodes++;
                    importedServers += servers.Count;
                }

                ServiceLocator.Logger.LogInformation($"Imported legacy servers: {importedCodes} code(s), {importedServers} server(s) from {legacyPath}");
            }

            // Also reached when the map is null or empty, so such a file is removed without
            // importing anything.
            TryDeleteLegacyFile(legacyPath);
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogError($"Failed to migrate legacy servers to SQLite: {ex.Message}");
        }
    }

    /// <summary>
    /// Does the same as ImportLegacyServersAsync for a JSON list of country codes, adding each
    /// non-blank code to the requested-countries repository.
    /// </summary>
    public async Task ImportLegacyRequestedCountriesAsync(bool dbExistedBefore)
    {
        var legacyPath = Constants.RequestedServersPath;
        try
        {
            if (!File.Exists(legacyPath))
                return;

            if (dbExistedBefore)
            {
                TryDeleteLegacyFile(legacyPath);
                return;
            }

            var json = await File.ReadAllTextAsync(legacyPath);
            List<string>? countryCodes;
            try
            {
                countryCodes = JsonSerializer.Deserialize<List<string>>(json);
            }
            catch (JsonException ex)
            {
                ServiceLocator.Logger.LogError($"Failed to parse legacy requested_servers JSON: {ex.Message}");
                return;
            }

            if (countryCodes is { Count: > 0 })
            {
                var importedCount = 0;
                foreach (var code in countryCodes)
                {
                    if (string.IsNullOrWhiteSpace(code))
                        continue;

                    await ServiceLocator.RequestedCountriesRepository.AddAsync(code, CancellationToken.None);
                    importedCount++;
                }

                ServiceLocator.Logger.LogInformation($"Imported {importedCount} requested country code(s) from legacy file: {legacyPath}");
            }

            TryDeleteLegacyFile(legacyPath);
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogError($"Failed to migrate legacy requested_servers to SQLite: {ex.Message}");
        }
    }

    /// <summary>
    /// A failed delete is logged and swallowed, so a leftover legacy file never fails the import
    /// that called this.
    /// </summary>
    private static void TryDeleteLegacyFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogError($"Failed to delete legacy file '{path}': {ex.Message}");
        }
    }

    /// <summary>
    /// Recursive copy. The source must exist, and the destination is created when missing.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir, bool overwrite, HashSet<string>? excludeFileNames = null)
    {
        var source = new DirectoryInfo(sourceDir);
        if (!source.Exists)
            throw new DirectoryNotFoundException($"Source directory not found: {sourceDir}");

        if (!Directory.Exists(destDir))
            Directory.CreateDirectory(destDir);

        foreach (var file in source.GetFiles())
        {
            if (excludeFileNames?.Contains(file.Name) == true)
                continue;

            file.CopyTo(Path.Combine(destDir, file.Name), overwrite);
        }

        foreach (var subDir in source.GetDirectories())
        {
            // The exclude set is not passed on, so it filters only files directly inside the
            // top-level source folder.
            CopyDirectory(subDir.FullName, Path.Combine(destDir, subDir.Name), overwrite);
        }
    }

    private static string FindUserConfigFile(string rootDirectory)
    {
        try
        {
            return Directory.GetFiles(rootDirectory, "user.config", SearchOption.AllDirectories).FirstOrDefault() ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static bool IsVersionDirectory(string? directoryName)
        => !string.IsNullOrEmpty(directoryName) && Version.TryParse(directoryName, out _);

    // Reads LegacyQtCodeImported from the settings, with a marker-file fallback.
    private static bool IsLegacyQtCodeImportCompleted()
    {
        // The setting flag is checked first; the marker file is the fallback when the flag is
        // false.
        if (Properties.Settings.Default.LegacyQtCodeImported)
            return true;

        var markerPath = GetLegacyQtImportMarkerPath();
        if (!File.Exists(markerPath))
            return false;

        // A marker file found on disk is turned into the setting flag and then deleted, so the
        // flag is what later checks find.
        Properties.Settings.Default.LegacyQtCodeImported = true;
        TryDeleteLegacyQtImportMarker(markerPath);
        return true;
    }

    private static void TryDeleteLegacyQtImportMarker(string markerPath)
    {
        try
        {
            if (File.Exists(markerPath))
                File.Delete(markerPath);
        }
        catch
        {
        }
    }

    private static string GetLegacyQtImportMarkerPath()
        => Path.Combine(Constants.AppDataVersionFolder, "legacy_qt_code_imported");

    /// <summary>
    /// Returns the first existing path in the enumeration order of the candidate set.
    /// </summary>
    private static bool TryFindLegacyQtSettingsPath(out string settingsPath)
    {
        foreach (var path in GetLegacyQtSettingsCandidates())
        {
            if (File.Exists(path))
            {
                settingsPath = path;
                return true;
            }
        }

        settingsPath = string.Empty;
        return false;
    }

    /// <summary>
    /// Candidate settings files named BelteTroName under both Program Files folders: two fixed
    /// install names plus any folder matching "beltetro.name VPN*". The set drops duplicates, for
    /// example when both special folders are the same path. A failed folder scan is ignored.
    /// </summary>
    private static IEnumerable<string> GetLegacyQtSettingsCandidates()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var programFilesPath in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                 }.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            foreach (var installName in new[] { "beltetro.name VPN 2.0", "beltetro.name VPN" })
            {
                // The two fixed names are added whether or not those folders exist;
                // TryFindLegacyQtSettingsPath checks each file.
                paths.Add(Path.Combine(programFilesPath, installName, "BelteTroName"));
            }

            try
            {
                // Only top-level folders whose names start with the pattern prefix are matched.
                foreach (var installDir in Directory.GetDirectories(programFilesPath, "beltetro.name VPN*", SearchOption.TopDirectoryOnly))
                {
                    paths.Add(Path.Combine(installDir, "BelteTroName"));
                }
            }
            catch
            {
            }
        }

        return paths;
    }

    /// <summary>
    /// Reads a simple INI-style file. It returns true only when a non-blank Code entry was found,
    /// with timeRemaining taken from code_remain or left at 0.
    /// </summary>
    private static bool TryReadLegacyQtSettings(string settingsPath, out string encryptedCodeValue, out long timeRemaining)
    {
        encryptedCodeValue = string.Empty;
        timeRemaining = 0;

        foreach (var line in File.ReadLines(settingsPath))
        {
            var trimmed = line.Trim();
            // Blank lines, comments starting with ';' or '#', and section headers are skipped, so
            // keys match whatever section they are in.
            if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(';') || trimmed.StartsWith('#') || trimmed.StartsWith('['))
            {
                continue;
            }

            var separatorIndex = trimmed.IndexOf('=');
            // Lines with no '=' or an empty key are ignored. The key is not trimmed, so "Code =x"
            // yields the key "Code " and does not match.
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = trimmed[..separatorIndex];
            var value = trimmed[(separatorIndex + 1)..];
            // One pair of surrounding quotes is removed, e.g. "\"abc\"" becomes "abc".
            if (value.Length >= 2 && value.StartsWith('"') && value.EndsWith('"'))
            {
                value = value[1..^1];
            }

            // Keys match case-sensitively, and a later duplicate overwrites an earlier one.
            switch (key)
            {
                case "Code":
                    encryptedCodeValue = value;
                    break;
                case "code_remain":
                    // A value that is not a number leaves timeRemaining at 0, because TryParse
                    // sets it to 0 on failure.
                    _ = long.TryParse(value, out timeRemaining);
                    break;
            }
        }

        return !string.IsNullOrWhiteSpace(encryptedCodeValue);
    }

    /// <summary>
    /// Saves the settings, then moves the saved file through a temporary copy. When all steps
    /// succeed, the config and the .bak file hold the same just-saved content.
    /// </summary>
    private static void SafeSave()
    {
        var configPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
        if (string.IsNullOrEmpty(configPath)) return;

        // Both side files sit next to the user config, so File.Move stays within one folder.
        var tempPath = configPath + ".tmp";
        var backupPath = configPath + ".bak";

        // Overwrite the config with the current in-memory values
        Properties.Settings.Default.Save();

        try
        {
            // Copy the newly-created file into a temporary path, then replace.
            File.Copy(configPath, tempPath, true);

            // Move old config to backup (overwrite)
            if (File.Exists(backupPath)) File.Delete(backupPath);
            // The config is absent from this step until the move below finishes, which the restore
            // in the catch handles.
            if (File.Exists(configPath)) File.Move(configPath, backupPath);

            // Move temp into place
            File.Move(tempPath, configPath);
        }
        catch
        {
            try
            {
                // Attempt to restore from backup if something went wrong
                if (File.Exists(backupPath) && !File.Exists(configPath))
                {
                    // Restores only when the config is missing, so a config that is already in
                    // place is never overwritten by the backup.
                    File.Move(backupPath, configPath);
                }
            }
            catch
            {
            }

            try
            {
                // Removes a temporary copy left behind by the failed sequence.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch
            {
            }
        }
    }

    private static string DecryptLegacyQtCode(string encryptedCodeValue)
    {
        try
        {
            var cipherBytes = ParseQtByteArray(encryptedCodeValue);
            if (cipherBytes.Length == 0)
                return string.Empty;

            // The GUID is read from the local machine registry key, so data from another machine
            // yields a different key.
            using var machineGuidKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (machineGuidKey?.GetValue("MachineGuid") is not string machineGuid || string.IsNullOrWhiteSpace(machineGuid))
                return string.Empty;

            // Requests a 32-byte key and a 16-byte IV, which match the key size and block size set
            // below.
            var key = DeriveLegacyQtKey(Encoding.UTF8.GetBytes(machineGuid), 32, 16, out var iv);

            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = iv;

            using var decryptor = aes.CreateDecryptor();
            using var memoryStream = new MemoryStream(cipherBytes);
            using var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            using var plainStream = new MemoryStream();

            // The padding check runs when the stream reaches its end, so a wrong key usually
            // throws here as a CryptographicException.
            cryptoStream.CopyTo(plainStream);
            var plainBytes = plainStream.ToArray();

            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or DecoderFallbackException)
        {
            ServiceLocator.Logger.LogInformation($"Legacy Qt code decryption failed (likely different machine or corrupted data): {ex.Message}");
            return string.Empty;
        }
    }

    private static byte[] ParseQtByteArray(string value)
    {
        const string prefix = "@ByteArray(";
        if (!value.StartsWith(prefix, StringComparison.Ordinal) || !value.EndsWith(')'))
        {
            return Array.Empty<byte>();
        }

        var inner = value[prefix.Length..^1];
        var bytes = new List<byte>(inner.Length);

        for (var i = 0; i < inner.Length; i++)
        {
            var current = inner[i];
            if (current != '\\')
            {
                // An unescaped character keeps only its low 8 bits when cast to byte.
                bytes.Add((byte)current);
                continue;
            }

            // A lone backslash at the end stops parsing, and nothing more is added.
            if (i + 1 >= inner.Length)
                break;

            var escaped = inner[++i];
            switch (escaped)
            {
                case '\\':
                    bytes.Add((byte)'\\');
                    break;
                case 'a':
                    bytes.Add(0x07);
                    break;
                case 'b':
                    bytes.Add(0x08);
                    break;
                case 'f':
                    bytes.Add(0x0C);
                    break;
                case 'n':
                    bytes.Add(0x0A);
                    break;
                case 'r':
                    bytes.Add(0x0D);
                    break;
                case 't':
                    bytes.Add(0x09);
                    break;
                case 'v':
                    bytes.Add(0x0B);
                    break;
                case 'x':
                {
                    // A \x escape needs two more characters. "\x4" at the end falls through and
                    // adds the byte for 'x'.
                    if (i + 2 < inner.Length)
                    {
                        if (byte.TryParse(inner.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var byteValue))
                        {
                            bytes.Add(byteValue);
                            i += 2;
                        }

                        // When the two characters are not hex, nothing is added for the escape,
                        // and those characters are read again as normal text.
                        break;
                    }

                    bytes.Add((byte)escaped);
                    break;
                }
                default:
                    bytes.Add((byte)escaped);
                    break;
            }
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// Builds key and IV bytes by chained SHA-1: the first block hashes the password, and each
    /// later block hashes the previous digest followed by the password.
    /// </summary>
    private static byte[] DeriveLegacyQtKey(byte[] passwordBytes, int keyLength, int ivLength, out byte[] iv)
    {
        var target = keyLength + ivLength;
        var result = new List<byte>(target);
        var previous = Array.Empty<byte>();

        using var sha1 = SHA1.Create();

        // Each SHA-1 digest is 20 bytes. With 32 + 16 = 48 bytes needed, it runs three rounds and
        // produces 60 bytes.
        while (result.Count < target)
        {
            var payload = new byte[previous.Length + passwordBytes.Length];
            Buffer.BlockCopy(previous, 0, payload, 0, previous.Length);
            Buffer.BlockCopy(passwordBytes, 0, payload, previous.Length, passwordBytes.Length);

            previous = sha1.ComputeHash(payload);
            result.AddRange(previous);
        }

        // The first keyLength bytes become the key and the next ivLength bytes the IV; any extra
        // bytes are discarded.
        var key = result.Take(keyLength).ToArray();
        iv = result.Skip(keyLength).Take(ivLength).ToArray();

        return key;
    }

    /// <summary>
    /// Strips characters that XML 1.0 does not allow from imported string settings.
    /// </summary>
    private static class XmlSanitizer
    {
        public static string Sanitize(string value)
        {
            // A null or empty input returns an empty string.
            if (string.IsNullOrEmpty(value))
                return value ?? string.Empty;

            var sb = new System.Text.StringBuilder(value.Length);
            foreach (var c in value)
            {
                // Valid XML 1.0 characters: #x9 | #xA | #xD | [#x20-#xD7FF] | [#xE000-#xFFFD]
                if (c == '\t' || c == '\n' || c == '\r' ||
                    (c >= 0x20 && c <= 0xD7FF) ||
                    (c >= 0xE000 && c <= 0xFFFD))
                {
                    sb.Append(c);
                }
            }

            // For example, "ab\bc" becomes "abc" and the log reports one stripped character.
            // Characters outside the Basic Multilingual Plane are removed too, because surrogate
            // halves fall outside the allowed ranges.
            if (sb.Length != value.Length)
                ServiceLocator.Logger?.LogInformation($"XmlSanitizer: stripped {value.Length - sb.Length} invalid character(s) from setting value");

            return sb.ToString();
        }
    }
}
