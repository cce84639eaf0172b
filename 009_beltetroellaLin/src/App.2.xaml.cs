/*
 * Starts and shuts down the WPF tray VPN client. OnStartup installs the error handlers, builds the
 * service locators, loads settings, prepares the local database, applies the language, creates the
 * tray icon and the loopback activation listener, and only then shows the main window. The tray
 * icon, its menu items and the main window are fields shared by the tray handlers, the VPN state
 * callback and the listener thread; the menu items must exist before any text refresh runs. OnExit
 * saves the connection state and the current server list, then tears down the window, the watcher,
 * the listener token, the VPN service and the tray icon.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Dialogs;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Infrastructure.Extensions;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Providers;
using beltetro.ellaLin.Models;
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
using beltetro.ellaLin.ViewModels.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using VpnManager.Abstracts.Entities;

namespace beltetro.ellaLin
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);
        [DllImport("user32.dll")]
        static extern int SetWindowCompositionAttribute(nint hwnd, ref WindowCompositionAttributeData data);
        /// <summary>
        /// DWM window attribute id and value passed together by ApplyRoundedCorners to request
        /// rounded window corners.
        /// </summary>
        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        const int DWMWCP_ROUND = 2;//圆角
        const byte TrayContextMenuMargin = 4;

        /// <summary>
        /// Created and shown at the end of OnStartup; the tray handlers and the activation listener
        /// reach it, so it is null until startup finishes.
        /// </summary>
        MainWindow mainWindow;
        INavigationService _navigationService;
        /// <summary>
        /// Created by ListenForOtherInstances and cancelled in OnExit; the listener thread checks
        /// it only between accepted connections.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource;
        NotifyIcon _notifyIcon;
        ToolStripMenuItem _connectionButton;
        ToolStripMenuItem _settingsButton;
        ToolStripMenuItem _visibilityButton;
        ToolStripMenuItem _quitButton;
        /// <summary>
        /// One Icon per VpnState; Connecting and Reconnecting map to the same icon. The
        /// StateReceived handler skips any state with no entry.
        /// </summary>
        Dictionary<VpnState, Icon> _trayIcons;
        IVpnService _vpnService;

        /// <summary>
        /// The order matters: ServiceLocator.Build must run before InitializeSettings and the
        /// repositories, and the tray needs _vpnService before it can label its buttons.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Handlers are attached first, so failures in the rest of startup are logged rather
            // than lost.
            SessionEnding += OnSessionEnding;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            ServiceLocator.AddType<ISettingsService, SettingsService>(ServiceLocator.RegisterTypes());
            ServiceLocator.Build();
            InitializeSettings();
            SettingsProvider.Instance.Initialize();

            try
            {
                Directory.CreateDirectory(Constants.AppDataVersionFolder);
                // The file check must come before EnsureCreatedAsync, which can create the
                // database. The legacy imports then learn whether a store existed before this run.
                bool hadDatabase = File.Exists(Constants.DataDbPath);
                await ServiceLocator.ServersRepository.EnsureCreatedAsync();
                await ServiceLocator.RequestedCountriesRepository.EnsureCreatedAsync();
                await SettingsProvider.Instance.ImportLegacyServersAsync(hadDatabase);
                await SettingsProvider.Instance.ImportLegacyRequestedCountriesAsync(hadDatabase);
            }
            catch (Exception ex)
            {
                // A store failure is logged and shown as a warning, but startup goes on without
                // the store.
                ServiceLocator.Logger.LogError($"Failed to initialize SQLite store: {ex}");
                System.Windows.MessageBox.Show(
                    "Failed to initialize the local data store. Please close the application and reopen it.\n\nDetails: " + ex.Message,
                    "beltetro.name VPN",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Runs on the thread pool without being awaited, so startup does not wait for the old
            // installer to be removed.
            _ = Task.Run(async () => await SettingsProvider.Instance.RemovePreviousInstallerAsync());

            NavigationProvider.Instance.Initialize();
            AppServiceProvider.Initialize();
            ProviderLocator.RegisterTypes();
            ViewModelLocator.RegisterTypes();
            OldViewModelLocator.RegisterTypes();
            RegisterDialogTypes();
            ProviderLocator.NetworkProvider.Initialize();

            // A saved language wins. Otherwise only a Russian UI culture picks "ru": "ru-RU" gives
            // "ru", while "de-DE" or "en-US" gives "en".
            string language = beltetro.ellaLin.Settings.SettingsProvider.Instance.GetSetting("CurrentLanguage", (string?)null);
            if (string.IsNullOrEmpty(language))
                language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("ru", StringComparison.OrdinalIgnoreCase) ? "ru" : "en";
            ProviderLocator.LanguageProvider.ApplyLanguage(language);
            // Rebuilds the tray menu texts from the newly applied language resources each time a
            // LanguageChangedMessage is sent.
            WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, (_, _) => RefreshNotifyIconTexts());

            // Makes the legacy code-page encodings available through Encoding.GetEncoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            ServiceLocator.VpnConnectService.SubscribeEvents();

            ProviderLocator.TimerProvider.Initialize();
            ProviderLocator.ServersProvider.Initialize();
            _navigationService = NavigationServiceFactory.CreateOrGet(NavigationKeys.MainWindow);
            _vpnService = ServiceLocator.VpnService;
            InitializeTray();
            ListenForOtherInstances();
            mainWindow = new(_navigationService)
            {
                Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/icon.ico"))
            };
            // Show comes before ApplyRoundedCorners because WindowInteropHelper returns a zero
            // handle until the window's native window exists.
            mainWindow.Show();
            ApplyRoundedCorners(mainWindow);
            ToastNotifierProvider.Instance.Initialize(mainWindow);
        }

        private void OnSessionEnded(object? sender, SessionEndedEventArgs e)
        {
            try
            {
                Watcher.WatcherBackgroundService.DisableSystemProxy();
            }
            catch { }
        }

        private void OnSessionEnding(object? sender, SessionEndingCancelEventArgs sessionEndingCancelEventArgs)
        {
            try
            {
                ServiceLocator.Logger.Log("Session ending");
                Watcher.WatcherBackgroundService.DisableSystemProxy();
            }
            catch { }
        }

        /// <summary>
        /// The inner try blocks are separate, so a failure while saving the connection state does
        /// not skip saving the server list. The outer catch ensures base.OnExit always runs.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                try
                {
                    Watcher.WatcherBackgroundService.DisableSystemProxy();
                    SessionEnding -= OnSessionEnding;

                    var state = ServiceLocator.RegistryConnectionStateService;
                    var vpn = ServiceLocator.VpnService;
                    // The server id is -2 when the optimal choice is active and -1 when no server
                    // is known. For example, connected to server 7 and not optimal saves (true,
                    // 7); any non-Connected state saves (false, -1).
                    if (vpn.CurrentState == VpnState.Connected)
                    {
                        var serverId = vpn.CurrentServer?.Id ?? -1;
                        state.SaveConnectionState(true, ServiceLocator.ServersService.IsOptimal ? -2 : serverId);
                    }
                    else
                    {
                        state.SaveConnectionState(false, -1);
                    }
                }
                catch { }
                try
                {
                    var snapshot = ServiceLocator.ServersService.ServersSource;
                    var selectedCode = ServiceLocator.AuthService.GetSelectedCode();
                    // The list is saved only when there is a non-empty snapshot and a non-blank
                    // selected code.
                    if (snapshot != null && snapshot.Count > 0 && !string.IsNullOrWhiteSpace(selectedCode))
                    {
                        // Wait blocks exit until the save ends. Running the save on the thread
                        // pool means its await never needs the UI dispatcher that Wait is holding.
                        Task.Run(async () =>
                        {
                            await ServiceLocator.ServersRepository.ReplaceForCodeAsync(selectedCode, snapshot);
                        }).Wait();
                    }
                }
                catch { }
                mainWindow.Close();
                AppServiceProvider.Provider.GetWatcherService().Shutdown();
                _cancellationTokenSource.Cancel();
                _vpnService.Dispose();
                _notifyIcon?.Dispose();
            }
            catch { }
            base.OnExit(e);
        }

        void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try { ServiceLocator.Logger.LogError($"Dispatcher unhandled exception: {e.Exception}"); } catch { }
            // Marking the exception handled keeps the application running after a UI-thread
            // exception.
            e.Handled = true;
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This event cannot stop the process from terminating, so the proxy is turned off
            // first while the process still runs.
            try { Watcher.WatcherBackgroundService.DisableSystemProxy(); ServiceLocator.Logger.LogError($"AppDomain unhandled exception (IsTerminating={e.IsTerminating}): {e.ExceptionObject}"); } catch { }
        }

        void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            try { ServiceLocator.Logger.LogError($"TaskScheduler unobserved task exception: {e.Exception}"); } catch { }
            // Marks the exception as observed so it is not escalated any further.
            e.SetObserved();
        }

        /// <summary>
        /// A left click toggles the window. A right click refreshes the menu texts, so the
        /// Show/Hide label matches the window's visibility when the menu opens.
        /// </summary>
        void OnIconMouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                mainWindow.ChangeVisibilityState();
                return;
            }
            if (e.Button == MouseButtons.Right)
            {
                RefreshNotifyIconTexts();
                return;
            }
        }

        void ApplyRoundedCorners(System.Windows.Window window)
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            var attrValue = DWMWCP_ROUND;
            DwmSetWindowAttribute(handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref attrValue, sizeof(int));
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port, which is stored in the TcpPort
        /// setting. Each accepted client whose first line is "activate" gets the same handling as a
        /// left click on the tray icon, run on the UI thread through Dispatcher.Invoke.
        /// </summary>
        void ListenForOtherInstances()
        {
            try
            {
                _cancellationTokenSource = new CancellationTokenSource();
                new Thread(() =>
                {
                    var listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    var port = (listener.LocalEndpoint as IPEndPoint)!.Port;
                    beltetro.ellaLin.Properties.Settings.Default.TcpPort = (ushort)port;

                    while (!_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        try
                        {
                            // Each client is served for one line and then disposed. IO and socket
                            // errors end only that client, and the loop keeps accepting.
                            using var client = listener.AcceptTcpClient();
                            using var stream = client.GetStream();
                            using var reader = new StreamReader(stream);
                            if (reader.ReadLine()?.Equals("activate") == true)
                            {
                                Dispatcher.Invoke(() => OnIconMouseDown(this, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
                            }
                        }
                        catch (Exception ex) when (ex is IOException or SocketException) { }
                    }
                })
                { IsBackground = true }.Start();
            }
            catch { }
        }

        private void InitializeTray()
        {
            _trayIcons = new Dictionary<VpnState, Icon>();
            var connectedIcon = LoadIconResource("beltetro.ellaLin.Icons.icon_green.ico");
            var reconnectingIcon = LoadIconResource("beltetro.ellaLin.Icons.icon_orange.ico");
            var disconnectedIcon = LoadIconResource("beltetro.ellaLin.Icons.icon_red.ico");

            _trayIcons[VpnState.Connected] = connectedIcon;
            _trayIcons[VpnState.Connecting] = reconnectingIcon; 
            _trayIcons[VpnState.Reconnecting] = reconnectingIcon;
            _trayIcons[VpnState.Disconnected] = disconnectedIcon;

            // The tray starts with the disconnected icon until the first StateReceived callback
            // arrives.
            _notifyIcon = new()
            {
                Visible = true,
                Icon = _trayIcons[VpnState.Disconnected],
                ContextMenuStrip = new() { ShowImageMargin = false, ShowCheckMargin = false }
            };
            _notifyIcon.MouseDown += OnIconMouseDown;

            _connectionButton = new();
            _visibilityButton = new();
            _settingsButton = new();
            _quitButton = new();

            // The four menu items are created just above and are still empty; this call gives them
            // their labels before they are added to the menu.
            RefreshNotifyIconTexts();

            _notifyIcon.ContextMenuStrip.Items.Add(_connectionButton);
            _notifyIcon.ContextMenuStrip.Items.Add(_settingsButton);
            _notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            _notifyIcon.ContextMenuStrip.Items.Add(_visibilityButton);
            _notifyIcon.ContextMenuStrip.Items.Add(_quitButton);
            _connectionButton.Click += (_, _) =>
            {
                // Any active state, not only Connected, makes this item disconnect. Otherwise it
                // starts ConnectAsync without awaiting it.
                if (_vpnService.CurrentState.IsActive())
                {
                    _vpnService.Disconnect();
                }
                else
                {
                    _ = _vpnService.ConnectAsync();
                }
            };
            _visibilityButton.Click += (_, _) =>
            {
                try
                {
                    mainWindow.ChangeVisibilityState();
                }
                catch { }
            };
            _settingsButton.Click += (_, _) =>
            {
                try
                {
                    mainWindow.ChangeVisibilityState(true);
                    // Opens the settings page inside the main page, then the VPN settings page
                    // inside it. The second navigation service may be missing, in which case the
                    // user stays on the general settings page.
                    NavigationServiceFactory.Get(NavigationKeys.MainPage)!.NavigateTo<SettingsPage>(null, false, PagesEnum.SettingsPage);
                    NavigationServiceFactory.Get(NavigationKeys.SettingsPage)?.NavigateTo<VPNSettingsPage>(null, false, PagesEnum.VpnSettingsPage);
                }
                catch { }
            };
            _quitButton.Click += (_, _) => Current.Shutdown();
            _vpnService.StateReceived += (object? _, VpnState state) =>
              {
                  try
                  {
                      // StateReceived may be raised off the UI thread, so the icon and menu text
                      // updates are sent to the dispatcher.
                      Dispatcher.Invoke(() =>
                      {
                          if (_notifyIcon != null)
                          {
                              if (_trayIcons.ContainsKey(state))
                                  _notifyIcon.Icon = _trayIcons[state];
                          }
                          // Only Disconnected shows the connect label; Connecting, Reconnecting
                          // and Connected all show the disconnect label, matching
                          // RefreshNotifyIconTexts.
                          if (_connectionButton != null)
                              _connectionButton.Text = state == VpnState.Disconnected ? (string)Current.FindResource("ConnectButtonString")! : (string)Current.FindResource("DisconnectButtonString")!;
                      });
                  }
                  catch { }
              };
        }

        /// <summary>
        /// Reads the labels from the current application resources, so it picks up language
        /// changes. It needs the menu items created by InitializeTray. The visibility label is
        /// skipped while the main window does not exist yet.
        /// </summary>
        void RefreshNotifyIconTexts()
        {
            _connectionButton.Text = _vpnService.CurrentState == VpnState.Disconnected ? (string)Current.FindResource("ConnectButtonString")! : (string)Current.FindResource("DisconnectButtonString")!;
            if (mainWindow != null)
                _visibilityButton.Text = mainWindow.IsWindowVisible ? (string)Current.FindResource("HideString")! : (string)Current.FindResource("ShowString")!;
            _settingsButton.Text = (string)Current.FindResource("VPNSettingsString")!;
            _quitButton.Text = (string)Current.FindResource("ExitString")!;
        }

        /// <summary>
        /// Loads an icon embedded in this assembly by its full manifest resource name. A missing
        /// resource throws instead of returning null.
        /// </summary>
        private Icon LoadIconResource(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    return new Icon(stream);
                }
            }

            throw new InvalidOperationException($"Icon resource '{resourceName}' not found.");
        }

        /// <summary>
        /// Static, it reads only settings state. A user with no previous-version settings gets the
        /// selected code imported from the legacy source instead; the settings are then saved
        /// before they are read back.
        /// </summary>
        static void InitializeSettings()
        {
            var hasPreviousVersion = SettingsProvider.Instance.CopySettingsFromPreviousVersion();
            SettingsProvider.Instance.CopyAppDataFolderFromPreviousVersion();
            if (!hasPreviousVersion)
            {
                SettingsProvider.Instance.ImportSelectedCodeFromLegacyQt();
            }
            beltetro.ellaLin.Properties.Settings.Default.Save();

            Dictionary<string, object> values = new();

            // Every public instance property is read through the settings indexer. Properties
            // without a matching setting throw SettingsPropertyNotFoundException and are left out
            // of the dictionary.
            foreach ( var property in beltetro.ellaLin.Properties.Settings.Default.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                
                try
                {
                    var value = beltetro.ellaLin.Properties.Settings.Default[property.Name];
                    if (property.CanRead)
                    {
                        values[property.Name] = value;
                    }
                }
                catch (System.Configuration.SettingsPropertyNotFoundException)
                {
                }
            }

            Settings.SettingsProvider.Instance.Initialize(values);

        }

        /// <summary>
        /// Dialogs get a container of their own, separate from the service locators. The singletons
        /// return one shared instance per dialog type, while AttentionDialog is created anew on
        /// each request.
        /// </summary>
        private void RegisterDialogTypes()
        {
            var collection = new ServiceCollection();
            collection.AddSingleton<IListIpAddressesDialog, ListIpAddressesDialog>();
            collection.AddSingleton<ICheckIpAddressDialog, CheckIpAddressDialog>();
            collection.AddSingleton<INotFoundEmailDialog, NotFoundEmailDialog>();
            collection.AddSingleton<IL2TpPptpPasswordDialog, L2TpPptpPasswordDialog>();
            collection.AddSingleton<IStatusesDialog, StatusesDialog>();
            collection.AddSingleton<IServerRequestDialog, ServerRequestDialog>();
            collection.AddSingleton<IStatusErrorDialog, StatusErrorDialog>();
            collection.AddSingleton<IProgressDialog, ProgressDialog>();
            collection.AddSingleton<ISelectServerDialog, SelectServerDialog>();
            collection.AddSingleton<IKillSwitchHelpDialog, KillSwitchHelpDialog>();
            collection.AddSingleton<IObfuscationHelpDialog, ObfuscationHelpDialog>();
            collection.AddSingleton<ISplashDialog, SplashDialog>();
            collection.AddSingleton<IUpdateAvailableDialog, UpdateAvailableDialog>();
            collection.AddTransient<IAttentionDialog, AttentionDialog>();


            DialogLocator.Container = collection.BuildServiceProvider();
        }
    }
}
