/*
 * Keeps an in-memory list of servers the signed-in user has asked for, one per country code, and
 * stores each new country through the requested-countries repository. Initialize must be called to
 * subscribe to auth state messages; after that, a logout clears the list but leaves the repository
 * untouched.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;

namespace beltetro.ellaLin.ViewModels
{
    public class ServerByRequestViewModel : ObservableObject
    {
        private readonly List<ServerByRequest> _requestedServers = new();

        public void Initialize()
        {
            WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
        }

        public void AddRequestServer(ServerByRequest server)
        {
            if (ServiceLocator.AuthService.State != AuthState.Authorized)
                return;

            // Duplicates are detected by country code alone, so a second server with the same code
            // is dropped and nothing is saved.
            if (_requestedServers.All(s => s.CountryCode != server.CountryCode))
            {
                _requestedServers.Add(server);
                // This call is not awaited. SaveRequestedServers is async void and catches and
                // logs its own failures.
                SaveRequestedServers(server);
            }
        }

        private async void SaveRequestedServers(ServerByRequest server)
        {
            // A server with a null or empty country code stays in the in-memory list but is never
            // stored.
            if (string.IsNullOrEmpty(server.CountryCode))
                return;

            try
            {
                await ServiceLocator.RequestedCountriesRepository.AddAsync(server.CountryCode);
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError($"Failed to save requested country '{server.CountryCode}': {ex.Message}");
            }
        }

        private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
        {
            // get clear request servers after logout
            if (message.CurrentState == AuthState.Unathenticated)
            {
                _requestedServers.Clear();
            }
        }
    }
}
