/*
 * Backs the automation settings page: the launch-at-startup and minimize-on-connect toggles, the
 * autoconnect mode (never, optimal server or a chosen server), and a searchable, sortable server
 * list shown in a picker dialog. Changes made by the user go out as ChangeSettingsMessage through
 * WeakReferenceMessenger, and current values are read back from SettingsProvider at construction
 * and again each time the automation page is navigated to. Search input reaches UpdateServers
 * through a debouncer. UpdateServers filters and sorts the supported servers on the calling
 * thread, then refills Servers on the synchronization context. A chosen server's display name is
 * looked up by stored id across ServersService.ServersSource, with commas shown as " ·".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace beltetro.ellaLin.ViewModels.SettingsPage.VpnProxySettings
{
    /// <summary>
    /// Registers with the messenger in the constructor for server loads, settings results and
    /// navigation.
    /// </summary>
    public class AutomationViewModel : ObservableObject
    {
        /// <summary>
        /// Bound to the picker dialog; each UpdateServers call clears it and refills it in sorted
        /// order.
        /// </summary>
        public ObservableCollection<BaseServer> Servers { get; }

        public IRelayCommand OpenServersModalCommand { get; private set; }
        public IRelayCommand FilterCommand { get; }
        public IRelayCommand SelectServerCommand { get; }

        public bool SystemLaunchChecked
        {
            get => _systemLaunchChecked;
            set
            {
                // SetProperty returns true only on an actual change, so assigning the current
                // value sends no settings message.
                if (SetProperty(ref _systemLaunchChecked, value))
                {
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("SystemLaunch", value));
                }
            }
        }
        public bool MinimizeOnConnectChecked
        {
            get => _minimizeOnConnectChecked;
            set
            {
                if (SetProperty(ref _minimizeOnConnectChecked, value))
                {
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("MinimizeOnConnect", value));
                }
            }
        }
        /// <summary>
        /// Only a change to true has side effects: it clears the shown server name and stores
        /// Never; unchecking only raises a property change.
        /// </summary>
        public bool IsNeverChecked
        {
            get => _isNeverChecked;
            set
            {
                if (SetProperty(ref _isNeverChecked, value))
                {
                    if (value)
                    {
                        SelectedServerName = string.Empty;
                        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Autoconnect", (byte)AutoconnectMode.Never));
                    }
                }
            }
        }
        public bool IsSearchMode
        {
            get => _isSearchMode;
            set
            {
                SetProperty(ref _isSearchMode, value);
            }
        }
        public bool IsOptimalChecked
        {
            get => _isOptimalChecked;
            set
            {
                if (SetProperty(ref _isOptimalChecked, value))
                {
                    if (value)
                    {
                        // The current optimal server is fetched and registered as the autoconnect
                        // target before the mode is stored.
                        var server = ServiceLocator.ServersService.GetCurrentOptimalServer();
                        SelectedServerName = string.Empty;
                        ServiceLocator.ServersService.SelectAutoConnectServer(server);
                        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Autoconnect", (byte)AutoconnectMode.Optimal));
                    }
                }
            }
        }

        public bool IsSelectedChecked
        {
            get => _isSelectedChecked;
            set
            {
                if (SetProperty(ref _isSelectedChecked, value))
                {
                    if (value)
                    {
                        // -1 means no server was ever chosen; then only the mode is stored and the
                        // shown name is left as it is.
                        int automationSelectedServerId = SettingsProvider.Instance.GetSetting("AutomationSelectedServerId", -1);
                        if (automationSelectedServerId != -1)
                        {
                            // Takes the first server group holding a server with that id; groups
                            // whose Servers is null are skipped. If none matches, null is passed
                            // on and the name becomes empty.
                            var server = ServiceLocator.ServersService.ServersSource
                            .Select(cs => cs.Servers?.FirstOrDefault(s => s.Id == automationSelectedServerId))
                            .FirstOrDefault(s => s != null);

                            // For example "Germany,Berlin" is shown as "Germany · Berlin".
                            SelectedServerName = server?.Name?.Replace(",", " ·") ?? string.Empty;
                            ServiceLocator.ServersService.SelectAutoConnectServer(server);
                        }
                        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Autoconnect", (byte)AutoconnectMode.Selected));
                    }
                }
            }
        }

        public string SelectedServerName
        {
            get => _selectedServerName;
            set
            {
                SetProperty(ref _selectedServerName, value);
            }
        }

        public SortOrder SortOrder
        {
            get => _sortOrder;
            set
            {
                if (SetProperty(ref _sortOrder, value))
                {
                    // SortDirectionText is computed from SortOrder, so its change has to be raised
                    // by hand.
                    OnPropertyChanged(nameof(SortDirectionText));
                }
            }
        }
        /// <summary>
        /// Text comes from application resources; None, or a missing resource, gives an empty
        /// string.
        /// </summary>
        public string SortDirectionText => SortOrder switch
        {
            SortOrder.Ascending => System.Windows.Application.Current.TryFindResource("SortAscendingString")?.ToString() ?? string.Empty,
            SortOrder.Descending => System.Windows.Application.Current.TryFindResource("SortDescendingString")?.ToString() ?? string.Empty,
            _ => string.Empty
        };
        public ServersListSortType SortType
        {
            get => _sortType;
            set
            {
                SetProperty(ref _sortType, value);
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText == value)
                {
                    return;
                }
                if (SetProperty(ref _searchText, value))
                {
                    // UpdateServers is handed to the debouncer instead of being called, so a burst
                    // of keystrokes leads to a deferred refresh.
                    _debouncer.Debounce(UpdateServers);
                }
            }
        }

        /// <summary>
        /// MinimizeOnConnect and SystemLaunch are written to the fields, not the properties, so
        /// loading them sends no ChangeSettingsMessage back.
        /// </summary>
        public AutomationViewModel()
        {
            _selectedServerName = string.Empty;
            _searchText = string.Empty;

            _debouncer = new Debouncer(300);

            Servers = new ObservableCollection<BaseServer>();

            WeakReferenceMessenger.Default.Register<ServersLoadedMessage>(this, OnServersLoaded);
            WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnSettingsChanged);
            WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);

            _minimizeOnConnectChecked = SettingsProvider.Instance.GetSetting("MinimizeOnConnect", false);
            _systemLaunchChecked = SettingsProvider.Instance.GetSetting("SystemLaunch", false);

            OpenServersModalCommand = new AsyncRelayCommand(OpenServersModalExecuteAsync);
            FilterCommand = new RelayCommand(FilterExecute);
            SelectServerCommand = new RelayCommand<Server>(SelectServerExecute);

            // The stored mode goes through the property setters, so the matching one runs its side
            // effects: Optimal registers the optimal server again, and Selected looks up the
            // stored server.
            var autoConnect = SettingsProvider.Instance.TryGetSetting("Autoconnect", out byte autoconnectValue) ? autoconnectValue : (byte)AutoconnectMode.Never;
            UpdateAutoConnect((AutoconnectMode)autoConnect);
            UpdateServers();
        }
        /// <summary>
        /// All three flags are assigned so that only the matching one ends up true. For example,
        /// Optimal gives Never=false, Optimal=true (register server, store mode) and
        /// Selected=false. A flag that is already true does not run its side effects again.
        /// </summary>
        public void UpdateAutoConnect(AutoconnectMode mode)
        {
            IsNeverChecked = mode == AutoconnectMode.Never;
            IsOptimalChecked = mode == AutoconnectMode.Optimal;
            IsSelectedChecked = mode == AutoconnectMode.Selected;
        }

        private async Task OpenServersModalExecuteAsync()
        {
            // Refreshes the list first so that the dialog shows the current search and sort state.
            UpdateServers();
            await DialogLocator.SelectServerDialog.ShowAsync();
        }
        /// <summary>
        /// Repeated clicks cycle through Default type, then Ascending, then Descending, then None.
        /// None together with Ascending type resets the type to Default, so the fourth click is
        /// back where the first one started.
        /// </summary>
        private void FilterExecute()
        {
            if (SortType is ServersListSortType.Default)
            {
                SortOrder = SortOrder.Ascending;
                SortType = ServersListSortType.Ascending;
            }
            else
            {
                SortOrder = SortOrder switch
                {
                    SortOrder.Ascending => SortOrder.Descending,
                    SortOrder.Descending => SortOrder.None,
                    _ => SortOrder.Ascending
                };
            }
            if (SortOrder is SortOrder.None && SortType is ServersListSortType.Ascending)
            {
                SortType = ServersListSortType.Default;
            }

            UpdateServers();
        }
        private void UpdateServers()
        {
            // Whitespace-only text counts as no search. Real text is trimmed before filtering.
            var isSearch = !string.IsNullOrWhiteSpace(SearchText);

            List<BaseServer> filteredServers = [];

            if (isSearch)
            {
                filteredServers.AddRange(ProviderLocator.ServersProvider.FilterCountryServers(ServiceLocator.ServersService.SupportedServers, SearchText.Trim()));
            }
            else
            {
                filteredServers.AddRange(ServiceLocator.ServersService.SupportedServers);
            }

            var sortedServers = ProviderLocator.ServersProvider.SortCountryServers(filteredServers, SortOrder, SortType);

            // The mode is read before marshalling, so the name refresh below uses the mode as it
            // was when the list was built.
            var autoConnectMode = (AutoconnectMode)SettingsProvider.Instance.GetSetting("Autoconnect", (byte)AutoconnectMode.Never);

            // Filtering and sorting ran on the calling thread. Only changes to the bound
            // collection and properties happen inside Run.
            ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                IsSearchMode = isSearch;

                Servers.Clear();
                foreach (var server in sortedServers)
                {
                    Servers.Add(server);
                }

                if (autoConnectMode is AutoconnectMode.Selected)
                {
                    // The fallback here is 0, not the -1 used elsewhere. If no server carries the
                    // id, the name becomes empty.
                    int automationServerId = SettingsProvider.Instance.GetSetting("AutomationSelectedServerId", 0);
                    var server = ServiceLocator.ServersService.ServersSource
                    .Select(cs => cs.Servers?.FirstOrDefault(s => s.Id == automationServerId))
                    .FirstOrDefault(s => s != null);

                    SelectedServerName = server?.Name?.Replace(",", " ·") ?? string.Empty;
                }
            });
        }
        /// <summary>
        /// Sets the autoconnect target without changing the stored mode. Clearing SearchText queues
        /// a debounced refresh, so the next dialog opens on the unfiltered list.
        /// </summary>
        private void SelectServerExecute(Server server)
        {
            ServiceLocator.ServersService.SelectAutoConnectServer(server);
            SelectedServerName = server?.Name?.Replace(",", " ·") ?? string.Empty;
            SearchText = string.Empty;
            DialogLocator.SelectServerDialog.Dismiss();
        }

        #region Event handlers
        private void OnServersLoaded(object recipient, ServersLoadedMessage message)
        {
            // Loads that report no update leave the list untouched.
            if (message.IsUpdated)
            {
                Servers.Clear();
                UpdateServers();
            }
        }
        private void OnNavigated(object recipient, NavigatedMessage message)
        {
            if (message.Page is PagesEnum.AutomationSettings)
            {
                // Re-reads the toggles each time the page is shown. Values that match the current
                // state send no messages.
                SystemLaunchChecked = SettingsProvider.Instance.GetSetting("SystemLaunch", false);
                MinimizeOnConnectChecked = SettingsProvider.Instance.GetSetting("MinimizeOnConnect", false);


                int automationSelectedServerId = SettingsProvider.Instance.GetSetting("AutomationSelectedServerId", -1);
                // The name is refreshed only when a server id is stored and Selected mode is
                // active.
                if (automationSelectedServerId != -1 && IsSelectedChecked)
                {

                    var server = ServiceLocator.ServersService.ServersSource
                    .Select(cs => cs.Servers?.FirstOrDefault(s => s.Id == automationSelectedServerId))
                    .FirstOrDefault(s => s != null);

                    SelectedServerName = server?.Name?.Replace(",", " ·") ?? string.Empty;
                }
            }
        }

        private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
        {
            if (message is not null)
            {
                // Reacts only to a failed SystemLaunch change and ignores every other settings
                // result.
                if (!(message.Key == "SystemLaunch" && message.WithError))
                {
                    return;
                }
                if (message.Value is bool value)
                {
                    // Reverts the checkbox through the field, so the correction is not sent back
                    // out as a new ChangeSettingsMessage.
                    SetProperty(ref _systemLaunchChecked, value, nameof(SystemLaunchChecked));
                }
            }
        }
        #endregion

        /// <summary>
        /// Radio-style flags for the autoconnect mode, kept in step by UpdateAutoConnect.
        /// </summary>
        private bool _isNeverChecked;
        private bool _isOptimalChecked;
        private bool _isSelectedChecked;

        private bool _systemLaunchChecked;
        private bool _minimizeOnConnectChecked;

        private bool _isSearchMode;
        private string _selectedServerName;

        private string _searchText;

        private readonly Debouncer _debouncer;

        /// <summary>
        /// Both start at their enum's zero value until FilterExecute changes them.
        /// </summary>
        private SortOrder _sortOrder;
        private ServersListSortType _sortType;
    }
}
