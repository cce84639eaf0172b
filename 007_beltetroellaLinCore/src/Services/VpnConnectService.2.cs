/*
 * Keeps a live VPN tunnel authorized and ends the session when the access code expires. Messenger
 * handlers registered by SubscribeEvents drive most of it: a Connected state starts a background
 * authorization run that posts the stored code and saves an auth cookie value, Connecting or
 * sign-out cancels that run, and network loss disconnects while remembering the server so it can
 * be reconnected. CheckExpirationCodeAsync runs apart from these handlers and reads the auth state
 * they record. It runs a cheap local expiry test and a rarer remote test, and either can trigger
 * the expiry sequence.
 */
using System.Net.Http.Headers;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Services;

public class VpnConnectService
{
	private const int MaxSecondsInMinute = 60;
	private readonly IVpnService _vpnService = ServiceLocator.VpnService;
	private readonly IHttpRequestBuilderFactory _httpRequestBuilderFactory = ServiceLocator.HttpRequestBuilderFactory;
	/// <summary>
	/// Server saved when the network drops during a connection; a non-null value means a reconnect
	/// is pending for the next Available message.
	/// </summary>
	private Server? _lastConnectedServer;
	/// <summary>
	/// Token source of the current authorization run; it is replaced on each Connected state and
	/// cancelled and nulled on Connecting or Unauthorized.
	/// </summary>
	private CancellationTokenSource? _authorizeCancellationTokenSource;
	/// <summary>
	/// Single-permit gate taken with a zero wait, so overlapping expiry checks are skipped rather
	/// than queued.
	/// </summary>
	private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
	/// <summary>
	/// Both schedules start at MinValue, so the first authorized check runs the local and remote
	/// tests at once.
	/// </summary>
	private DateTimeOffset _nextLocalCheck = DateTimeOffset.MinValue;
	private DateTimeOffset _nextRemoteCheck = DateTimeOffset.MinValue;
	/// <summary>
	/// Copy of the last AuthStateChangedMessage state; it holds the enum default until the first
	/// message arrives.
	/// </summary>
	private AuthState _currentAuthState;
	private static readonly TimeSpan LocalCheckInterval = TimeSpan.FromSeconds(2);
	private static readonly TimeSpan RemoteCheckIntervalMin = TimeSpan.FromHours(3);
	private static readonly TimeSpan RemoteCheckIntervalMax = TimeSpan.FromHours(4);

	public void SubscribeEvents()
	{
		WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
		WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);
		WeakReferenceMessenger.Default.Register<NetworkAvailabilityChangedMessage>(this, OnNetworkAvailabilityChanged);
	}

	/// <summary>
	/// Returns quietly without a selected code or an endpoint. Any 2xx response counts as
	/// authorized, whether or not an auth cookie comes back.
	/// </summary>
	public async Task AuthorizeAsync(CancellationToken cancellationToken = default)
	{
		string? sessionId = SettingsProvider.Instance.GetSetting<string?>("SelectedCode", null);

		if (string.IsNullOrWhiteSpace(sessionId))
		{
			return;
		}

		var vpnCpUri = VpnApiEndpointResolver.GetVpnCpUri();

		if (vpnCpUri == null)
		{
			return;
		}

		var domain = vpnCpUri.GetLeftPart(UriPartial.Authority);

		var formData = new Dictionary<string, string>
		{
			{ "c", sessionId }
		};

		ServiceLocator.Logger.LogInformation($"Starting VPN authorization via {domain}.");
		var authorized = false;

		var policy = RetryTimeoutProvider.Authorize;
		var timeoutProvider = ProviderLocator.RetryTimeoutProvider;

		for (var attempt = 0; attempt < policy.MaxAttempts; attempt++)
		{
			cancellationToken.ThrowIfCancellationRequested();

			// Authorization only makes sense through a live tunnel; breaking here also suppresses
			// the failure message below, which needs Connected.
			if (_vpnService.CurrentState != VpnManager.Abstracts.Entities.VpnState.Connected)
			{
				break;
			}

			if (attempt > 0)
			{
				// Sent from the second attempt on, with a 1-based number: attempt index 1 reports
				// 2 of MaxAttempts.
				WeakReferenceMessenger.Default.Send(new RequestRetryAttemptMessage(attempt + 1, policy.MaxAttempts, "", true, false, RequestRetryType.Session));
			}

			try
			{
				using var requestBuilder = _httpRequestBuilderFactory.Create();

				var timeout = timeoutProvider.GetTimeout(policy, attempt);
				var response = await requestBuilder
					.Create()
					.WithDomain(domain)
					.SetTimeout(timeout)
					.Post("/api.php")
					.WithFormDataBody(formData)
					.SendAsync(cancellationToken);

				using (response)
				{
					if (!response.IsSuccessStatusCode)
					{
						var content = await response.Content.ReadAsStringAsync(cancellationToken);
						ServiceLocator.Logger.LogInformation($"VPN authorization attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)response.StatusCode}");
						// continue jumps straight to the next attempt, so HTTP errors retry
						// without the delay at the loop end.
						continue;
					}

					if (response.Headers.TryGetValues("Set-Cookie", out var cookies))
					{
						// Only the first Set-Cookie value is examined. "auth=abc; path=/" splits
						// into segments and yields "auth=abc".
						string? authCookie = cookies.FirstOrDefault()?.Split(new[] { ';' })
							.ToList()
							.Find(c => c.StartsWith("auth"));

						if (authCookie != null)
						{
							// The limit of 2 keeps later '=' in the value, so "auth=ab==" yields
							// "ab==".
							string[] authPair = authCookie.Split(new[] { '=' }, 2);
							string authToken = authPair.Length == 2 ? authPair[1] : string.Empty;

							// A segment without '=' leaves the stored token untouched; "auth="
							// stores an empty token but skips the IP refresh.
							if (authPair.Length == 2)
							{
								SettingsProvider.Instance.SetSetting("AuthToken", authToken);
							}

							if (!string.IsNullOrWhiteSpace(authToken))
							{
								await ServiceLocator.IpService.UpdatePrivateIpsAsync();
							}
						}
					}

					authorized = true;
					break;
				}
			}
			catch (Exception e) when (e is TaskCanceledException or OperationCanceledException or TimeoutException)
			{
				// Cancellation of the caller's token ends the loop; a per-attempt timeout falls
				// through to the delay and retries. Cancellation during that delay or at the top
				// of an attempt propagates out as OperationCanceledException.
				if (cancellationToken.IsCancellationRequested)
				{
					break;
				}
			}
			catch (Exception e)
			{
				ServiceLocator.Logger.LogError($"VPN authorization attempt {attempt + 1}/{policy.MaxAttempts} via {domain}: {e.Message}");
			}

			if (attempt < policy.MaxAttempts - 1)
			{
				await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt), cancellationToken);
			}
		}

		if (!authorized && !cancellationToken.IsCancellationRequested &&
			_vpnService.CurrentState == VpnManager.Abstracts.Entities.VpnState.Connected)
		{
			// Reached only after exhausting attempts without success, as long as the tunnel is
			// still connected and nothing was cancelled.
			WeakReferenceMessenger.Default.Send(new RequestRetryAttemptMessage(-1, -1, "", true, true, RequestRetryType.Session));
			ServiceLocator.Logger.LogError($"VPN authorization failed after {policy.MaxAttempts} attempts via {domain}.");
		}
	}

	/// <summary>
	/// Runs only while Authorized and only one call at a time. A local test reads the stored expiry
	/// at most every 2 seconds, and a remote test asks the server every 3 to 4 hours.
	/// </summary>
	public async Task CheckExpirationCodeAsync()
	{
		if (_currentAuthState != AuthState.Authorized)
		{
			return;
		}

		// Returning before the try means the finally never releases a permit this call did not
		// take.
		if (!await _semaphore.WaitAsync(0))
		{
			return;
		}

		try
		{
			string? sessionId = SettingsProvider.Instance.GetSetting<string?>("SelectedCode", string.Empty);

			if (string.IsNullOrWhiteSpace(sessionId))
			{
				return;
			}

			var now = DateTimeOffset.Now;

			if (now >= _nextLocalCheck)
			{
				// The next local time is set before reading, so calls within the next 2 seconds
				// skip the read even when it finds nothing.
				_nextLocalCheck = now + LocalCheckInterval;
				ulong sessionExpires = SettingsProvider.Instance.GetSetting<ulong>("SelectedCodeExpires", 0ul);

				// Zero means no known expiry. With an expiry of 1000 and now at 1001 the code is
				// treated as expired.
				if (sessionExpires > 0 && (long)sessionExpires < now.ToUnixTimeSeconds())
				{
					await HandleExpiredCodeAsync();
					return;
				}
			}

			if (now < _nextRemoteCheck)
			{
				return;
			}

			// Scheduled before the request, so a remote check that fails on every attempt is not
			// tried again until the next interval.
			_nextRemoteCheck = now + GetNextRemoteCheckInterval();

			var formData = new Dictionary<string, string>
			{
				{ "code", sessionId }
			};

			var policy = RetryTimeoutProvider.Background;
			var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
			HttpResponseMessage? responseObj = null;

			for (var attempt = 0; attempt < policy.MaxAttempts; attempt++)
			{
				try
				{
					using var requestBuilder = ServiceLocator.HttpRequestBuilderFactory.Create();

					var timeout = timeoutProvider.GetTimeout(policy, attempt);
					responseObj = await requestBuilder
						.Create()
						.SetTimeout(timeout)
						.Post("/api/vpn_check_code.php?count_sessions&out=js")
						.WithFormDataBody(formData)
						.SendAsync();

					if (responseObj.IsSuccessStatusCode)
					{
						break;
					}

					ServiceLocator.Logger.LogInformation($"CheckExpirationCodeAsync attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)responseObj.StatusCode}");
				}
				catch (Exception e)
				{
					ServiceLocator.Logger.LogError($"CheckExpirationCodeAsync attempt {attempt + 1}/{policy.MaxAttempts} failed: {e.Message}");
				}

				if (attempt < policy.MaxAttempts - 1)
				{
					await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
				}
				else
				{
					ServiceLocator.Logger.LogInformation("CheckExpirationCodeAsync: all retry attempts exhausted");
				}
			}

			// responseObj holds the last response received; an exception on the final attempt
			// leaves an earlier failed response or null.
			if (responseObj is not null && responseObj.IsSuccessStatusCode)
			{
				var sessionCheckResult = await ResponseParser.DeserializeAsync<CodeCheckResponse>(responseObj);

				if (sessionCheckResult?.Result?.Equals("OK", StringComparison.InvariantCultureIgnoreCase) == true)
				{
					// TimeRemaining is added to Unix seconds: now 1,700,000,000 plus 86,400 gives
					// 1,700,086,400. The setting is changed through a message rather than written
					// here.
					long expires = now.ToUnixTimeSeconds() + sessionCheckResult.TimeRemaining;
					WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("SelectedCodeExpires", expires));

					return;
				}

				// Any other result, including a response that fails to parse, leaves the session
				// as it is.
				if (sessionCheckResult?.Result?.Equals("EXPIRED", StringComparison.OrdinalIgnoreCase) == true)
				{
					await HandleExpiredCodeAsync();
				}
			}
		}
		finally
		{
			_semaphore.Release();
		}
	}

	/// <summary>
	/// Writing 0 first stops the local test from firing again. The method then shows the window,
	/// drops the tunnel, signs out and navigates to Login and then Main before the dialog appears.
	/// </summary>
	private async Task HandleExpiredCodeAsync()
	{
		WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("SelectedCodeExpires", 0ul));
		WeakReferenceMessenger.Default.Send(new ChangeWindowVisibilityMessage(true));

		Disconnect();

		await ServiceLocator.AuthService.SignOutAsync();

		WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.Login, NavigationKeys.None, false));
		WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.Main, NavigationKeys.ExitFlyoutOpened, false));

		ProviderLocator.SynchronizationContextProvider.Run(async () =>
		{
			// Each lookup falls back to built-in English text when the resource is missing.
			var title = System.Windows.Application.Current.TryFindResource("AttentionString")?.ToString() ?? "Attention";
			var description = System.Windows.Application.Current.TryFindResource("CodeExpirationString")?.ToString() ?? "Your code has expired, and your VPN connection has been suspended. To restore secure access to the internet, please purchase a new code and login again.";
			var primaryButtonText = System.Windows.Application.Current.TryFindResource("BuyNewCodeString")?.ToString() ?? "Buy New Code";
			var secondaryButtonText = System.Windows.Application.Current.TryFindResource("CloseString")?.ToString() ?? "Close";

			var dialogParams = new CustomDialogParams
			{
				Title = title,
				Description = description,
				PrimaryButtonText = primaryButtonText,
				SecondaryButtonText = secondaryButtonText
			};

			var attentionResult = await DialogLocator.AttentionDialog.ShowAsync(dialogParams);

			// Only a Success result opens the order page; any other result just closes the dialog.
			if (attentionResult.OperationResult == OperationResult.Success)
			{
				ProviderLocator.UrlProvider.NavigateTo("{0}/order/vpn/", true);
			}
		});
	}

	/// <summary>
	/// Random.Next excludes its upper bound, so the +1 makes 14,400 seconds reachable; results
	/// range from 10,800 to 14,400.
	/// </summary>
	private static TimeSpan GetNextRemoteCheckInterval()
	{
		var minSeconds = (int)RemoteCheckIntervalMin.TotalSeconds;
		var maxSeconds = (int)RemoteCheckIntervalMax.TotalSeconds;

		return TimeSpan.FromSeconds(Random.Shared.Next(minSeconds, maxSeconds + 1));
	}

	private void Disconnect()
	{
		// Only Connected or Connecting tunnels are told to disconnect; other states are left
		// alone.
		if (_vpnService?.CurrentState is VpnManager.Abstracts.Entities.VpnState.Connected or VpnManager.Abstracts.Entities.VpnState.Connecting)
		{
			_vpnService.Disconnect();
		}
	}

	/// <summary>
	/// Every state is recorded for the expiry check, but only Unauthorized cancels authorization
	/// and drops the tunnel.
	/// </summary>
	private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
	{
		_currentAuthState = message.CurrentState;

		if (message.CurrentState != AuthState.Unauthorized)
		{
			return;
		}

		CancelAuthorizeLoop();
		Disconnect();
	}

	private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
	{
		switch (message.NewState)
		{
			case VpnManager.Abstracts.Entities.VpnState.Connecting:
				CancelAuthorizeLoop();
				break;
			case VpnManager.Abstracts.Entities.VpnState.Connected:
				StartAuthorizeLoop();
				break;
		}

		// Every state other than Connected clears the token, so a stored token exists only while
		// the tunnel is up.
		if (message.NewState != VpnManager.Abstracts.Entities.VpnState.Connected)
		{
			SettingsProvider.Instance.SetSetting("AuthToken", string.Empty);
		}
	}

	private void StartAuthorizeLoop()
	{
		// Cancelling first keeps at most one authorization run outstanding; the started task is
		// discarded.
		CancelAuthorizeLoop();

		_authorizeCancellationTokenSource = new CancellationTokenSource();

		_ = AuthorizeAsync(_authorizeCancellationTokenSource.Token);
	}

	private void CancelAuthorizeLoop()
	{
		try
		{
			// Exceptions from Cancel or Dispose are ignored, and the field is nulled either way.
			_authorizeCancellationTokenSource?.Cancel();
			_authorizeCancellationTokenSource?.Dispose();
		}
		catch
		{
			// ignore
		}
		finally
		{
			_authorizeCancellationTokenSource = null;
		}
	}

	private async void OnNetworkAvailabilityChanged(object recipient, NetworkAvailabilityChangedMessage message)
	{
		// Losing the network while connected remembers the current server; a later Available
		// message reconnects to it and then clears it.
		if (_vpnService.CurrentState == VpnManager.Abstracts.Entities.VpnState.Connected &&
			message.NetworkStatus != NetworkStatus.Available)
		{
			_lastConnectedServer = _vpnService.CurrentServer;
			_vpnService.Disconnect();
		}

		if (message.NetworkStatus == NetworkStatus.Available && _lastConnectedServer != null)
		{
			await _vpnService.ConnectAsync(_lastConnectedServer);

			_lastConnectedServer = null;
		}
	}
}
