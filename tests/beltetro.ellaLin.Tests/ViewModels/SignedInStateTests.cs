using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Tests.CoreVpn;
using beltetro.ellaLin.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace beltetro.ellaLin.Tests.ViewModels;

/// <summary>
/// What runs once the program is signed in: the state MainWindow sets when the configs are ready
/// (Authorized), after the sign-in state (Logged) that the sign-in paths set. The state found
/// before each test is put back after it.
/// </summary>
[Collection(nameof(CoreVpnSetup))]
public class SignedInStateTests : IDisposable
{
    private readonly AuthService _auth;
    private readonly AuthState? _before;

    public SignedInStateTests()
    {
        CoreVpnSetup.Ensure();
        _auth = (AuthService)ServiceLocator.AuthService;
        _before = _auth.State;
    }

    public void Dispose() => typeof(AuthService).GetProperty(nameof(AuthService.State))!.SetValue(_auth, _before);

    [Fact]
    public void A_broken_session_gets_a_reconnect_scheduled_while_signed_in()
    {
        var vpn = ServiceLocator.VpnService;
        var network = typeof(NetworkProvider).GetProperty(nameof(NetworkProvider.NetworkStatus))!;
        var reconnect = ProviderLocator.ReconnectProvider;
        var status = ProviderLocator.NetworkProvider.NetworkStatus;
        network.SetValue(ProviderLocator.NetworkProvider, NetworkStatus.Available);
        reconnect.ResetNextCheckingTime();
        try
        {
            _auth.SetState(AuthState.Authorized);
            vpn.IsConnectionBroken = true;
            reconnect.CheckAndReconnect();

            Assert.Contains("Reconnect attempt 1 scheduled in 2 s.", CoreVpnSetup.Log.Lines);
        }
        finally
        {
            vpn.IsConnectionBroken = false;
            reconnect.ResetNextCheckingTime();
            network.SetValue(ProviderLocator.NetworkProvider, status);
        }
    }

    [Fact]
    public void The_overlay_of_a_chosen_code_closes_when_the_program_is_signed_in()
    {
        var overlay = new Overlay();
        var container = DialogLocator.Container;
        DialogLocator.Container = new ServiceCollection().AddSingleton<IStatusesDialog>(overlay).BuildServiceProvider();
        ProviderLocator.SynchronizationContextProvider.Initialize();
        var vm = new PostAuthSelectCodeViewModel();
        vm.Initialize();
        try
        {
            // Activate opens the overlay; MainWindow sets this state once the configs are ready.
            _auth.SetState(AuthState.Authorized);
            Assert.True(overlay.Dismissed);
        }
        finally
        {
            WeakReferenceMessenger.Default.UnregisterAll(vm);
            DialogLocator.Container = container;
        }
    }

    [Fact]
    public void The_status_line_shows_the_remaining_time_of_the_code_while_signed_in()
    {
        CoreVpnSetup.Set("Region", "eu");
        var code = new ActivationCode { Code = "CODE1", RemainingTimeSpan = TimeSpan.FromDays(3.5) };
        _auth.AvailableCodes.Insert(0, code);
        var vm = new MainViewModel();
        vm.Initialize();
        try
        {
            _auth.SetState(AuthState.Authorized);

            Assert.StartsWith("3 days, ", vm.StatusText);
        }
        finally
        {
            WeakReferenceMessenger.Default.UnregisterAll(vm);
            _auth.AvailableCodes.Remove(code);
        }
    }

    [Fact]
    public async Task A_server_request_is_recorded_while_signed_in()
    {
        var requested = ServiceLocator.RequestedCountriesRepository;
        await requested.EnsureCreatedAsync();
        var vm = new ServerByRequestViewModel();
        vm.Initialize();
        try
        {
            _auth.SetState(AuthState.Authorized);
            vm.AddRequestServer(new ServerByRequest { CountryCode = "zq" });

            // The request is saved in the background.
            for (var i = 0; i < 50 && !(await requested.GetAllAsync()).Contains("zq"); i++) await Task.Delay(100);
            Assert.Contains("zq", await requested.GetAllAsync());
        }
        finally
        {
            WeakReferenceMessenger.Default.UnregisterAll(vm);
            await requested.RemoveRangeAsync(["zq"]);
        }
    }

    private sealed class Overlay : IStatusesDialog
    {
        public bool Dismissed { get; private set; }

        public Task<DialogResult> ShowAsync(bool parameter = false) => Task.FromResult(new DialogResult());

        public void Dismiss() => Dismissed = true;
    }
}
