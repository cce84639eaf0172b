/*
 * Backs the tray icon menu. It takes the main window and the VPN service from ServiceLocator and
 * exposes commands to connect or disconnect, show or hide the window, open the VPN settings and
 * exit. CurrentState and IsWindowVisible are read live from the service and the window, so this
 * class only re-raises their change notifications. Each command ends by raising ButtonClicked, and
 * exiting is left to whoever handles ExitRequested.
 */
using System;
using System.Windows.Input;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Pages;
using beltetro.ellaLin.Services;
using VpnManager.Abstracts.Entities;

namespace beltetro.ellaLin.ViewModels;

public class TrayContextMenuViewModel : ViewModelBase
{
    public event EventHandler? ExitRequested;
    public event EventHandler? ButtonClicked;

    private readonly IVpnService _vpnService;
    private readonly MainWindow _mainWindow;

    public TrayContextMenuViewModel(MainWindow mainWindow)
    {
        _mainWindow = mainWindow;
        _vpnService = ServiceLocator.VpnService;

        _vpnService.StateReceived += OnVpnStateReceived;
        
        ConnectDisconnectCommand = new RelayCommand(ConnectDisconnect);
        ShowHideCommand = new RelayCommand(ShowHide);
        SettingsCommand = new RelayCommand(OpenSettings);
        ExitCommand = new RelayCommand(Exit);
    }

    private void OnVpnStateReceived(object? sender, VpnState e)
    {
        OnPropertyChanged(nameof(CurrentState));
    }

    public bool IsWindowVisible => _mainWindow.IsWindowVisible;
    public VpnState CurrentState => _vpnService.CurrentState;
    
    public ICommand ConnectDisconnectCommand { get; private set; }
    public ICommand SettingsCommand { get; private set; }
    public ICommand ShowHideCommand { get; private set; }
    public ICommand ExitCommand { get; private set; }
    
    private void ConnectDisconnect()
    { 
        // IsActive on the current state picks the direction. An active state disconnects. Any
        // other state starts a connection whose task is not awaited, so ButtonClicked fires before
        // the connection finishes.
        if (CurrentState.IsActive())
        {
            _vpnService.Disconnect();
        }
        else
        {
            _vpnService.ConnectAsync();
        }
        ButtonClicked?.Invoke(this, EventArgs.Empty);
    }

    private void ShowHide() 
    {
        _mainWindow.ChangeVisibilityState();
        OnPropertyChanged(nameof(IsWindowVisible));
        ButtonClicked?.Invoke(this, EventArgs.Empty);
    }

    private void OpenSettings()
    {
        try
        {
            // The window is forced visible first. Then the root navigation goes to the settings
            // page, and after that the nested VPN settings navigation, found by its key, is moved.
            // A navigation service that is not found is skipped by the null checks.
            _mainWindow.ChangeVisibilityState(true);
            var root = NavigationServiceFactory.Get();
            root?.NavigateTo<Pages.SettingsPage>(null, false, PagesEnum.Settings);
            var vpnNav = NavigationServiceFactory.Get(NavigationKeys.VpnSettingsNavigation);
            vpnNav?.NavigateTo<VPNSettingsPage>(null, false, PagesEnum.VpnSettings);
            OnPropertyChanged(nameof(IsWindowVisible));
        }
        catch
        {
            // Ignore navigation errors if services are not available yet
        }
        // Raised even when navigation threw, because it sits outside the try.
        ButtonClicked?.Invoke(this, EventArgs.Empty);
    }
    
    private void Exit()
    {
        ExitRequested?.Invoke(this, EventArgs.Empty); 
        ButtonClicked?.Invoke(this, EventArgs.Empty);
    }
}
