/*
 * View model for the automation settings page, covering launch-at-startup, minimize-on-connect,
 * the autoconnect mode and the server picked for autoconnect. The three mode flags write the
 * Autoconnect setting as byte 0, 1 or 2 through ChangeSettingsMessage and, for modes 1 and 2,
 * choose a server through ServersService. UpdateServers rebuilds the Servers collection from
 * ServersSource by filtering and then sorting. It runs from the constructor, from debounced search
 * edits, from the filter command, when the modal opens and when servers are reported as reloaded.
 * Messenger handlers re-read settings on navigation and roll back a failed SystemLaunch change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace beltetro.ellaLin.ViewModels.SettingsPage.VpnProxySettings
{
    public class AutomationViewModel : ObservableObject
    {
        public AutomationViewModel()
        {
            Servers = new ObservableCollection<Models.Server.BaseServer>();
            // Registrations pair each message type with a private handler; the weak-reference
            // messenger holds this instance weakly, so no explicit unregistration is done here.
            WeakReferenceMessenger.Default.Register<ServersLoadedMessage>(this, OnServersLoaded);
            WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnSettingsChanged);
            WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);
            // Backing fields are assigned directly, bypassing the setters, so loading stored
            // values does not send ChangeSettingsMessage back for them.
            _minimizeOnConnectChecked = SettingsProvider.Instance.GetSetting("MinimizeOnConnect", false);
            _systemLaunchChecked = SettingsProvider.Instance.GetSetting("SystemLaunch", false);
            OpenServersModalCommand = new AsyncRelayCommand(OpenServersModalExecuteAsync);
            FilterCommand = new RelayCommand(FilterExecute);
            SelectServerCommand = new RelayCommand<Server>(SelectServerExecute);
            // A missing setting falls back to 0. The setters below send 0 for never, 1 for optimal
            // and 2 for selected.
            AutoconnectMode autoconnect = (AutoconnectMode)(SettingsProvider.Instance.TryGetSetting("Autoconnect", out byte value) ? value : 0);
            // Goes through the property setters, so the active mode re-sends its Autoconnect
            // value, and for optimal or selected it re-selects an autoconnect server during
            // construction.
            UpdateAutoConnect(autoconnect);
            UpdateServers();
        }

        private bool _isNeverChecked;
        private bool _isOptimalChecked;
        private bool _isSelectedChecked;
        private string _selectedServerName = string.Empty;
        private string _searchText = string.Empty;
        private bool _systemLaunchChecked;
        private bool _minimizeOnConnectChecked;
        private bool _isSearchMode;
        private SortOrder _sortOrder;
        private ServersListSortType _sortType;
        /// <summary>
        /// Used only by SearchText to defer UpdateServers while the text is being edited.
        /// </summary>
        private readonly Core.Providers.Debouncer _debouncer = new(300);

        public ObservableCollection<BaseServer> Servers { get; }
        public IRelayCommand OpenServersModalCommand { get; private set; }
        public IRelayCommand FilterCommand { get; }
        public IRelayCommand SelectServerCommand { get; }

        public bool SystemLaunchChecked
        {
            get => _systemLaunchChecked; set
            {
                // SetProperty returns false when the value is unchanged, so a setting message is
                // sent only on a real change.
                if (SetProperty(ref _systemLaunchChecked, value))
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("SystemLaunch", value));
            }
        }
        public bool MinimizeOnConnectChecked
        {
            get => _minimizeOnConnectChecked;
            set
            {
                if (SetProperty(ref _minimizeOnConnectChecked, value))
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("MinimizeOnConnect", value));
            }
        }
        public bool IsNeverChecked
        {
            get => _isNeverChecked;
            set
            {
                // Only the change to true has side effects; turning the flag off just updates the
                // field.
                if (SetProperty(ref _isNeverChecked, value) && value)
                {
                    SelectedServerName = string.Empty;
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Autoconnect", (byte)0));
                }
            }
        }
        public bool IsSearchMode
        {
            get => _isSearchMode;
            set => SetProperty(ref _isSearchMode, value);
        }
        public bool IsOptimalChecked
        {
            get => _isOptimalChecked;
            set
            {
                if (SetProperty(ref _isOptimalChecked, value) && value)
                {
                    // The optimal server is fetched first and passed as-is to
                    // SelectAutoConnectServer; the displayed name is cleared because this mode
                    // shows no specific server.
                    Server fastestServer = ServiceLocator.ServersService.GetCurrentOptimalServer();
                    SelectedServerName = string.Empty;
                    ServiceLocator.ServersService.SelectAutoConnectServer(fastestServer);
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Autoconnect", (byte)1));
                }
            }
        }
        public bool IsSelectedChecked
        {
            get => _isSelectedChecked;
            set
            {
                if (SetProperty(ref _isSelectedChecked, value) && value)
                {
                    // Keeps the saved server when one exists; otherwise picks the first server of
                    // the first group as a default, which is null when the source is empty or the
                    // first group has no servers.
                    bool hasSaved = SettingsProvider.Instance.TryGetSetting("AutomationSelectedServerId", out int savedId) && savedId != -1;
                    Server server = hasSaved
                        ? ServiceLocator.ServersService.ServersSource.Where(g => g.Servers != null).SelectMany(g => g.Servers).FirstOrDefault(s => s.Id == savedId)
                        : ServiceLocator.ServersService.ServersSource.FirstOrDefault()?.Servers?.FirstOrDefault();
                    // With a saved id that no longer matches any server, the current autoconnect
                    // server is left untouched. With no saved id (or -1), the default is selected
                    // even when it is null. Mode 2 is sent in both cases.
                    if (server != null || !hasSaved)
                        ServiceLocator.ServersService.SelectAutoConnectServer(server);
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Autoconnect", (byte)2));
                }
            }
        }
        public string SelectedServerName
        {
            get => _selectedServerName;
            set => SetProperty(ref _selectedServerName, value);
        }
        public SortOrder SortOrder
        {
            get => _sortOrder;
            set => SetProperty(ref _sortOrder, value);
        }
        public ServersListSortType SortType
        {
            get => _sortType;
            set => SetProperty(ref _sortType, value);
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

                // Each accepted change schedules a list rebuild through the debouncer instead of
                // filtering on every keystroke.
                if (SetProperty(ref _searchText, value))
                {
                    _debouncer.Debounce(UpdateServers);
                }
            }
        }

        /// <summary>
        /// Updates automatic connection based on the provided mode.
        /// </summary>
        /// <param name="mode">The autoconnect mode to set.</param>
        public void UpdateAutoConnect(AutoconnectMode mode)
        {
            // For a known mode exactly one flag becomes true, and only that setter runs its side
            // effects; the others are merely set to false. A mode matching none of the three
            // leaves all flags false with no message sent.
            IsNeverChecked = mode == AutoconnectMode.Off;
            IsOptimalChecked = mode == AutoconnectMode.FastestAvaliable;
            IsSelectedChecked = mode == AutoconnectMode.ByUser;
        }

        /// <summary>
        /// Opens the server selection modal.
        /// </summary>
        private async Task OpenServersModalExecuteAsync()
        {
            UpdateServers();
            // The list is rebuilt before the dialog opens, so it reflects the current search and
            // sort state.
            await DialogLocator.SelectServerDialog.ShowAsync();
        }

        /// <summary>
        /// Executes the filter command to toggle sorting order.
        /// </summary>
        private void FilterExecute()
        {
            // Cycles through three states: by country with no order, then by name ascending, then
            // by name descending, then back to country. For example, name descending becomes name
            // with order None, and the check below turns that into country with order None.
            if (SortType == ServersListSortType.ByServerCountry)
            {
                SortOrder = SortOrder.Ascending;
                SortType = ServersListSortType.ByServerName;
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

            if (SortOrder == SortOrder.None && SortType == ServersListSortType.ByServerName)
            {
                SortType = ServersListSortType.ByServerCountry;
            }

            UpdateServers();
        }

        /// <summary>
        /// Updates the list of servers based on search and filter criteria.
        /// </summary>
        private void UpdateServers()
        {
            // The search-mode flag tests for whitespace, while the filter receives the trimmed
            // text. So "  " counts as no search and is filtered as an empty string.
            bool isSearch = !string.IsNullOrWhiteSpace(SearchText);
            // Filtering and sorting run on the calling thread; only the collection and property
            // updates are marshalled below.
            List<BaseServer> filtered = ProviderLocator.ServersProvider.FilterCountryServers(ServiceLocator.ServersService.ServersSource, SearchText.Trim());
            List<BaseServer> sortedServers = ProviderLocator.ServersProvider.SortCountryServers(filtered, SortOrder, SortType);
            AutoconnectMode autoConnectMode = (AutoconnectMode)SettingsProvider.Instance.GetSetting("Autoconnect", (byte)0);

            // The returned task is discarded, so UpdateServers returns before Servers has been
            // refreshed.
            _ = ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                IsSearchMode = isSearch;
                Servers.Clear();
                foreach (BaseServer server in sortedServers)
                {
                    Servers.Add(server);
                }

                // The displayed name is refreshed only in the selected-server mode; in other modes
                // SelectedServerName keeps its current value.
                if (autoConnectMode == AutoconnectMode.ByUser)
                {
                    int automationServerId = SettingsProvider.Instance.GetSetting<int>("AutomationSelectedServerId");
                    // Finds the first country group whose servers include the saved id, and shows
                    // the first server of that group. If the search has filtered that group out,
                    // nothing is found and the name becomes empty.
                    Server currentVpnServer = sortedServers.OfType<CountryServer>().FirstOrDefault(cs => cs.Servers?.Any(s => s.Id == automationServerId) == true)?.Servers?.FirstOrDefault();
                    // Commas in the name are shown as a middle dot, e.g. "A,B" becomes "A · B".
                    SelectedServerName = currentVpnServer?.Name?.Replace(",", " ·") ?? string.Empty;
                }
            });
        }

        /// <summary>
        /// Executes server selection.
        /// </summary>
        /// <param name="server">Selected server.</param>
        private void SelectServerExecute(Server server)
        {
            ServiceLocator.ServersService.SelectAutoConnectServer(server);
            SelectedServerName = server?.Name?.Replace(",", " ·") ?? string.Empty;
            // Clearing a non-empty search schedules another debounced rebuild so the full list
            // returns next time.
            SearchText = string.Empty;
            // The dismiss task is not awaited.
            _ = DialogLocator.SelectServerDialog.Dismiss();
        }

        /// <summary>
        /// Handles servers loaded message.
        /// </summary>
        /// <param name="recipient">Message recipient.</param>
        /// <param name="message">Servers loaded message.</param>
        private void OnServersLoaded(object recipient, ServersLoadedMessage message)
        {
            // Reloads that are not marked as updates are ignored. The immediate Clear empties the
            // list before the marshalled rebuild fills it again.
            if (message.IsUpdated)
            {
                Servers.Clear();
                UpdateServers();
            }
        }

        /// <summary>
        /// Handles navigation to this page: refresh UI from current settings.
        /// </summary>
        /// <param name="recipient">Message recipient.</param>
        /// <param name="message">Navigated message.</param>
        private void OnNavigated(object recipient, NavigatedMessage message)
        {
            if (message.Page == PagesEnum.Automation)
            {
                // Assigning through the setters means a value that differs from the current field
                // is sent back out as a ChangeSettingsMessage.
                SystemLaunchChecked = SettingsProvider.Instance.GetSetting("SystemLaunch", false);
                MinimizeOnConnectChecked = SettingsProvider.Instance.GetSetting("MinimizeOnConnect", false);
            }
        }

        private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
        {
            // On a reported SystemLaunch error, the value carried by the message is written
            // through SetProperty on the field. This bypasses the public setter, so the UI is
            // notified without sending another ChangeSettingsMessage.
            if (message.Key == "SystemLaunch" && message.WithError && message.Value is bool value)
                SetProperty(ref _systemLaunchChecked, value, nameof(SystemLaunchChecked));
        }
    }
}
