/*
 * Edits proxy settings and checks a proxy before keeping it. The constructor reads stored values
 * and subscribes to password messages. The three on/off switches each send a ChangeSettingsMessage
 * as soon as they change. Host, port, type, user name and password are sent only by
 * SaveProxyServerCommand, and only after a request through the new proxy to one of the test
 * addresses succeeds. IsChecking, IsProxyEnabled, ProxyHost and ProxyPort re-evaluate that command
 * when they change, so it stays disabled while a check runs or a required field is blank.
 */
namespace beltetro.ellaLin.ViewModels;

using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

public class ProxyViewModel : ObservableObject
{
	public ProxyViewModel()
	{
		// The proxy password reaches this view model only through these messages.
		WeakReferenceMessenger.Default.Register<PasswordChangedMessage>(this, OnPasswordChanged);

		this._isProxyEnabled = SettingsProvider.Instance.GetSetting("ProxyEnabled", false);
		this._isProxyForOVpnEnabled = SettingsProvider.Instance.GetSetting("ProxyForOVpnEnabled", false);
		this._isProxyAuthenticationEnabled = SettingsProvider.Instance.GetSetting("ProxyAuthenticationEnabled", false);
		// The stored byte is used directly as an index into ProxyTypes. Saving writes back the
		// byte of the item at that index, so the two match only while each item's position equals
		// its enum value.
		this._selectedIndex = SettingsProvider.Instance.GetSetting("ProxyType", (byte)ProxyType.Http);
		this._proxyHost = SettingsProvider.Instance.GetSetting<string>("ProxyHost", null);
		this._proxyPort = SettingsProvider.Instance.GetSetting<string>("ProxyPort", null);
		this._proxyAuthenticationUsername = SettingsProvider.Instance.GetSetting<string>("ProxyAuthenticationUsername", null);
		// Starts from the last stored check result, which the save command overwrites.
		this.IsValid = SettingsProvider.Instance.GetSetting("IsProxyValid", false);

		this.SaveProxyServerCommand = new AsyncRelayCommand(this.SaveProxyServerAsyncExecuteAsync, this.CanSaveProxyServerExecute);
	}

	/// <summary>
	/// Display text is read from application resources by each lambda, falling back to an empty
	/// string; AdditionalData carries the ProxyType passed to the proxy provider and saved as a
	/// byte.
	/// </summary>
	public ObservableCollection<ObservableString<ProxyType>> ProxyTypes { get; } =
	[
		new(() => (System.Windows.Application.Current.TryFindResource("HTTP") as string) ?? string.Empty, null) { AdditionalData = ProxyType.Http },
		new(() => (System.Windows.Application.Current.TryFindResource("SOCKS5") as string) ?? string.Empty, null) { AdditionalData = ProxyType.Socks5 },
	];

	public IRelayCommand SaveProxyServerCommand { get; }

	#region Properties

	private bool _isValid;

	public bool IsValid
	{
		get => this._isValid;
		set => this.SetProperty(ref this._isValid, value);
	}

	private bool _isProxyEnabled;

	public bool IsProxyEnabled
	{
		get => this._isProxyEnabled;
		set
		{
			if (this.SetProperty(ref this._isProxyEnabled, value))
			{
				WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyEnabled", this.IsProxyEnabled));
				// Turning the proxy off also disables saving, since CanSaveProxyServerExecute
				// requires IsProxyEnabled.
				this.SaveProxyServerCommand.NotifyCanExecuteChanged();
			}
		}
	}

	private bool _isProxyForOVpnEnabled;

	public bool IsProxyForOVpnEnabled
	{
		get => this._isProxyForOVpnEnabled;
		set
		{
			if (this.SetProperty(ref this._isProxyForOVpnEnabled, value))
			{
				WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyForOVpnEnabled", this.IsProxyForOVpnEnabled));
			}
		}
	}

	private bool _isProxyAuthenticationEnabled;

	public bool IsProxyAuthenticationEnabled
	{
		get => this._isProxyAuthenticationEnabled;
		set
		{
			if (this.SetProperty(ref this._isProxyAuthenticationEnabled, value))
			{
				WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyAuthenticationEnabled", this.IsProxyAuthenticationEnabled));
			}
		}
	}

	private string? _proxyHost;

	public string? ProxyHost
	{
		get => this._proxyHost;
		set
		{
			if (this.SetProperty(ref this._proxyHost, value))
			{
				this.SaveProxyServerCommand.NotifyCanExecuteChanged();
			}
		}
	}

	private int _selectedIndex;

	public int SelectedIndex
	{
		get => this._selectedIndex;
		// Changing the type does not re-evaluate the command, because the save condition does not
		// depend on it.
		set => this.SetProperty(ref this._selectedIndex, value);
	}

	private string? _proxyPort;
	public string? ProxyPort
	{
		get => this._proxyPort;
		set
		{
			if (this.SetProperty(ref this._proxyPort, value))
			{
				this.SaveProxyServerCommand.NotifyCanExecuteChanged();
			}
		}
	}

	private string? _proxyAuthenticationUsername;
	public string? ProxyAuthenticationUsername
	{
		get => this._proxyAuthenticationUsername;
		set => this.SetProperty(ref this._proxyAuthenticationUsername, value);
	}

	/// <summary>
	/// Never loaded from settings; set only by OnPasswordChanged, so it stays empty until a
	/// PasswordChangedMessage for the proxy page arrives.
	/// </summary>
	private string _proxyAuthenticationPassword = string.Empty;

	private bool _isChecking;
	public bool IsChecking
	{
		get => this._isChecking;
		set
		{
			if (this.SetProperty(ref this._isChecking, value))
			{
				// While a check runs this disables the save command, so a second check cannot
				// start meanwhile.
				this.SaveProxyServerCommand.NotifyCanExecuteChanged();
			}
		}
	}

	#endregion

	/// <summary>
	/// Tried in order; the first address that answers with a success status through the proxy marks
	/// it valid, so one reachable address is enough.
	/// </summary>
	private readonly string[] _globalTestUrls =
	[
		"https://api.ipify.org",
		"https://www.google.com",
		"https://www.cloudflare.com",
		"https://www.microsoft.com",
		"http://httpbin.org/ip"
	];

	/// <summary>
	///   Записать прокси сервер.
	/// </summary>
	private async Task SaveProxyServerAsyncExecuteAsync()
	{
		// Reset first so a failed or abandoned check never leaves an earlier true showing.
		this.IsValid = false;

		System.Net.IWebProxy? proxy = null;

		// The port must parse as 0–65535: "8080" passes, while "70000" or "abc" leaves proxy null
		// and ends the method with IsValid false and nothing sent.
		if (ushort.TryParse(this.ProxyPort, out var port))
		{
			proxy = ProviderLocator.ProxyProvider.CreateProxy(this.ProxyTypes[this.SelectedIndex].AdditionalData, this.ProxyHost, port, this.IsProxyAuthenticationEnabled, this.ProxyAuthenticationUsername, this._proxyAuthenticationPassword);
		}

		// Also reached when the provider returns no proxy for these inputs; IsChecking has not
		// been set yet, so the command stays usable.
		if (proxy is null)
		{
			// Неверная прокси
			return;
		}

		this.IsChecking = true;
		using var handler = new HttpClientHandler
		{
			Proxy = proxy,
			UseProxy = true
		};

		using var client = new HttpClient(handler);

		foreach (var url in this._globalTestUrls)
		{
			// Any exception, such as a refused connection or a timeout, counts as a failed address
			// and the loop moves on to the next one.
			try
			{
				using var response = await client.GetAsync(url);
				this.IsValid = response.IsSuccessStatusCode;
			}
			catch
			{
				this.IsValid = false;
			}

			if (this.IsValid)
			{
				break;
			}
		}

		// Setting this false re-enables the command through the IsChecking setter.
		this.IsChecking = false;

		// The result is stored whether or not the check passed, but the connection details below
		// only on success, so a failed check keeps the previously saved host and port.
		WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("IsProxyValid", this.IsValid));

		if (this.IsValid)
		{
			WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyHost", this.ProxyHost));
			WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyType", (byte)this.ProxyTypes[this.SelectedIndex].AdditionalData));
			WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyAuthenticationUsername", this.ProxyAuthenticationUsername));
			WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyAuthenticationPassword", this._proxyAuthenticationPassword));
			// The parsed number is sent rather than the text, so " 8080" is stored as "8080".
			WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("ProxyPort", port.ToString()));
		}
	}

	/// <summary>
	///   Проверка возможности записи прокси сервера.
	/// </summary>
	private bool CanSaveProxyServerExecute()
	{
		// Only checks that host and port are not blank; whether the port is a valid number is
		// decided when the command runs.
		return !this.IsChecking && this.IsProxyEnabled && !string.IsNullOrWhiteSpace(this.ProxyHost) && !string.IsNullOrWhiteSpace(this.ProxyPort);
	}

	/// <summary>
	///   Обработчик смены пароля.
	/// </summary>
	private void OnPasswordChanged(object recipient, PasswordChangedMessage message)
	{
		if (message.Page is not PagesEnum.ProxySettingsPage)
		{
			return;
		}

		// An empty password is ignored, so the previous value is kept rather than cleared.
		if (string.IsNullOrEmpty(message.Password)) return;

		this._proxyAuthenticationPassword = message.Password;
	}
}
