/*
 * Starts and stops the WPF application. On startup it installs crash and session handlers and
 * builds the service container. It then loads the settings, resetting a corrupt per-user config,
 * and prepares the local data store, importing legacy data. After that it registers the locators
 * and dialogs, applies the UI language, builds a tray icon that follows VPN state, and starts a
 * loopback TCP listener that another instance can use to bring the window forward. Only then is
 * the main window shown. On exit it disables the system proxy, saves the connection state and the
 * server cache (with a bounded wait), and disposes shared resources. The order of startup steps
 * matters, because later steps read settings, locators and fields set by earlier ones.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Dialogs;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Providers;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Native;
using beltetro.ellaLin.Notifications;
using beltetro.ellaLin.Pages;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using VpnManager.Abstracts.Entities;
using VpnManager.Abstracts.Interfaces;
using AppSettings = beltetro.ellaLin.Properties.Settings;
using Constants = beltetro.ellaLin.Models.Constants.Constants;

namespace beltetro.ellaLin;

/// <summary>
/// Логика взаимодействия для App.xaml
/// </summary>
[SuppressMessage("Interoperability", "CA1416:Validate platform compatibility")]
public partial class App : System.Windows.Application
{
    //инициализация необходимых переменных
    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// Tray icon created in InitializeTray; its context menu holds the four menu items below, whose
    /// texts are refreshed by RefreshNotifyIconTexts and RefreshTrayConnectionState.
    /// </summary>
    private NotifyIcon _notifyIcon;
    private System.Windows.Forms.ToolStripMenuItem _connectionButton;
    private System.Windows.Forms.ToolStripMenuItem _settingsButton;
    private System.Windows.Forms.ToolStripMenuItem _visibilityButton;
    private System.Windows.Forms.ToolStripMenuItem _quitButton;
    private MainWindow mainWindow;
    /// <summary>
    /// Maps each VPN state to a tray icon; Connecting and NotSet share the orange icon, so both
    /// show as in progress.
    /// </summary>
    private Dictionary<VpnState,Icon> _trayIcons;
    private IVpnService _vpnService;
    private INavigationService _navigationService;
    /// <summary>
    /// Windows DWM attribute id for the window corner preference, and the value asking for rounded
    /// corners; used only by ApplyRoundedCorners.
    /// </summary>
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWCP_ROUND = 2;
    private const byte TrayContextMenuMargin = 4;

    #region LegacyWindowEffects

    /// <summary>
    /// Native API: установить атрибут окна
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd,
        int attr,
        ref int attrValue,
        int attrSize);

    /// <summary>
    /// Native API: для создания Acrylic/Mica эффектов
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowCompositionAttribute")]
    private static extern int SetWindowCompositionAttribute(
        IntPtr hwnd,
        ref WindowCompositionAttributeData data);

    #endregion
    
    #region Override methods

    /// <summary>
    /// Being async void, everything after the first await resumes on the UI thread because of
    /// ConfigureAwait(true). Exceptions thrown from here reach App_DispatcherUnhandledException,
    /// where a null mainWindow means a fatal startup error.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Register session-end handlers as early as possible to ensure cleanup
        SessionEnding += OnSessionEnding;

        // Handlers are attached before any service is built, so failures anywhere later in startup
        // are logged and the system proxy is turned off.
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

        // Build IoC first, then load and normalize settings before any consumer can observe them.
        var registerTypes = ServiceLocator.RegisterTypes();
        // The settings service must be registered before Build, since the container cannot take
        // new types afterwards.
        ServiceLocator.AddType<ISettingsService, SettingsService>(registerTypes);
        ServiceLocator.Build();
        try
        {
            // Migrates and loads settings; a malformed user.config surfaces here as
            // ConfigurationErrorsException.
            InitializeSettings();
        }
        catch (System.Configuration.ConfigurationErrorsException ex)
        {
            // user.config is corrupt (malformed XML / binary mismatch) — reset to defaults and retry
            ServiceLocator.Logger.LogError($"user.config is corrupt, resetting to defaults: {ex.Message}");
            try
            {
                // Deletes the per-user config file so the retry starts from defaults; any failure
                // is swallowed so the Reset and the second attempt still run.
                var configPath = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                if (System.IO.File.Exists(configPath))
                    System.IO.File.Delete(configPath);
            }
            catch { }
            try
            {
                AppSettings.Default.Reset();
            }
            catch { }
            // Second attempt is not guarded, so a repeated failure ends startup through the
            // dispatcher handler.
            InitializeSettings();
        }
        // Initialized only after settings are loaded and the logger has already been used for the
        // reset path.
        ServiceLocator.GlitchTipReportingService.Initialize();

        // Initialize settings encoding provider AFTER logger is ready
        SettingsProvider.Instance.Initialize();
        try
        {
            System.IO.Directory.CreateDirectory(Constants.AppDataVersionFolder);
            // Existence of the legacy file is captured before EnsureCreatedAsync runs, so whatever
            // those calls create cannot change the flag passed to the imports.
            var legacyImportRequired = System.IO.File.Exists(Constants.DataDbPath);
            await ServiceLocator.ServersRepository.EnsureCreatedAsync().ConfigureAwait(true);
            await ServiceLocator.RequestedCountriesRepository.EnsureCreatedAsync().ConfigureAwait(true);
            await SettingsProvider.Instance.ImportLegacyServersAsync(legacyImportRequired).ConfigureAwait(true);
            await SettingsProvider.Instance.ImportLegacyRequestedCountriesAsync(legacyImportRequired).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A store failure is reported but does not stop startup; the app continues without the
            // imported data.
            ServiceLocator.Logger.LogError($"Failed to initialize SQLite store: {ex}");
            System.Windows.MessageBox.Show(
                $"Failed to initialize the local data store. Please close the application and reopen it.\n\nDetails: {ex.Message}",
                "beltetro.name VPN",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // Clean up leftover update files in background (not on main thread)
        System.Threading.Tasks.Task.Run(async () => await UpdateProvider.CleanUpdatesDirectoryAsync());

        // Восстановить IPv6 после неожиданного завершения в предыдущей сессии.
        System.Threading.Tasks.Task.Run(() => ServiceLocator.IpService.RestoreIpv6AdaptersOnce());

        // Providers and locators are set up in this order before the network provider, language,
        // timers and servers that depend on them.
        NavigationProvider.Instance.Initialize();

        AppServiceProvider.Initialize();
        ProviderLocator.RegisterTypes();

        ViewModelLocator.RegisterTypes();
        OldViewModelLocator.RegisterTypes();

        RegisterDialogTypes();

        ProviderLocator.NetworkProvider.Initialize();

        // Apply saved UI language before any window is shown
        var langCode = beltetro.ellaLin.Settings.SettingsProvider.Instance.GetSetting("CurrentLanguage", (string)null);
        // Without a saved language, the OS UI culture decides: ru-RU gives "ru", while de-DE or
        // en-US give "en".
        if (string.IsNullOrEmpty(langCode))
            langCode = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("ru", StringComparison.OrdinalIgnoreCase) ? "ru" : "en";

        ProviderLocator.LanguageProvider.ApplyLanguage(langCode);
        // Registered with this App as recipient so tray labels are re-read from the new resource
        // dictionary when the language changes.
        WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, (_, _) =>
        {
            RefreshNotifyIconTexts();
        });

        // Makes legacy code-page encodings available through Encoding.GetEncoding for the rest of
        // the process.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ServiceLocator.VpnConnectService.SubscribeEvents();

        ProviderLocator.TimerProvider.Initialize();
        ProviderLocator.ServersProvider.Initialize();

        // Both fields are read by the tray menu handlers, so they must be set before
        // InitializeTray.
        _navigationService = NavigationServiceFactory.CreateOrGet(NavigationKeys.MainKey);
        _vpnService = ServiceLocator.VpnService;

        InitializeTray();

        // Started before the window exists; an early "activate" request is marshalled to the
        // dispatcher and handled once the UI thread is free.
        ListenForOtherInstances();

        // Created after the tray, so the first RefreshNotifyIconTexts call left the Show/Hide
        // label unset until the next refresh.
        mainWindow = new MainWindow(_navigationService!) { Icon = new BitmapImage(new Uri(@$"pack://application:,,,/icon.ico")) };
        mainWindow.Show();
        // Called after Show because the window handle from WindowInteropHelper exists only once
        // the window has been shown.
        ApplyRoundedCorners(mainWindow);

        // Initialize push notification manager
        ToastNotifierProvider.Instance.Initialize(mainWindow);
    }

    /// <summary>
    /// Logs and turns off the system proxy; it never sets Cancel, so the session is allowed to end.
    /// </summary>
    private void OnSessionEnding(object? sender, System.Windows.SessionEndingCancelEventArgs sessionEndingCancelEventArgs)
    {
            try
            {
                ServiceLocator.Logger.Log("Session ending", null);
                // Try to disable system proxy before the session ends
                ProxyCleanupHelper.DisableSystemProxy();
            }
            catch { }
    }

    private void OnSessionEnded(object? sender, Microsoft.Win32.SessionEndedEventArgs e)
    {
        try { ProxyCleanupHelper.DisableSystemProxy(); } catch { }
    }

    /// <summary>
    /// Cleanup runs in independent try blocks so one failing step does not skip the next;
    /// base.OnExit always runs.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            try
            {
                // Best-effort cleanup on app exit
                ProxyCleanupHelper.DisableSystemProxy();

                // Unsubscribe from session-ending handler
                this.SessionEnding -= OnSessionEnding;

                // Saves whether the app should reconnect: connected to a chosen server stores its
                // id; connected in optimal mode stores -2; no current server stores -1; otherwise
                // false with -1.
                var registryConnectionStateService = ServiceLocator.RegistryConnectionStateService;
                var vpnService = ServiceLocator.VpnService;
                if (vpnService.CurrentState == VpnState.Connected)
                {
                    var serverId = vpnService.CurrentServer?.Id ?? -1;
                    registryConnectionStateService.SaveConnectionState(true,
                        ServiceLocator.ServersService.IsOptimal ? -2 : serverId);
                }
                else
                {
                    registryConnectionStateService.SaveConnectionState(false, -1);
                }
            }
            catch
            {
            }

            try
            {
                // The cache is written only when there is at least one server and a selected code,
                // replacing the rows stored for that code.
                var servers = ServiceLocator.ServersService.ServersSource;
                var code = ServiceLocator.AuthService.GetSelectedCode();
                if (servers is { Count: > 0 } && !string.IsNullOrWhiteSpace(code))
                {
                    // Application exit is not an async context. A hung SQLite I/O must not
                    // let the shutdown path wait indefinitely, therefore use a bounded wait.
                    if (!System.Threading.Tasks.Task.Run(()
                        => ServiceLocator.ServersRepository.ReplaceForCodeAsync(code, servers))
                        .Wait(TimeSpan.FromSeconds(3)))
                        ServiceLocator.Logger.LogError("Timed out while saving the server cache during shutdown.");
                }
            }
            catch
            {
            }

            // Cancelling the token stops the TcpListener through its registration, which ends the
            // listener thread's accept loop.
            mainWindow.Close();
            this._cancellationTokenSource.Cancel();
            _vpnService.Dispose();
            _notifyIcon?.Dispose();
            ServiceLocator.GlitchTipReportingService.Dispose();
        }
        catch
        {
        }

        base.OnExit(e);
    }

    #endregion

    /// <summary>
    /// Startup failures and later UI failures are handled differently, and mainWindow tells them
    /// apart.
    /// </summary>
    private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            ServiceLocator.Logger.LogError($"Dispatcher unhandled exception: {e.Exception}");
        }
        catch
        {
        }
        // No main window yet means startup did not finish, so the error is shown, the proxy is
        // turned off, and the app exits with code 1.
        if (mainWindow == null)
        {
            try
            {
                System.Windows.MessageBox.Show(
                    $"A critical error occurred during startup.\n\nDetails: {e.Exception.Message}",
                    "beltetro.name VPN",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch { }

            // Restore system proxy on unexpected exit
            try { ProxyCleanupHelper.DisableSystemProxy(); } catch { }
            System.Windows.Application.Current.Shutdown(1);
            return;
        }

        try
        {
            System.Windows.MessageBox.Show(
                $"The last operation failed. The application is still running; please try again.\n\nDetails: {e.Exception.Message}",
                "beltetro.name VPN",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch { }

        // Marking the exception handled keeps the dispatcher running after the user has been told
        // the operation failed.
        e.Handled = true;

    }

    /// <summary>
    /// This event cannot stop the process from terminating, so the proxy is turned off first,
    /// before logging and the message box.
    /// </summary>
    private void CurrentDomain_UnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            // Restore system proxy on unexpected exit
            ProxyCleanupHelper.DisableSystemProxy();
            ServiceLocator.Logger.LogError($"AppDomain unhandled exception (IsTerminating={e.IsTerminating}): {e.ExceptionObject}");
        }
        catch
        {
        }

        try
        {
            // ExceptionObject may be a non-Exception object, in which case only the generic text
            // is shown.
            var message = e.ExceptionObject is Exception ex
                ? $"A critical error occurred and the application must close.\n\nDetails: {ex.Message}"
                : "A critical error occurred and the application must close.";
            System.Windows.MessageBox.Show(
                message,
                "beltetro.name VPN",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch { }
    }

    private void TaskScheduler_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            ServiceLocator.Logger.LogError($"TaskScheduler unobserved task exception: {e.Exception}");
        }
        catch
        {
        }

        // SetObserved marks the exception as handled, so it is not rethrown as unobserved, and the
        // app keeps running with its proxy.
        e.SetObserved();
    }

    /// <summary>
    /// Left click toggles the main window; right press refreshes the menu labels so Show/Hide and
    /// Connect/Disconnect match the current state when the menu opens.
    /// </summary>
    private void OnIconMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            mainWindow.ChangeVisibilityState();
        }
        else if (e.Button == MouseButtons.Right)
        {
            RefreshNotifyIconTexts();
        }
    }

    /// <summary>
    /// Применить закруглённые углы к окну через DWM API
    /// </summary>
    private void ApplyRoundedCorners(System.Windows.Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        int cornerPreference = DWMWCP_ROUND;
        // The last argument is the byte size of the int value being passed.
        DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPreference, 4);
    }

    private void ListenForOtherInstances()
    {
        try
        {
            _cancellationTokenSource = new CancellationTokenSource();
            // Background thread, so a blocking accept never keeps the process alive after the UI
            // exits.
            var thread = new Thread(StartTcpListener) { IsBackground = true };
            thread.Start();
        }
        catch
        {
        }
    }

    private void InitializeTray()
    {
       // Icons are loaded from embedded resources; a missing resource throws from LoadIconResource
       // and aborts startup.
       _trayIcons = new Dictionary<VpnState, Icon>();
        var greenIcon = LoadIconResource("beltetro.ellaLin.Icons.icon_green.ico");
        var orangeIcon = LoadIconResource("beltetro.ellaLin.Icons.icon_orange.ico");
        var redIcon = LoadIconResource("beltetro.ellaLin.Icons.icon_red.ico");
        _trayIcons[VpnState.Connected] = greenIcon;
        _trayIcons[VpnState.Connecting] = orangeIcon;
        _trayIcons[VpnState.NotSet] = orangeIcon;
        _trayIcons[VpnState.Disconnected] = redIcon;

        // Starts red, as Disconnected, until the first state change updates it.
        _notifyIcon = new NotifyIcon()
        {
            Visible = true, Icon = _trayIcons[VpnState.Disconnected], 
           ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip() { ShowImageMargin = false, ShowCheckMargin = false }
        };
        this._notifyIcon.MouseDown += OnIconMouseDown;
        this._connectionButton = new ToolStripMenuItem();
        this._visibilityButton = new ToolStripMenuItem();
        this._settingsButton = new ToolStripMenuItem();
        this._quitButton = new ToolStripMenuItem();

        // Called before the items are added so each item already has its text when the menu is
        // built.
        RefreshNotifyIconTexts();

        this._notifyIcon.ContextMenuStrip.Items.Add(this._connectionButton);
        this._notifyIcon.ContextMenuStrip.Items.Add(this._settingsButton);
        this._notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        this._notifyIcon.ContextMenuStrip.Items.Add(this._visibilityButton);
        this._notifyIcon.ContextMenuStrip.Items.Add(this._quitButton);
        // Toggles by IsSessionActive rather than by the displayed state; the connect task is
        // discarded, so its errors are not awaited here.
        this._connectionButton.Click += (_, _) =>
        {
            if (this._vpnService.IsSessionActive)
                this._vpnService.DisconnectByUser();
            else
                _ = this._vpnService.ConnectAsync();
        };
        this._visibilityButton.Click += (_, _) =>
        {
            try { this.mainWindow.ChangeVisibilityState(); }
            catch { }
        };
        // Shows the window, then navigates the base frame to the settings page and that page's
        // nested frame to the VPN settings page; the nested frame may not be registered yet, hence
        // the null-conditional.
        this._settingsButton.Click += (_, _) =>
        {
            try
            {
                this.mainWindow.ChangeVisibilityState(true);
                
                NavigationServiceFactory.Get(NavigationKeys.BaseKey).NavigateTo<SettingsPage>(pageType: PagesEnum.SettingsPage);
                NavigationServiceFactory.Get(NavigationKeys.SettingsKey)?.NavigateTo<VPNSettingsPage>(pageType: PagesEnum.VPNSettings);
            }
            catch { }
        };
        this._quitButton.Click += (_, _) =>
        {
            System.Windows.Application.Current.Shutdown();
        };
        // State can change through the service event or through the displayed-state message; both
        // lead to the same refresh.
        _vpnService.StateReceived += (_, _) => this.RefreshTrayConnectionState();
        WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(this, (_, _) => this.RefreshTrayConnectionState());
    }

    /// <summary>
    /// Updates are posted to the UI dispatcher so the tray is changed on the UI thread whichever
    /// thread raised the change; a state without a mapped icon leaves the icon unchanged.
    /// </summary>
    private void RefreshTrayConnectionState()
    {
        try
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                if (this._notifyIcon != null && this._trayIcons.TryGetValue(this._vpnService.DisplayedVpnState, out var icon))
                    this._notifyIcon.Icon = icon;
                if (_connectionButton != null)
                    _connectionButton.Text = this.GetConnectionButtonText();
                }
                catch { }
            });
        }
        catch
        {
        }
    }

    private string GetConnectionButtonText()
    {
        // Chooses the resource key by IsSessionActive: inactive shows the connect text, active
        // shows the disconnect text; FindResource throws if the key is absent.
        return !this._vpnService.IsSessionActive
            ? (string)System.Windows.Application.Current.FindResource("ConnectButtonString")
            : (string)System.Windows.Application.Current.FindResource("DisconnectButtonString");
    }

    // Language-aware tray labels — call this when language changes via Settings toggle
    private void RefreshNotifyIconTexts()
    {
        this._connectionButton.Text = GetConnectionButtonText();
        // While mainWindow is null the Show/Hide label keeps its previous text.
        if (mainWindow != null)
            this._visibilityButton.Text = mainWindow.IsWindowVisible
                ? (string)System.Windows.Application.Current.FindResource("HideString")
                : (string)System.Windows.Application.Current.FindResource("ShowString");
        this._settingsButton.Text = (string)System.Windows.Application.Current.FindResource("VPNSettingsString");
        this._quitButton.Text = (string)System.Windows.Application.Current.FindResource("ExitString");
    }

    private Icon LoadIconResource(string resourceName)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Icon resource '{resourceName}' not found.");
        // The resource stream is disposed when this method returns.
        return new Icon(stream);
    }
    /// <summary>
    /// Copies settings from the previous version of the application if available.
    /// </summary>
    private static void InitializeSettings()
    {
        // Legacy location import from the older application runs only when no settings were copied
        // from a previous version.
        var copied = SettingsProvider.Instance.CopySettingsFromPreviousVersion();
        SettingsProvider.Instance.CopyAppDataFolderFromPreviousVersion();
        // Import legacy Qt selected location when no previous settings were available
        if (!copied)
        {
            SettingsProvider.Instance.ImportSelectedCodeFromLegacyQt();
        }
        // Persist any migrated or normalized value introduced by the one-time legacy import.
        AppSettings.Default.Save();
        var dict = new Dictionary<string, object?>();
        // Builds a name-to-value snapshot of every stored setting. Inherited public properties
        // that are not settings make the indexer throw SettingsPropertyNotFoundException and are
        // skipped.
        foreach (var property in AppSettings.Default.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            try
            {
                // Read the raw stored value directly from Settings.Default.
                // Use decoding helper for a few known serialized types (back-compat)
                var value = SettingsProvider.DecodeSettingForRuntime(property.Name, AppSettings.Default[property.Name]);
                if (property.CanRead)
                {
                    dict[property.Name] = value;
                }
            }
            catch (System.Configuration.SettingsPropertyNotFoundException) { }
        }

        // The snapshot is handed over after Save, so it holds the migrated values.
        beltetro.ellaLin.Settings.SettingsProvider.Instance.Initialize(dict);
    }

    private void RegisterDialogTypes()
    {
        // Dialogs get their own container, separate from ServiceLocator. Singletons mean each
        // dialog interface resolves to one shared instance; the attention dialog is transient and
        // created anew on every resolve.
        var services = new ServiceCollection();

        services.AddSingleton<IListIpAddressesDialog, ListIpAddressesDialog>();
        services.AddSingleton<ICheckIpAddressDialog, CheckIpAddressDialog>();
        services.AddSingleton<INotFoundEmailDialog, NotFoundEmailDialog>();
        services.AddSingleton<IL2TpPptpPasswordDialog, L2TpPptpPasswordDialog>();
        services.AddSingleton<IStatusesDialog, StatusesDialog>();
        services.AddSingleton<IServerRequestDialog, ServerRequestDialog>();
        services.AddSingleton<IStatusErrorDialog, StatusErrorDialog>();
        services.AddSingleton<IProgressDialog, ProgressDialog>();
        services.AddSingleton<ISelectServerDialog, SelectServerDialog>();
        services.AddSingleton<IKillSwitchHelpDialog, KillSwitchHelpDialog>();
        services.AddSingleton<IObfuscationHelpDialog, ObfuscationHelpDialog>();
        services.AddSingleton<ISplashDialog, SplashDialog>();
        services.AddSingleton<IUpdateAvailableDialog, UpdateAvailableDialog>();
        services.AddTransient<IAttentionDialog, AttentionDialog>();

        DialogLocator.Container = services.BuildServiceProvider();
    }


    private async void StartTcpListener()
    {
        try
        {
            // Port 0 lets the OS pick a free loopback port; the chosen port is read back after
            // Start.
            using var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();

            // Register to stop listener when app is closing
            using var registration = this._cancellationTokenSource!.Token.Register(() => server.Stop());

            // Ports never exceed 65535, so the cast to ushort keeps the value; other processes
            // read it from the TcpPort setting to find this instance.
            var port = ((IPEndPoint)server.LocalEndpoint).Port;
            // Save allocated port in settings (required for external processes)
            AppSettings.Default.TcpPort = (ushort)port;

            //Task written to listen for incoming connections from other instances
            while (!this._cancellationTokenSource.Token.IsCancellationRequested)
            {
                // Each accepted connection is handled and disposed before the next accept, so
                // requests are processed one at a time.
                using var tcpClient = server.AcceptTcpClient();
                await using var networkStream = tcpClient.GetStream();
                using var streamReader = new StreamReader(networkStream);

                var result = await streamReader.ReadLineAsync();

                // Only the exact line "activate" acts; a closed connection gives null and any
                // other text is ignored.
                if (result?.Equals("activate") != true) continue;
                // Simulates a tray left click, which toggles the main window's visibility.
                this.Dispatcher.BeginInvoke(() => this.OnIconMouseDown(this, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            }
        }
        catch (SocketException) when (_cancellationTokenSource.Token.IsCancellationRequested)
        {
            // Expected on shutdown due to Stop + AcceptTcpClient race; ignore
        }
        catch (System.ObjectDisposedException) when (_cancellationTokenSource.Token.IsCancellationRequested)
        {
            // Expected on shutdown when sockets are disposed; ignore
        }
        catch (Exception ex)
        {
            // Any other failure ends the listener for the rest of the session after it is logged.
            try { ServiceLocator.Logger.LogError($"Single-instance listener failed: {ex.Message}"); } catch { }
        }
    }
}
