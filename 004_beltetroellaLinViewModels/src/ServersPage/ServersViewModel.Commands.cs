/*
 * Holds the bindable state for the optimal, optimal-country and connected servers, plus the list
 * commands. The optimal setters reapply search highlighting on every assignment, and OptimalServer
 * recomputes IsOptimalServerVisible when it changes; UpdateOptimalServerIfNeeded may then override
 * that flag. The connect commands hand the chosen server to _serversService.SelectServer with
 * connect set.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using Enums = beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.ViewModels.ServersPage
{
    public partial class ServersViewModel
    {
        public IRelayCommand ConnectFromListCommand { get; }
        public IRelayCommand ConnectToOptimalServerCommand { get; }

        /// <summary>
        /// Navigate to general.
        /// </summary>
        public IRelayCommand NavigateToGeneralPageCommand { get; }

        private bool _isServerListEmpty;
        public bool IsServerListEmpty
        {
            get => _isServerListEmpty;
            set => SetProperty(ref _isServerListEmpty, value);
        }

        private CountryServer _optimalCountryServer;
        public CountryServer OptimalCountryServer
        {
            get => _optimalCountryServer;
            set
            {
                // Highlighting runs even when the value is unchanged, so assigning the same
                // country again refreshes it for the current SearchText.
                SetProperty(ref _optimalCountryServer, value);
                if (value != null)
                {
                    value.HighlightText = ServiceLocator.TextService.GetHighlightedSegments(value.CountryName, SearchText);
                }
            }
        }

        private Server _optimalServer;
        public Server OptimalServer
        {
            get => _optimalServer;
            set
            {
                if (SetProperty(ref _optimalServer, value))
                {
                    // Visible only when the server belongs to a supported country. This is
                    // recomputed only when the reference actually changes.
                    IsOptimalServerVisible = _optimalServer != null && _serversService.SupportedServers.Any(countryServer => countryServer.Servers?.Contains(_optimalServer) == true);
                }

                if (value != null)
                {
                    value.HighlightText = ServiceLocator.TextService.GetHighlightedSegments(value.Name, SearchText);
                }
            }
        }

        private Server _connectedServer;
        public Server ConnectedServer
        {
            get => _connectedServer;
            set => SetProperty(ref _connectedServer, value);
        }

        private bool _isOptimalServerVisible;
        public bool IsOptimalServerVisible
        {
            get => _isOptimalServerVisible;
            set => SetProperty(ref _isOptimalServerVisible, value);
        }

        /// <summary>
        /// Connect to selected from server list.
        /// </summary>
        private void ConnectFromListExecute(Server server)
        {
            // Selecting and connecting happen in one service call, using the server bound to the
            // clicked list item.
            _serversService.SelectServer(server, isOptimal: false, connect: true);
        }

        /// <summary>
        /// Connect to optimal server.
        /// </summary>
        private void ConnectToOptimalServerExecute()
        {
            _serversService.SelectServer(OptimalServer, isOptimal: true, connect: true);
        }

        private void NavigateToGeneralPageExecute()
        {
            // Sends two messages in order: first to the general page with the Select key, then to
            // the protocol page with the CustomSearchText key.
            WeakReferenceMessenger.Default.Send<NavigateToMessage>(new(Enums.PagesEnum.GeneralPage, Enums.NavigationKeys.Select, false));

            WeakReferenceMessenger.Default.Send<NavigateToMessage>(new(Enums.PagesEnum.ProtocolPage, Enums.NavigationKeys.CustomSearchText, false));
        }
    }
}
