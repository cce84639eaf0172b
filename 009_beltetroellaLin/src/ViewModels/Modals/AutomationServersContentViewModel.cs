using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.Core.Services;

namespace beltetro.ellaLin.ViewModels.Modals
{
    /// <summary>
    /// Modal content listing country groups for auto-connect. Only groups with at least one server
    /// offering the saved protocol are loaded at construction.
    /// </summary>
    public class AutomationServersContentViewModel : ViewModelBase
    {
        private readonly IServersService _serversService = ServiceLocator.ServersService;

        /// <summary>
        /// Cleared and refilled in place rather than replaced, so the get-only reference stays
        /// bound.
        /// </summary>
        public ObservableCollection<CountryServer> AllServers { get; } = new();

        private string _searchText;

        /// <summary>
        /// Gets or sets the search text used for filtering servers.
        /// </summary>
        /// <remarks>Setting this property updates the filtered list of servers based on the specified
        /// search text. Changes to this property trigger property change notifications to allow data binding to update
        /// in response to user input.</remarks>
        public string SearchText 
        {
            get => _searchText;
            set
            {
                // Skips refiltering when the same text is assigned again.
                if (_searchText != value)
                {
                    _searchText = value;
                    UpdateServers();
                    OnPropertyChanged(nameof(SearchText));
                }
            }
        }

        private bool _isFiltered;

        /// <summary>
        /// Gets or sets a value indicating whether the filter is applied.
        /// </summary>
        /// <remarks>When set, the servers are sorted by country name in ascending order; otherwise in
        /// descending order.</remarks>
        public bool IsFiltered
        {
            get => _isFiltered;
            set
            {
                // Unlike SearchText there is no equality check, so assigning the same value still
                // re-sorts and raises a change.
                _isFiltered = value;
                UpdateServers();
                OnPropertyChanged(nameof(IsFiltered));
            }
        }

        /// <summary>
        /// Gets the command that is executed when a selection is made.
        /// </summary>
        /// <remarks>This property is typically bound to UI controls such as buttons or menu items to
        /// handle selection events in a command-driven interface.</remarks>
        public ICommand SelectCommand { get; private set; }

        /// <summary>
        /// Gets the command that is executed when a filter operation is requested.
        /// </summary>
        /// <remarks>Executing the command toggles the <see cref="IsFiltered"/> property.</remarks>
        public ICommand FilterCommand { get; private set; }

        public AutomationServersContentViewModel()
        {
            _searchText = string.Empty;

            SelectCommand = new RelayCommand(ExecuteSelect);
            FilterCommand = new RelayCommand(ExecuteFilter);

            InitializeServers();
        }

        private void InitializeServers()
        {
            // The setting is stored as a byte and cast to the enum; with no saved value, 0 is
            // used. The enum name is then matched against service keys.
            VpnProtocol protocol = (VpnProtocol)SettingsProvider.Instance.GetSetting<byte>("Protocol", 0);

            // Groups or servers with null collections are treated as having no match rather than
            // throwing.
            var filteredAutoConnectServers = _serversService.ServersSource
            .Where(countryServer =>
            countryServer.Servers?.Any(server => server.Services?.Any(service => service.Key == protocol.ToString()) == true) == true).ToList();
            
            AllServers.Clear();
            
            foreach (var server in filteredAutoConnectServers)
            {
                AllServers.Add(server);
            }
        }


        private void ExecuteFilter()
        {
            IsFiltered = !IsFiltered;
        }

        private void ExecuteSelect(object? serverObj)
        {
            // Only a Server with a non-null Id is passed on; any other argument is ignored.
            if (serverObj is Server server)
            {
                if (server.Id != null)
                {
                    _serversService.SelectAutoConnectServer(server);
                }
            }
        }

        /// <summary>
        /// Rebuilds AllServers on every call from the groups that offer the saved protocol.
        /// </summary>
        private void UpdateServers()
        {
            List<CountryServer>? allServers = null;
            VpnProtocol protocol = (VpnProtocol)SettingsProvider.Instance.GetSetting<byte>("Protocol", 0);
            var protocolServers = _serversService.ServersSource
            .Where(countryServer =>
            countryServer.Servers?.Any(server => server.Services?.Any(service => service.Key == protocol.ToString()) == true) == true).ToList();

            // Empty or whitespace-only text shows every group.
            if (string.IsNullOrWhiteSpace(this.SearchText))
            {
                allServers = protocolServers;
            }
            else
            {
                // A group matches if its country name or any server name contains the text,
                // ignoring case. For example "ger" matches the country "Germany".
                allServers = protocolServers.Where(cs =>
                    (cs.CountryName?.Contains(this.SearchText, StringComparison.OrdinalIgnoreCase) == true) ||
                    cs.Servers.Any(server =>
                        server.Name?.Contains(this.SearchText, StringComparison.OrdinalIgnoreCase) == true)
                ).ToList();
            }

            // True sorts A to Z by country name, false sorts Z to A.
            allServers = IsFiltered ? allServers?.OrderBy(cs => cs.CountryName).ToList() : allServers?.OrderByDescending(cs => cs.CountryName).ToList();

            // When nothing matches, the previous contents are kept, so a search with no results
            // leaves the last list on screen.
            if (allServers?.Count > 0)
            {
                AllServers.Clear();
                foreach (var server in allServers)
                {
                    AllServers.Add(server);
                }
            }
        }
    }
}
