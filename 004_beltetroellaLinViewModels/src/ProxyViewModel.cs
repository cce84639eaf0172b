/*
 * Edits the proxy settings, tests a proxy by making requests through it and saves values by
 * sending ChangeSettingsMessage. The constructor loads stored values straight into backing fields
 * and works out whether the host and port are valid. After that, each setter change to a toggle
 * sends its own setting. Host and port setters run validation again and refresh whether saving is
 * allowed. Saving builds a proxy from the current fields and tries the test URLs in order until
 * one succeeds. It always stores IsProxyValid, and stores the connection values only on success.
 * The password arrives by message rather than binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using System.Net;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.ViewModels;

public partial class ProxyViewModel : ObservableObject
{
    #region Variables

    private bool _isProxyEnabled;
    private bool _isProxyForOVpnEnabled;
    private bool _isProxyAuthenticationEnabled;
    private bool _isChecking;
    private bool _isValid;
    private string? _proxyHost;
    private string? _proxyPort;
    private string? _proxyAuthenticationUsername;
    private string _proxyAuthenticationPassword = string.Empty;
    private bool _isHostValid;
    private bool _isPortValid;
    private int _selectedIndex;
    /// <summary>
    /// Requested in order during a save; the first success ends the test.
    /// </summary>
    private readonly string[] _globalTestUrls = new string[]
    {
        "https://api.ipify.org",
        "https://www.google.com",
        "https://www.cloudflare.com",
        "https://www.microsoft.com",
        "http://httpbin.org/ip"
    };

    #endregion

    #region Properties

    public IRelayCommand SaveProxyServerCommand { get; }
    /// <summary>
    /// SelectedIndex indexes this list, so the order matters: index 0 is Http and index 1 is
    /// Socks5. Display text comes from application resources and falls back to an empty string.
    /// </summary>
    public ObservableCollection<ObservableString<ProxyType>> ProxyTypes { get; } = new()
    {
        new ObservableString<ProxyType>(() => System.Windows.Application.Current.TryFindResource("HTTP") as string ?? string.Empty) { AdditionalData = ProxyType.Http },
        new ObservableString<ProxyType>(() => System.Windows.Application.Current.TryFindResource("SOCKS5") as string ?? string.Empty) { AdditionalData = ProxyType.Socks5 }
    };
    /// <summary>
    /// Holds the result of the last proxy test; every save sets it to false first.
    /// </summary>
    public bool IsValid
    {
        get => _isValid;
        set => SetProperty(ref _isValid, value);
    }
    public bool IsHostValid
    {
        get => _isHostValid;
        private set
        {
            // The command is notified only when the value actually changes, because host and port
            // validity gate saving.
            if (SetProperty(ref _isHostValid, value))
            {
                SaveProxyServerCommand.NotifyCanExecuteChanged();
            }
        }
    }
    public bool IsPortValid
    {
        get => _isPortValid;
        private set
        {
            if (SetProperty(ref _isPortValid, value))
            {
                SaveProxyServerCommand.NotifyCanExecuteChanged();
            }
        }
    }
    /// <summary>
    /// Saving needs the proxy enabled, so a change both saves the toggle and refreshes the command.
    /// </summary>
    public bool IsProxyEnabled
    {
        get => _isProxyEnabled;
        set
        {
            if (SetProperty(ref _isProxyEnabled, value))
            {
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyEnabled", IsProxyEnabled));
                SaveProxyServerCommand.NotifyCanExecuteChanged();
            }
        }
    }
    public bool IsProxyForOVpnEnabled
    {
        get => _isProxyForOVpnEnabled;
        set
        {
            if (SetProperty(ref _isProxyForOVpnEnabled, value))
            {
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyForOVpnEnabled", IsProxyForOVpnEnabled));
            }
        }
    }
    public bool IsProxyAuthenticationEnabled
    {
        get => _isProxyAuthenticationEnabled;
        set
        {
            if (SetProperty(ref _isProxyAuthenticationEnabled, value))
            {
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyAuthenticationEnabled", IsProxyAuthenticationEnabled));
            }
        }
    }
    public string? ProxyHost
    {
        get => _proxyHost;
        set
        {
            if (SetProperty(ref _proxyHost, value))
            {
                IsHostValid = ValidationHelper.IsValidIpOrHostname(value);
                SaveProxyServerCommand.NotifyCanExecuteChanged();
            }
        }
    }
    /// <summary>
    /// Not saved on change; the selected type is saved only after a successful test.
    /// </summary>
    public int SelectedIndex
    {
        get => _selectedIndex;
        set => SetProperty(ref _selectedIndex, value);
    }
    public string? ProxyPort
    {
        get => _proxyPort;
        set
        {
            if (SetProperty(ref _proxyPort, value))
            {
                IsPortValid = ValidationHelper.IsValidPort(value);
                SaveProxyServerCommand.NotifyCanExecuteChanged();
            }
        }
    }
    public string? ProxyAuthenticationUsername
    {
        get => _proxyAuthenticationUsername;
        set => SetProperty(ref _proxyAuthenticationUsername, value);
    }
    /// <summary>
    /// While true, saving is disabled, so a second test cannot start during a running one.
    /// </summary>
    public bool IsChecking
    {
        get => _isChecking;
        set
        {
            if (SetProperty(ref _isChecking, value))
            {
                SaveProxyServerCommand.NotifyCanExecuteChanged();
            }
        }
    }

    #endregion

    public ProxyViewModel()
    {
        WeakReferenceMessenger.Default.Register<PasswordChangedMessage>(this, OnPasswordChanged);
        // Fields are set directly instead of through properties. This sends no setting messages at
        // start-up. It also avoids the setters' NotifyCanExecuteChanged calls while
        // SaveProxyServerCommand is still unassigned.
        _isProxyEnabled = SettingsProvider.Instance.GetSetting("ProxyEnabled", false);
        _isProxyForOVpnEnabled = SettingsProvider.Instance.GetSetting("ProxyForOVpnEnabled", false);
        _isProxyAuthenticationEnabled = SettingsProvider.Instance.GetSetting("ProxyAuthenticationEnabled", false);
        // A stored byte of 0, which is also the default, selects the first entry, Http.
        _selectedIndex = SettingsProvider.Instance.GetSetting("ProxyType", (byte)0);
        _proxyHost = SettingsProvider.Instance.GetSetting<string>("ProxyHost");
        _proxyPort = SettingsProvider.Instance.GetSetting<string>("ProxyPort");
        _proxyAuthenticationUsername = SettingsProvider.Instance.GetSetting<string>("ProxyAuthenticationUsername");
        _isHostValid = ValidationHelper.IsValidIpOrHostname(_proxyHost);
        _isPortValid = ValidationHelper.IsValidPort(_proxyPort);
        IsValid = SettingsProvider.Instance.GetSetting("IsProxyValid", false);
        // Created last because the property setters above refer to the command.
        SaveProxyServerCommand = new AsyncRelayCommand(SaveProxyServerAsyncExecuteAsync, CanSaveProxyServerExecute);
    }

    private async Task SaveProxyServerAsyncExecuteAsync()
    {
        IsValid = false;
        IWebProxy? proxy = null;

        // A port that does not fit a ushort, e.g. "70000" or empty, leaves proxy null. The method
        // then returns with IsValid false and sends no settings.
        if (ushort.TryParse(ProxyPort, out ushort port))
        {
            var proxyType = ProxyTypes[SelectedIndex].AdditionalData;
            string hostForTest = ProxyHost;

            // For SOCKS5 the host is resolved before the proxy is built, and IsChecking covers
            // that wait.
            if (proxyType == ProxyType.Socks5)
            {
                IsChecking = true;
                hostForTest = await AppHttpClientFactory.ResolveSocksProxyHostAsync(ProxyHost);
                IsChecking = false;
            }

            proxy = ProviderLocator.ProxyProvider.CreateProxy(
                proxyType,
                hostForTest,
                port,
                IsProxyAuthenticationEnabled,
                ProxyAuthenticationUsername,
                _proxyAuthenticationPassword);
        }

        // Also covers CreateProxy returning null; nothing is tested or saved then.
        if (proxy is null)
        {
            return;
        }


        IsChecking = true;
        using var client = AppHttpClientFactory.CreateClientWithProxy(proxy);
        // A non-success status or an exception counts as failure and moves on to the next URL.
        // Example: the first URL throws and the second returns 200, so IsValid becomes true and
        // the loop stops.
        foreach (var url in _globalTestUrls)
        {
            try
            {
                var response = await client.GetAsync(url);
                IsValid = response.IsSuccessStatusCode;
            }
            catch
            {
                IsValid = false;
            }

            if (IsValid)
            {
                break;
            }
        }

        // Every request error is caught, so this reset is always reached after the loop and turns
        // saving back on.
        IsChecking = false;
        // The test result is saved whether it passed or failed.
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("IsProxyValid", IsValid));

        if (IsValid)
        {
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyHost", ProxyHost));
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyType", (byte)ProxyTypes[SelectedIndex].AdditionalData));
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyAuthenticationUsername", ProxyAuthenticationUsername));
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyAuthenticationPassword", _proxyAuthenticationPassword));
            // The port is saved as the parsed number, so "0080" is stored as "80".
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyPort", port.ToString()));
        }
    }

    /// <summary>
    /// All four must hold: no test running, proxy enabled, and host and port both valid.
    /// </summary>
    private bool CanSaveProxyServerExecute()
    {
        return IsChecking is false &&
            IsProxyEnabled &&
            IsHostValid &&
            IsPortValid;
    }

    private void OnPasswordChanged(object recipient,
        PasswordChangedMessage message)
    {
        // Password messages from other pages are ignored.
        if (message.Page != PagesEnum.ProxyPage)
            return;

        // A null or empty password keeps the previous value, so clearing the box does not clear
        // the stored password.
        if (string.IsNullOrEmpty(message.Password) is false)
        {
            _proxyAuthenticationPassword = message.Password;
        }
    }
}
