/*
 * Displays, copies, saves and clears log files chosen by a key that LogsProvider maps to a path
 * and a file name, putting a generated report of app and connection settings before the log text.
 * Initialize must be called once to subscribe to theme and navigation messages, tint the icons and
 * show the "applogs" file. _selectedFile holds the last key that resolved to a path and is reused
 * by the clear, copy and save commands and by the refresh when the Logs page opens. Icons are
 * recolored copies of theme resources.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using HSettings = beltetro.ellaLin.Settings.SettingKeys;

namespace beltetro.ellaLin.ViewModels.SettingsPage;

public class LogsViewModel : ObservableObject
{
    private DrawingImage? _clipboardIcon;
    private DrawingImage? _downloadIcon;

    private string? _selectedFile;
    private string? _logTextBoxText;

    public LogsViewModel()
    {
        FileChangeCommand = new RelayCommand<string>(FileChangeExecute);
        CopyLogCommand = new RelayCommand(CopyLogExecute);
        SaveLogCommand = new RelayCommand(SaveLogExecute);
        ClearFileCommand = new RelayCommand(ClearFileExecute);
    }

    public IRelayCommand FileChangeCommand { get; }
    public IRelayCommand CopyLogCommand { get; }
    public IRelayCommand SaveLogCommand { get; }
    public IRelayCommand ClearFileCommand { get; }

    public string? LogTextBoxText
    {
        get => _logTextBoxText;
        set => SetProperty(ref _logTextBoxText, value);
    }

    public DrawingImage? ClipboardIcon
    {
        get => _clipboardIcon;
        set => SetProperty(ref _clipboardIcon, value);
    }

    public DrawingImage? DownloadIcon
    {
        get => _downloadIcon;
        set => SetProperty(ref _downloadIcon, value);
    }

    public void Initialize()
    {
        // -- Подписка на сообщения ---
        WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this,
            (recipient, message) => OnThemeChanged(recipient, message));

        WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);

        UpdateIconsForTheme();

        // Default is Applog
        FileChangeExecute("applogs");
    }

    private void OnNavigated(object recipient, NavigatedMessage message)
    {
        if (message.Page == PagesEnum.Logs)
        {
            // The provider's log cleanup runs before the reload, and if the file no longer exists,
            // FileChangeExecute shows only the settings report.
            ProviderLocator.LogsProvider.CheckAndDeleteLogs(false);
            FileChangeExecute(_selectedFile);
        }
    }

    private void OnThemeChanged(object recipient, ThemeChangedMessage message)
    {
        UpdateIconsForTheme();
    }

    private void UpdateIconsForTheme()
    {
        // If "Primary" is missing or is not a Brush, brush is null and is passed on as the new
        // fill and stroke.
        var brush = Application.Current.Resources["Primary"] as Brush;

        ClipboardIcon = CloneAndRecolorDrawingImage(Application.Current.Resources["LogsCopyToClipboardIcon"] as DrawingImage, brush);
        DownloadIcon = CloneAndRecolorDrawingImage(Application.Current.Resources["DownloadIcon"] as DrawingImage, brush);
    }

    private void FileChangeExecute(string? parameter)
    {
        // An empty key, or one the provider can't map to a path, returns early and leaves
        // _selectedFile and the shown text unchanged.
        if (string.IsNullOrEmpty(parameter)) return;

        var (logFilePath, _) = ProviderLocator.LogsProvider.GetLogFilePath(parameter);

        if (string.IsNullOrEmpty(logFilePath)) return;

        _selectedFile = parameter;

        // A resolved path whose file doesn't exist still becomes the selection and shows the
        // report alone.
        if (!File.Exists(logFilePath))
        {
            LogTextBoxText = GetSystemInformation();
            return;
        }

        LoadLogFile(logFilePath);
    }

    private void LoadLogFile(string path)
    {
        try
        {
            var lines = new List<string> { GetSystemInformation() };
            // Only the last 5000 lines go into the view, after the report; File.ReadLines streams
            // the file, but TakeLast still walks it to the end.
            lines.AddRange(File.ReadLines(path).TakeLast(5000).ToList()); // 5000 max lines

            if (lines.Any())
            {
                LogTextBoxText = string.Join(Environment.NewLine, lines);
            }
        }
        catch (IOException e)
        {
            // Only IOException is caught and logged, and the previous text stays on screen.
            ServiceLocator.Logger.LogError("Error when load log file. " + e.Message);
        }
    }

    private void ClearFileExecute()
    {
        var (logFilePath, _) = ProviderLocator.LogsProvider.GetLogFilePath(_selectedFile);

        if (string.IsNullOrEmpty(logFilePath) || !File.Exists(logFilePath)) return;

        // Truncates the file in place instead of deleting it, then reloads it so the view shows
        // just the report.
        File.WriteAllText(logFilePath, string.Empty);
        FileChangeExecute(_selectedFile);
    }

    private void CopyLogExecute()
    {
        var (logFilePath, _) = ProviderLocator.LogsProvider.GetLogFilePath(_selectedFile);

        if (string.IsNullOrEmpty(logFilePath) || !File.Exists(logFilePath)) return;

        try
        {
            var lines = new List<string> { GetSystemInformation() };
            // The clipboard gets a shorter extract than the view: the report plus the last 100
            // lines.
            lines.AddRange(File.ReadLines(logFilePath).TakeLast(100).ToList());

            Clipboard.SetText(string.Join(Environment.NewLine, lines));
            WeakReferenceMessenger.Default.Send(new ShowNotificationMessage(Application.Current.TryFindResource("CopiedString")?.ToString() ?? "Copied",
                NotificationType.Info));
        }
        catch (Exception)
        {
            // nothing
        }
    }

    private void SaveLogExecute()
    {
        var (logFilePath, logFileName) = ProviderLocator.LogsProvider.GetLogFilePath(_selectedFile);

        if (string.IsNullOrEmpty(logFilePath) || !File.Exists(logFilePath)) return;

        // Used in the suggested name, which is the provider's file name, an underscore, then day,
        // month, year, hour and minute joined by underscores, plus ".log".
        var dateTime = DateTime.Now.ToString("dd_MM_yyyy_HH_mm");

        var saveFileDialog = new SaveFileDialog
        {
            FileName = $"{logFileName}_{dateTime}.log",
            Filter = "Log files (*.log)|*.log|All files (*.*)|*.*",
            DefaultExt = ".log"
        };

        if (saveFileDialog.ShowDialog() == true)
        {
            try
            {
                var log = File.ReadAllText(logFilePath);
                // The saved file holds the report followed by the whole log, unlike the view and
                // the clipboard, which are cut to the last lines; a plain "\n" joins the two.
                var fullLogContent = GetSystemInformation() + "\n" + log;
                File.WriteAllText(saveFileDialog.FileName, fullLogContent);
            }
            catch (Exception)
            {
                // If reading or writing fails, the raw log is copied over the chosen file without
                // the report.
                File.Copy(logFilePath, saveFileDialog.FileName, overwrite: true);
            }
        }
    }

    public static DrawingImage? CloneAndRecolorDrawingImage(DrawingImage? original, Brush targetBrush)
    {
        // Only a DrawingImage whose Drawing is a DrawingGroup is recolored; null or any other
        // drawing is returned as is.
        if (original?.Drawing is not DrawingGroup originalGroup)
            return original;

        // The clone is a separate tree, so the image in the application resources keeps its
        // colors.
        var clonedGroup = originalGroup.Clone();

        foreach (var child in clonedGroup.Children)
        {
            // Only direct GeometryDrawing children change; nested groups and other drawing types
            // keep their colors.
            if (child is GeometryDrawing geometryDrawing)
            {
                // Замена заливки (Brush)
                if (geometryDrawing.Brush != null)
                {
                    // Only geometries that already have a fill get the new brush, so unfilled
                    // outlines stay unfilled.
                    geometryDrawing.Brush = targetBrush;
                }

                // Замена обводки (Pen)
                if (geometryDrawing.Pen != null)
                {
                    geometryDrawing.Pen = geometryDrawing.Pen.Clone(); // важно — иначе будет shared Pen
                    geometryDrawing.Pen.Brush = targetBrush;
                }
            }
        }

        return new DrawingImage(clonedGroup);
    }

    /// <summary>
    /// Builds the plain-text report placed before every log that is shown, copied or saved. Each
    /// setting is read fresh on every call, and the bytes stored for protocol, encryption, kill
    /// switch and autoconnect are cast to their enums, so an undefined byte prints as a number.
    /// </summary>
    private string GetSystemInformation()
    {
        var sb = new StringBuilder();

        // Основная информация об устройстве
        sb.AppendLine($"========= APP CONFIGURATION =========");

        // Версия приложения
        sb.AppendLine($"\n[App]");
        sb.AppendLine($"Name: mivofen.vpn (Windows)");
        sb.AppendLine($"Version: {ViewModelLocator.MainViewModel.VersionLabel}");

        // Пользователь
        if (SettingsProvider.Instance.TryGetSetting<string>(nameof(SettingKeys.SelectedCode), out var selectedCode))
        {
            // The User section appears only when a SelectedCode setting exists.
            sb.AppendLine($"\n[User]");
            sb.AppendLine($"Authorized code: {selectedCode}");
        }

        // VPN настройки
        sb.AppendLine($"\n[VPN Settings]");

        var protocol = (VpnProtocol)SettingsProvider.Instance.GetSetting("Protocol", (byte)0);
        sb.AppendLine($"Protocol: {protocol}");

        // An extra line is added only when the provider returns a non-empty string for this
        // protocol.
        var obfuscation = ProviderLocator.ObfuscationProvider.GetObfuscations(protocol);

        if (!string.IsNullOrEmpty(obfuscation))
        {
            sb.AppendLine($"Obfuscation: {obfuscation}");
        }

        var encryption = (Encryption)SettingsProvider.Instance.GetSetting(nameof(Encryption), (byte)0);
        sb.AppendLine($"Encryption: {encryption}");

        var killswitch = (KillSwitchMode)SettingsProvider.Instance.GetSetting("KillSwitch", (byte)0);
        sb.AppendLine($"Kill Switch: {killswitch}");

        var dnsServer = SettingsProvider.Instance.GetSetting(nameof(HSettings.DnsServer), (string?)null);
        sb.AppendLine($"DNS Server: {dnsServer}");

        // The server update time is printed only when a LastUpdated label exists and the timestamp
        // is not DateTime.MinValue.
        if (!string.IsNullOrEmpty(ViewModelLocator.GeneralViewModel.LastUpdated)
            && ViewModelLocator.GeneralViewModel.LastUpdatedServerListTimestamp != DateTime.MinValue)
        {
            sb.AppendLine($"Last servers update: {ViewModelLocator.GeneralViewModel.LastUpdatedServerListTimestamp.ToString("dd.MM.yyyy, HH:mm:ss")}");
        }

        // Автоматизация
        sb.AppendLine($"\n[Automation]");

        var autoconnectMode = (AutoconnectMode)SettingsProvider.Instance.GetSetting("Autoconnect", (byte)0);
        sb.AppendLine($"Auto Connect Mode: {autoconnectMode}");

        // The autoconnect server is looked up only when a mode other than None is set, and it is
        // left out if the service returns none.
        if (autoconnectMode != AutoconnectMode.None)
        {
            var selectedServer = ServiceLocator.ServersService.GetServerForAutoConnect();

            if (selectedServer != null)
            {
                sb.AppendLine($"Auto Connect Server Selection: {selectedServer.Id}. {selectedServer.Name}");
            }
        }

        var systemLaunch = SettingsProvider.Instance.GetSetting(nameof(HSettings.SystemLaunch), false);
        sb.AppendLine($"System Launch: {systemLaunch}");

        var minimizeOnConnect = SettingsProvider.Instance.GetSetting(nameof(HSettings.MinimizeOnConnect), false);
        sb.AppendLine($"Minimize on Connect: {minimizeOnConnect}");

        // Прокси
        sb.AppendLine($"\n[Proxy]");

        var proxyEnabled = SettingsProvider.Instance.GetSetting(nameof(HSettings.ProxyEnabled), false);
        sb.AppendLine($"Proxy enabled: {proxyEnabled}");

        // Конец отчета
        sb.AppendLine($"\n=====================================");

        return sb.ToString();
    }
}
