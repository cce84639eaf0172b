/*
 * Hosts the main shell window: it turns messenger messages and auth-state changes into page
 * navigation, splash dismissal and notification modals, and adjusts the native window so it can be
 * minimized, centered on its monitor's work area and checked against the screen size. On load it
 * shows the splash, warns if another matching process is running, then starts settings, auth and
 * tariff initialization on a background task. When auth reports ConfigLoaded, a background task
 * waits on two TaskCompletionSources that the servers-ready and configs-ready messages complete.
 * It then moves the state to Authorized or to HostOnboarding, depending on whether an auth error
 * status arrived in the meantime. Centering and the scale check use the same DPI lookup, and the
 * _isCentering and _userMovedWindow flags tell programmatic moves apart from user drags.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using beltetro.ellaLin.Controls;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Infrastructure.Extensions;
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Providers;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Messages.Server;
using beltetro.ellaLin.Modals;
using beltetro.ellaLin.Pages;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.ViewModels;
using beltetro.ellaLin.ViewModels.Modals;
using Microsoft.Extensions.DependencyInjection;
using VpnManager.Abstracts.Entities;
using SettingsConstants = beltetro.ellaLin.Settings.SettingKeys;
using SettingsProvider = beltetro.ellaLin.Settings.SettingsProvider;

namespace beltetro.ellaLin;

public partial class MainWindow : Window
{
    private readonly ISettingsService _settingsService;
    private readonly IServersService _serversService;
    private readonly IVpnConfigService _vpnConfigService;

    private readonly INavigationService _navigationService;
    private readonly IAuthService _authService = ServiceLocator.AuthService;
    private readonly ILogger _logger = ServiceLocator.Logger;
    private readonly IModalService _modalService;



    /// <summary>
    /// Completed by OnServersReadyChanged, or by the ConfigLoaded task when the service already
    /// reports ready; both replace it with a fresh instance afterwards, so each ConfigLoaded round
    /// waits for a new signal.
    /// </summary>
    private TaskCompletionSource<bool> _serversReadyTcs = new();
    private TaskCompletionSource<bool> _vpnReadyTcs = new();

    /// <summary>
    /// Set from the latest ServersAddedMessage; the Authorized branch reads it to decide whether to
    /// show the servers-added modal and passes the names to MainPage as its navigation parameter.
    /// </summary>
    private int serversAddedCount;
    private List<string>? serverAddedNames;

    /// <summary>
    /// Wraps the mouse-activity message send; 1000 ms is the span handed to the Debouncer.
    /// </summary>
    private readonly Debouncer _activityDebouncer = new(TimeSpan.FromMilliseconds(1000));

    /// <summary>
    /// Set by OnStatusChanged when an error status flagged as an auth error arrives; the
    /// ConfigLoaded task reads it to choose HostOnboarding over Authorized, and the ConfigLoaded,
    /// EmailSent and Restricted branches reset it.
    /// </summary>
    private bool _hasSigningError;

    /// <summary>
    /// True only when the window is shown and not minimized; ChangeVisibilityState toggles against
    /// this when it is called with no argument.
    /// </summary>
    public bool IsWindowVisible => IsVisible && WindowState != WindowState.Minimized;

    /// <summary>
    /// Resolved from the container and exposed as a property so XAML bound to this window can reach
    /// it.
    /// </summary>
    public ModalViewModel ModalViewModelObj { get; private set; }

    public MainWindow(INavigationService navigationService)
    {
        _navigationService = navigationService;
        _settingsService = AppServiceProvider.Provider.GetRequiredService<ISettingsService>();
        _serversService = ServiceLocator.ServersService;
        _vpnConfigService = ServiceLocator.VpnConfigService;
        _modalService = AppServiceProvider.Provider.GetRequiredService<IModalService>();
        ModalViewModelObj = AppServiceProvider.Provider.GetRequiredService<ModalViewModel>();

        InitializeComponent();

        // Binding to the window itself is what lets XAML reach ModalViewModelObj and
        // IsWindowVisible.
        DataContext = this;

        _authService.AuthStateChanged += AuthentificationState_Changed;

        // Count and names are stored even when the user is not yet authorized, so the Authorized
        // branch can show the modal later; when already authorized, the modal is shown right away
        // on the UI context.
        WeakReferenceMessenger.Default.Register<ServersAddedMessage>(this, (_, message) =>
        {
            serversAddedCount = message.Count;
            serverAddedNames = message.CountryNames.ToList();

            if (ServiceLocator.AuthService.State is AuthState.Authorized)
            {
                ProviderLocator.SynchronizationContextProvider.Run(() =>
                {
                    _modalService.Show(new StandardModalContext
                    {
                        Content = new ServerAddedNotification(serversAddedCount, serverAddedNames)
                        {
                            CloseModalCommand = new RelayCommand(() =>
                            {
                                _modalService.Close();
                            })
                        }
                    });
                });
            }
        });

        // The IsRegistered guards avoid registering the same recipient twice for one message type,
        // which the messenger rejects with an exception.
        if (!WeakReferenceMessenger.Default.IsRegistered<ServersReadyChangedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<ServersReadyChangedMessage>(this, OnServersReadyChanged);
        }

        if (!WeakReferenceMessenger.Default.IsRegistered<ConfigsReadyMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<ConfigsReadyMessage>(this, OnConfigsReady);
        }

        if (!WeakReferenceMessenger.Default.IsRegistered<StatusChangedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<StatusChangedMessage>(this, OnStatusChanged);
        }

        if (!WeakReferenceMessenger.Default.IsRegistered<DisplayedVpnStateChangedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);
        }

        // Goes through Application.Current.MainWindow rather than this, so the request acts on
        // whichever MainWindow the application currently holds, if it is of this type.
        WeakReferenceMessenger.Default.Register<ChangeWindowVisibilityMessage>(this, (_, message) =>
        {
            ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                (System.Windows.Application.Current.MainWindow as MainWindow)?.ChangeVisibilityState(message.IsVisible);
            });
        });

        // Runs once the native handle exists: it hooks WndProc for DPI and minimize messages, adds
        // the minimize-box bit to the style and enables the system menu's Minimize entry.
        SourceInitialized += (s, e) =>
        {
            WindowBlur.SetIsEnabled(this, true);
            
            if (PresentationSource.FromVisual(this) is HwndSource hwndSource)
            {
                hwndSource.AddHook(WndProc);
                
                var handle = new WindowInteropHelper(this).Handle;
                
                // Reads the current style and ORs in WS_MINIMIZEBOX, leaving every other style bit
                // unchanged.
                int style = GetWindowLong(handle, GWL_STYLE);
                SetWindowLong(handle, GWL_STYLE, style | WS_MINIMIZEBOX);
                
                // Apply frame changes to make the minimize button enabled
                SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
                
                var systemMenu = GetSystemMenu(handle, false);
                EnableMenuItem(systemMenu, SC_MINIMIZE, MF_BYCOMMAND | MF_ENABLED);
            }
        };

        // Page navigation targets MainFrame from here on; this has to follow InitializeComponent,
        // because MainFrame is created there.
        _navigationService.SetFrame(MainFrame);

        Loaded += MainWindow_Loaded;

        // The first render centers the window and runs the screen-fit check; _hasInitialCentered
        // makes this happen only once.
        ContentRendered += (_, _) =>
        {
            if (!_hasInitialCentered)
            {
                CenterWindow(force: true);
                _hasInitialCentered = true;
                CheckIfWindowFitsScreen();
            }
        };

        // Moves made by CenterWindow are filtered out by _isCentering; any other move after
        // loading marks the window as user-placed, which stops non-forced recentering and the
        // recenter in ChangeVisibilityState.
        LocationChanged += (_, _) =>
        {
            if (_isCentering)
            {
                return;
            }

            if (IsLoaded)
            {
                _userMovedWindow = true;
            }
        };

        // Until the first render has centered it, every size change recenters, so layout changes
        // during startup keep the window centered.
        SizeChanged += (_, _) =>
        {
            if (!_hasInitialCentered)
            {
                CenterWindow(force: true);
            }
        };

        PreviewMouseMove += OnPreviewMouseMoveActivity;
        
        // Focus changes are broadcast so other components can react without holding a reference to
        // the window.
        Activated += (_, _) => WeakReferenceMessenger.Default.Send(new WindowFocusChangedMessage(true));
        Deactivated += (_, _) => WeakReferenceMessenger.Default.Send(new WindowFocusChangedMessage(false));
    }

    private void OnPreviewMouseMoveActivity(object sender, MouseEventArgs e)
    {
        _activityDebouncer.Debounce(() =>
        {
            WeakReferenceMessenger.Default.Send(new UserMouseActivityMessage());
        });
    }

    /// <summary>
    /// async void event handler: the splash is started without awaiting, while the
    /// duplicate-process dialog is awaited, so the background initialization below starts only
    /// after that dialog closes, if it appears.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        DialogLocator.SplashDialog.ShowAsync(false);
        _navigationService.NavigateTo<SplashPage>(null, false);

        // Matches processes named "app" whose main window has exactly this title; a match only
        // shows the attention dialog and nothing is closed.
        var processes = Process.GetProcessesByName("app").Where(p =>
            p.MainWindowTitle.Equals("beltetro.name VPN", StringComparison.Ordinal));

        if (processes.Any())
        {
            // Each text is looked up in application resources, with an English literal used when
            // the key is missing.
            await DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams
            {
                Title = System.Windows.Application.Current.TryFindResource("AttentionString")?.ToString() ?? "Attention",
                Description = System.Windows.Application.Current.TryFindResource("ClosePreviousVersionBelteTroName")?.ToString() ?? "Two versions of beltetro.name VPN (2.0 and 3.0) are running at the same time. We recommend closing “beltetro.name VPN 2.0” and using only the latest version to avoid conflicts.",
                PrimaryButtonText = System.Windows.Application.Current.TryFindResource("CloseString")?.ToString() ?? "Close"
            });
        }

        // Not awaited and run off the UI thread; the order is kept here: the watchdog starts
        // first, then settings load before auth initialization, then tariffs.
        _ = Task.Run(async () =>
        {
            AppServiceProvider.Provider.GetWatcherService().StartWatchdog(false);

            _logger.LogInformation("Initializing application...");

            await _settingsService.LoadSettingsAsync(false);
            await _authService.InitializeAsync();
            await ServiceLocator.TariffService.InitializeAsync();
        });
    }

    /// <summary>
    /// async void handler for AuthStateChanged; the try/catch logs any exception raised while
    /// handling a state, so it does not escape the event.
    /// </summary>
    private async void AuthentificationState_Changed(object sender, AuthState e)
    {
        try
        {
            switch (e)
            {
                case AuthState.ConfigLoaded:
                    // A mistake made before this code was accepted does not count against it.
                    _hasSigningError = false;
                    // On a background task, waits until both servers and VPN configs report ready,
                    // either through the IsReady flags checked here or through the ready messages
                    // completing the sources. Example: servers are already ready and configs are
                    // not, so serversReadyTcs completes at once and WhenAll waits until
                    // OnConfigsReady completes vpnReadyTcs.
                    _ = Task.Run(async () =>
                {
                    // Local copies keep the awaited tasks fixed even though the ready handlers
                    // swap the fields for fresh instances.
                    var serversReadyTcs = _serversReadyTcs;
                    var vpnReadyTcs = _vpnReadyTcs;

                    if (_serversService.IsReady)
                    {
                        // TrySetResult does nothing if the task is already complete, for example
                        // after OnServersReadyChanged has completed it.
                        serversReadyTcs.TrySetResult(true);
                    }

                    if (_vpnConfigService.IsReady)
                    {
                        vpnReadyTcs.TrySetResult(true);
                    }

                    await Task.WhenAll(serversReadyTcs.Task, vpnReadyTcs.Task);

                    // Fresh sources, so the next ConfigLoaded round does not see tasks that are
                    // already complete.
                    _serversReadyTcs = new();
                    _vpnReadyTcs = new();

                    // An auth error status seen while waiting sends the user to HostOnboarding
                    // instead of Authorized; the flag is then cleared for the next round.
                    ServiceLocator.AuthService.SetState(_hasSigningError ? AuthState.HostOnboarding : AuthState.Authorized);
                    _hasSigningError = false;
                });
                    break;
                case AuthState.Authorized:
                    // Navigation, the Initialization status broadcast and the splash dismissal run
                    // on the UI context; ServersPage is opened through the navigation service
                    // registered under NavigationKeys.MainWindow, if there is one.
                    ProviderLocator.SynchronizationContextProvider.Run(async () =>
                {
                    _navigationService.NavigateTo<MainPage>(serverAddedNames, true);
                    NavigationServiceFactory.Get(NavigationKeys.MainWindow)?.NavigateTo<ServersPage>(null, false, PagesEnum.Servers);

                    WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Default, ProgressStatusType.Initialization, [string.Empty]));

                    DialogLocator.SplashDialog.Dismiss();

                });
                    // Shows the servers-added notice captured from the last ServersAddedMessage,
                    // if that message reported a positive count.
                    if (serversAddedCount > 0)
                {
                    ProviderLocator.SynchronizationContextProvider.Run(() =>
                    {
                        _modalService.Show(new StandardModalContext
                        {
                            Content = new ServerAddedNotification(serversAddedCount, serverAddedNames)
                            {
                                CloseModalCommand = new RelayCommand(() =>
                                {
                                    _modalService.Close();
                                })
                            }
                        });
                    });
                }
                    break;
                case AuthState.Anonymous:
                    // Unlike the Authorized branch, this navigates directly on the calling thread
                    // and passes null instead of the server names.
                    _navigationService.NavigateTo<MainPage>(null, true);
                    NavigationServiceFactory.Get(NavigationKeys.MainWindow)?.NavigateTo<ServersPage>(null, false, PagesEnum.Servers);

                    DialogLocator.SplashDialog.Dismiss();
                    break;
                case AuthState.EmailSent:
                    _hasSigningError = false;
                    _navigationService.NavigateTo<EmailSentPage>(null, true);
                    DialogLocator.SplashDialog.Dismiss();
                    break;
                // Restricted only clears the error flag and leaves the current page and the splash
                // as they are.
                case AuthState.Restricted:
                    _hasSigningError = false;
                    break;
                // Reached, among other paths, from the ConfigLoaded task when an auth error was
                // recorded.
                case AuthState.HostOnboarding:
                    _navigationService.NavigateTo<HostOnboardingPage>(null, false);
                    DialogLocator.SplashDialog.Dismiss();
                    break;
                case AuthState.NewUserOnboarding:
                    _navigationService.NavigateTo<MainPage>(serverAddedNames, true);
                    NavigationServiceFactory.Get(NavigationKeys.MainWindow)?.NavigateTo<ServersPage>(null, false, PagesEnum.Servers);

                    DialogLocator.SplashDialog.Dismiss();
                    break;
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError($"Navigation error: {ex.Message}");
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is pressed, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        // Minimizes through native ShowWindow when the handle exists, and falls back to
        // WindowState before the handle is created.
        var handle = new WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero)
        {
            ShowWindow(handle, SW_MINIMIZE);
        }
        else
        {
            WindowState = WindowState.Minimized;
        }
    }

    /// <summary>
    /// The close button hides the window through ChangeVisibilityState instead of closing it.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => ChangeVisibilityState(false);

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter on a focused Button raises its Click event, and the key is marked handled so it
        // goes no further.
        if (Keyboard.FocusedElement is System.Windows.Controls.Button focusedButton)
        {
            if (e.Key == Key.Enter || (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control))
            {
                focusedButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Returns early only when the current width already equals the target; height alone is not
    /// compared.
    /// </summary>
    public void AnimateContentSize(double newWindowWidth, double newWindowHeight)
    {
        if (ActualWidth.Equals(newWindowWidth))
        {
            return;
        }

        // Clearing animations with null first lets the new local Width and Height take effect,
        // because a running animation would override local values.
        AnimatedContent.BeginAnimation(WidthProperty, null);
        AnimatedContent.BeginAnimation(HeightProperty, null);

        AnimatedContent.Width = newWindowWidth;
        AnimatedContent.Height = newWindowHeight;
    }

    /// <summary>
    /// Shared by LocationChanged, CenterWindow and ChangeVisibilityState to keep user placement
    /// from being overridden.
    /// </summary>
    private bool _userMovedWindow = false;
    private bool _isCentering = false;

    /// <summary>
    /// Centers within the monitor's work area in device-independent units. Example: a 2560 px wide
    /// work area at 144 DPI gives scale 1.5 and 1706.67 DIP, so a 1000-wide window gets Left =
    /// round((1706.67 - 1000) / 2) = 353.
    /// </summary>
    private void CenterWindow(bool force = false)
    {
        if (!IsLoaded)
        {
            return;
        }

        // force bypasses only the user-moved check; the load and handle checks still apply.
        if (_userMovedWindow && !force)
        {
            return;
        }

        var windowHandle = new WindowInteropHelper(this).Handle;
        if (windowHandle == IntPtr.Zero)
        {
            return;
        }
        
        var hMonitor = MonitorFromWindow(windowHandle, MONITOR_DEFAULTTONEAREST);
        if (hMonitor == IntPtr.Zero)
        {
            return;
        }

        var monInfo = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(hMonitor, ref monInfo))
        {
            return;
        }

        double dpiScaleX;
        double dpiScaleY;
        
        // GetDpiForMonitor returns 0 on success; on failure, or when shcore.dll is missing, the
        // GDI+ DPI of the window is used, and any other exception falls back to a scale of 1.0.
        try
        {
            uint dpiX, dpiY;

            if (GetDpiForMonitor(hMonitor, MDT_EFFECTIVE_DPI, out dpiX, out dpiY) == 0)
            {
                dpiScaleX = dpiX / 96.0;
                dpiScaleY = dpiY / 96.0;
            }
            else
            {
                using (var graphics = System.Drawing.Graphics.FromHwnd(windowHandle))
                {
                    dpiScaleX = graphics.DpiX / 96.0;
                    dpiScaleY = graphics.DpiY / 96.0;
                }
            }
        }
        catch (DllNotFoundException)
        {
            using (var graphics = System.Drawing.Graphics.FromHwnd(windowHandle))
            {
                dpiScaleX = graphics.DpiX / 96.0;
                dpiScaleY = graphics.DpiY / 96.0;
            }
        }
        catch (Exception)
        {
            dpiScaleX = 1.0;
            dpiScaleY = 1.0;
        }

        // Work-area coordinates are in pixels, while WPF Left, Top and sizes are in DIPs, so each
        // is divided by the scale.
        double workLeft = monInfo.rcWork.left / dpiScaleX;
        double workTop = monInfo.rcWork.top / dpiScaleY;
        double workWidth = (monInfo.rcWork.right - monInfo.rcWork.left) / dpiScaleX;
        double workHeight = (monInfo.rcWork.bottom - monInfo.rcWork.top) / dpiScaleY;

        // ActualWidth is zero before the first layout pass, so the requested size is used instead;
        // if neither is positive, the window is not moved.
        double windowWidth = ActualWidth > 0 ? ActualWidth : Width;
        double windowHeight = ActualHeight > 0 ? ActualHeight : Height;

        if (windowWidth <= 0 || windowHeight <= 0)
        {
            return;
        }

        // Raised around the Left and Top writes so LocationChanged does not count them as user
        // moves; finally resets it even if a setter throws.
        _isCentering = true;
        try
        {
            Left = Math.Round(workLeft + (workWidth - windowWidth) / 2);
            Top = Math.Round(workTop + (workHeight - windowHeight) / 2);
        }
        finally
        {
            _isCentering = false;
        }
    }

    /// <summary>
    /// MONITOR_DEFAULTTONEAREST picks the nearest monitor when the window lies on none;
    /// MDT_EFFECTIVE_DPI asks for the DPI that includes the user's scaling.
    /// </summary>
    private const uint MONITOR_DEFAULTTONEAREST = 0x00000002;
    private const int MDT_EFFECTIVE_DPI = 0;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    /// <summary>
    /// null toggles based on IsWindowVisible; true shows the window, restores it, brings it to the
    /// front and recenters it unless the user moved it; false hides it only if it is visible. The
    /// visibility message reports the requested state even when nothing changed, and any exception
    /// is swallowed.
    /// </summary>
    public void ChangeVisibilityState(bool? visibilityState = null)
    {
        try
        {
            var isToShow = visibilityState ?? !IsWindowVisible;

            if (isToShow)
            {
                if (!IsVisible || WindowState == WindowState.Minimized)
                {
                    Show();
                    WindowState = WindowState.Normal;
                }

                Activate();

                IntPtr handle = new WindowInteropHelper(this).Handle;

                // Native restore and foreground calls follow WPF Activate, acting on the same
                // handle.
                ShowWindow(handle, SW_RESTORE);
                SetForegroundWindow(handle);

                if (!_userMovedWindow)
                {
                    CenterWindow(force: true);
                }

            }
            else if (IsWindowVisible)
            {
                Hide();
            }

            WeakReferenceMessenger.Default.Send(new WindowVisibilityChangedMessage(isToShow));
        }
        catch { }
    }

    #region Win32

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    private const int SW_RESTORE = 9;


    private const int SW_MINIMIZE = 6;
    private const int GWL_STYLE = -16;
    private const int WS_MINIMIZEBOX = 0x00020000;
    
    private const int WM_DPICHANGED = 0x02E0;
    private const int WM_SYSCOMMAND = 0x0112;
    private const int SC_MINIMIZE = 0xF020;
    
    /// <summary>
    /// Both flags are zero, so EnableMenuItem receives 0, meaning by-command lookup and enabled.
    /// </summary>
    private const uint MF_BYCOMMAND = 0x00000000;
    private const uint MF_ENABLED = 0x00000000;
    
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_FRAMECHANGED = 0x0020;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int nIndex, int dwNewLong);
    
    [DllImport("user32.dll")]
    private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

    [DllImport("user32.dll")]
    private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>
    /// Field order and types match the native MONITORINFO layout; cbSize must be set to this
    /// struct's size before calling GetMonitorInfo.
    /// </summary>
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    private struct RECT
    {
        public int left, top, right, bottom;
    }
    #endregion

    /// <summary>
    /// Completes the current source whatever the message content, then replaces it, so a waiting
    /// ConfigLoaded task holding the old one resumes while the next round starts with an unset
    /// source.
    /// </summary>
    private void OnServersReadyChanged(object recipient, ServersReadyChangedMessage message)
    {
        _serversReadyTcs.TrySetResult(true);

        _serversReadyTcs = new TaskCompletionSource<bool>();
    }

    private void OnConfigsReady(object recipient, ConfigsReadyMessage message)
    {
        // Same pattern as OnServersReadyChanged, for VPN configs.
        _vpnReadyTcs.TrySetResult(true);

        _vpnReadyTcs = new TaskCompletionSource<bool>();
    }

    private void OnStatusChanged(object recipient, StatusChangedMessage message)
    {
        // Latches: once an auth error is seen, later statuses are ignored until a state handler
        // clears the flag.
        if (_hasSigningError)
        {
            return;
        }

        // IsAuthError is compared with true, so a null value counts as false.
        _hasSigningError = message.Status == StatusType.Error && message.IsAuthError == true;
    }

    private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
    {
        // Hides the window, rather than minimizing it, when the state is Connected and the
        // MinimizeOnConnect setting exists and is true; a missing setting means no action.
        if (message.NewState is VpnState.Connected && SettingsProvider.Instance.TryGetSetting(SettingsConstants.MinimizeOnConnect, out bool shouldMinimize) &&
            shouldMinimize)
        {
            ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                ChangeVisibilityState(false);
            });
        }
    }

    private nint WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    { 
        // A DPI change resets the one-time scale warning and rechecks the fit on the UI thread
        // after a 100 ms delay.
        if (msg == WM_DPICHANGED)
        {
            _hasShownScaleWarning = false;
            
            _ = Task.Run(async () =>
            {
                await Task.Delay(100);
                await Dispatcher.InvokeAsync(() =>
                {
                    CheckIfWindowFitsScreen();
                });
            });
        }
        
        // The low four bits of a WM_SYSCOMMAND wParam are used by the system, so they are masked
        // off before comparing; marking the message handled replaces the default minimize with
        // setting WindowState.
        if (msg == WM_SYSCOMMAND && (wParam.ToInt32() & 0xFFF0) == SC_MINIMIZE)
        {
            WindowState = WindowState.Minimized;
            handled = true;
        }

        return IntPtr.Zero;
    }

    private bool _hasInitialCentered = false;
    /// <summary>
    /// Limits the scale warning to once per DPI setting; WndProc clears it on WM_DPICHANGED.
    /// </summary>
    private bool _hasShownScaleWarning = false;

    /// <summary>
    /// Compares MaxWidth and MaxHeight, not the current size, with the work area in DIPs. Example:
    /// a 1366x728 px work area at scale 1.5 gives 910.67x485.33, so a MaxHeight of 600 exceeds it
    /// and the warning is shown.
    /// </summary>
    private async void CheckIfWindowFitsScreen()
    {
        // Defaults to true when the setting is absent, so the check runs until it is turned off.
        var needShowDialog = SettingsProvider.Instance.GetSetting<bool>(SettingsConstants.NeedShowScaleAttentionDialog, true);

        if (!needShowDialog)
        {
            return;
        }

        if (_hasShownScaleWarning)
        {
            return;
        }

        var windowHandle = new WindowInteropHelper(this).Handle;
        if (windowHandle == IntPtr.Zero)
        {
            return;
        }
        
        var hMonitor = MonitorFromWindow(windowHandle, MONITOR_DEFAULTTONEAREST);
        if (hMonitor == IntPtr.Zero)
        {
            return;
        }

        var monInfo = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(hMonitor, ref monInfo))
        {
            return;
        }

        double dpiScaleX;
        double dpiScaleY;
        
        try
        {
            if (GetDpiForMonitor(hMonitor, MDT_EFFECTIVE_DPI, out uint dpiX, out uint dpiY) == 0)
            {
                dpiScaleX = dpiX / 96.0;
                dpiScaleY = dpiY / 96.0;
            }
            else
            {
                using (var graphics = System.Drawing.Graphics.FromHwnd(windowHandle))
                {
                    dpiScaleX = graphics.DpiX / 96.0;
                    dpiScaleY = graphics.DpiY / 96.0;
                }
            }
        }
        catch (DllNotFoundException)
        {
            using (var graphics = System.Drawing.Graphics.FromHwnd(windowHandle))
            {
                dpiScaleX = graphics.DpiX / 96.0;
                dpiScaleY = graphics.DpiY / 96.0;
            }
        }
        catch (Exception)
        {
            dpiScaleX = 1.0;
            dpiScaleY = 1.0;
        }

        double workWidth = (monInfo.rcWork.right - monInfo.rcWork.left) / dpiScaleX;
        double workHeight = (monInfo.rcWork.bottom - monInfo.rcWork.top) / dpiScaleY;

        double windowWidth = MaxWidth;
        double windowHeight = MaxHeight;

        if (windowWidth > workWidth || windowHeight > workHeight)
        {
            _hasShownScaleWarning = true;
            
            // Only the horizontal scale goes into the percentage, which is used in the log line.
            var scalePercentage = Math.Round(dpiScaleX * 100);

            await DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams
            {
                Title = Application.Current.TryFindResource("AttentionString")?.ToString() ?? "Attention",
                Description = Application.Current.TryFindResource("WindowScaleProblemDescription")?.ToString() ?? 
                              "The application window is larger than your current screen resolution with the applied display scaling. This may cause parts of the window to be cut off or inaccessible.\n\nWe recommend reduce Windows display scaling to a smaller value.",
                PrimaryButtonText = Application.Current.TryFindResource("OkString")?.ToString() ?? "OK"
            });
            
            // Persisting false through the settings message stops the check at its first step from
            // then on.
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(SettingsConstants.NeedShowScaleAttentionDialog, false));
            
            _logger.LogInformation($"Window doesn't fit on screen. Scale: {scalePercentage}%, Available: {workWidth}x{workHeight}, Required: {windowWidth}x{windowHeight}");
        }
    }
}
