/*
 * Backs a speed-test screen that keeps a master list of servers and mirrors it into a UI-bound
 * collection. Users can sort it, test one server, test every server in turn, or clear results.
 * Server lists come from the servers service at construction and later from ServersLoadedMessage;
 * UpdateServers merges them by a stable key so earlier measurements survive. A test-all run walks
 * servers in ascending location order on a background task, calling TestServerAsync for each. A
 * shared CancellationTokenSource, SpeedtestState and _testedServersCount coordinate stop and
 * resume between the command handler and that task. Auth-change messages clear the lists, and a
 * network identifier that differs from the one captured at start raises a dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using VpnManager.Abstracts.Entities;
using WinForms = System.Windows.Forms;

namespace beltetro.ellaLin.ViewModels
{
    public class SpeedtestViewModel : ObservableObject
    {
        #region Constants
        /// <summary>
        /// Value passed to SetHover while a server is being tested; PingIdleState is passed once
        /// its test ends, fails or is cleared.
        /// </summary>
        private const int PingHoverState = 2;
        private const int PingIdleState = 0;
        #endregion

        #region Private Fields
        /// <summary>
        /// Starts at the enum default, None; after any SortExecute call it holds Ascending or
        /// Descending.
        /// </summary>
        private WinForms.SortOrder _sortOrder;
        private SpeedtestSortType _sortType;
        private SpeedtestState _speedtestState;
        /// <summary>
        /// Shared by the test-all task, single-server tests and ClearAll. Cancelling it stops a
        /// run, and a new source is created for each start or resume.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Counts the servers a test-all pass has processed. It is compared with the pass's list
        /// size to decide whether the run finished and the state can return to Idle.
        /// </summary>
        private int _testedServersCount;
        /// <summary>
        /// Network identifier captured only when a run starts from Idle, so a resumed run still
        /// compares against the original network.
        /// </summary>
        private string _initialWifiSsid = string.Empty;
        /// <summary>
        /// Every network-change dialog goes through this instance, configured with a 1500 ms
        /// interval.
        /// </summary>
        private Debouncer _debouncer = new(TimeSpan.FromMilliseconds(1500));
        #endregion

        #region Collections
        /// <summary>
        /// Полный список всех серверов.
        /// </summary>
        public List<ServersPingModel> Servers { get; } = [];

        /// <summary>
        /// Список серверов, отображаемый в пользовательском интерфейсе.
        /// Обёрнут в ObservableCollection для автоматического обновления привязок WPF.
        /// </summary>
        public ObservableCollection<ServersPingModel> DisplayedServers { get; } = [];

        /// <summary>
        /// Варианты фильтров для отображения кнопок.
        /// </summary>
        public ObservableCollection<ObservableString<FilterEnum>> PingFilterOptions { get; } =
        [
            new(() => Application.Current.TryFindResource("Alphabetic").ToString() ?? string.Empty, null)
            {
                // AdditionalData carries the filter value, while the label comes from a lambda
                // that looks up an application resource by key.
                AdditionalData = FilterEnum.Alphabetical,
            },
            new(() => Application.Current.TryFindResource("LowPing").ToString() ?? string.Empty, null)
            {
                AdditionalData = FilterEnum.FastPing
            },
            new(() => Application.Current.TryFindResource("HighDownloadSpeed").ToString() ?? string.Empty, null)
            {
                AdditionalData = FilterEnum.TopSpeed
            },
        ];
        #endregion

        #region Constructors
        /// <summary>
        /// Конструктор ViewModel экрана Speedtest.
        /// </summary>
        public SpeedtestViewModel()
        {
            // Seeds the list from the current source before any message handler is registered, so
            // the screen has servers even if no ServersLoadedMessage arrives later.
            UpdateServers(ServiceLocator.ServersService.ServersSource);

            SortCommand = new RelayCommand<SpeedtestSortType>(SortExecute);
            TestAllCommand = new AsyncRelayCommand(TestAllExecuteAsync);
            ClearAllCommand = new AsyncRelayCommand(ClearAllExecuteAsync);
            TestServerCommand = new AsyncRelayCommand<ServersPingModel>(TestServerExecuteAsync);

            // The weak-reference messenger holds recipients weakly, so this view model can be
            // collected without explicit unregistration.
            WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
            WeakReferenceMessenger.Default.Register<ServersLoadedMessage>(this, OnServersLoaded);
            WeakReferenceMessenger.Default.Register<NetworkIdentifierChangedMessage>(this, OnNetworkIdChanged);
        }
        #endregion

        #region Commands
        /// <summary>
        /// Bound by the view; TestAllCommand toggles start, stop and resume through SpeedtestState.
        /// </summary>
        public IRelayCommand SortCommand { get; }
        public IRelayCommand TestAllCommand { get; }
        public IRelayCommand ClearAllCommand { get; }
        public IRelayCommand TestServerCommand { get; }
        #endregion

        #region Properties
        /// <summary>
        /// Тип сортировки списка серверов.
        /// </summary>
        public SpeedtestSortType SortType
        {
            get { return _sortType; }
            set { SetProperty(ref _sortType, value); }
        }

        /// <summary>
        /// Порядок сортировки списка серверов.
        /// </summary>
        public WinForms.SortOrder SortOrder
        {
            get { return _sortOrder; }
            set { SetProperty(ref _sortOrder, value); }
        }

        /// <summary>
        /// Текущее состояние сканирования серверов.
        /// </summary>
        public SpeedtestState SpeedtestState
        {
            get { return _speedtestState; }
            // SetProperty raises PropertyChanged only when the value actually changes.
            set { SetProperty(ref _speedtestState, value); }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Обновляет список отображаемых серверов на основе отсортированного списка.
        /// </summary>
        /// <param name="sortedServers">Отсортированный список серверов без дублей</param>
        public void UpdateDisplayedServers(List<ServersPingModel> sortedServers)
        {
            // Rebuilds the whole collection, so each Add raises its own change notification and
            // the previous order is discarded.
            DisplayedServers.Clear();
            foreach (ServersPingModel server in sortedServers)
            {
                DisplayedServers.Add(server);
            }
        }

        /// <summary>
        /// Сортирует список серверов по геолокации.
        /// </summary>
        public List<ServersPingModel> GetSortedServersByLocation(WinForms.SortOrder sortOrder)
        {
            IEnumerable<(ServersPingModel Server, string Country, string City, string CodeLetters, int CodeNumber)> queryBase = Servers.Select(s =>
            {
                // Splits only at the first comma, so further commas stay part of the city text.
                string[] server = s.Name.Split(',', 2);
                string country = server[0].Trim();

                // Splits the remainder into city, optional letters and trailing digits. For
                // "Germany, Frankfurt DE12" the result is country "Germany", city "Frankfurt",
                // letters "DE", number 12. For "Germany, Berlin" the optional group fails, so the
                // city is "Berlin" and no code is found. A name with no comma yields an empty
                // city.
                Match match = Regex.Match(server.Length > 1 ? server[1].Trim() : "", @"^(.*?)(?:\s+([A-ZА-Яа-яa-zа-я]*)(\d+))?$");

                string city = match.Groups[1].Value.Trim();
                string codeLetters = match.Groups[2].Success ? match.Groups[2].Value.Trim() : "";
                // A missing number becomes int.MaxValue, so in ascending order numbered servers of
                // a city come before unnumbered ones. Numbers compare as integers, so "Paris 2"
                // precedes "Paris 10".
                int codeNumber = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : int.MaxValue;
                return (Server: s, Country: country, City: city, CodeLetters: codeLetters, CodeNumber: codeNumber);
            });

            // Every key level follows the same direction, so Descending reverses country, city,
            // letters and number together.
            IOrderedEnumerable<(ServersPingModel Server, string Country, string City, string CodeLetters, int CodeNumber)> queryOrdered =
                sortOrder == WinForms.SortOrder.Ascending
                    ? queryBase.OrderBy(x => x.Country)
                    : queryBase.OrderByDescending(x => x.Country);

            queryOrdered = sortOrder == WinForms.SortOrder.Ascending
                    ? queryOrdered.ThenBy(x => x.City)
                    : queryOrdered.ThenByDescending(x => x.City);

            queryOrdered = sortOrder == WinForms.SortOrder.Ascending
                    ? queryOrdered.ThenBy(x => x.CodeLetters)
                    : queryOrdered.ThenByDescending(x => x.CodeLetters);

            queryOrdered = sortOrder == WinForms.SortOrder.Ascending
                    ? queryOrdered.ThenBy(x => x.CodeNumber)
                    : queryOrdered.ThenByDescending(x => x.CodeNumber);

            // Always sorts the full Servers list, not the currently displayed subset.
            return queryOrdered.Select(x => x.Server).ToList();
        }

        /// <summary>
        /// Сортирует список серверов в зависимости от выбранного типа сортировки.
        /// </summary>
        private void SortExecute(SpeedtestSortType sortType)
        {
            // The old order is kept because SortOrder is overwritten below before the toggle
            // decision.
            WinForms.SortOrder currentOrder = SortOrder;
            // SetProperty notifies only on change, so this intermediate None forces a notification
            // even when the final order equals the previous one. An example is Ascending being
            // kept when the sort type changes.
            SortOrder = WinForms.SortOrder.None;

            // A new sort type always starts Ascending. Clicking the same type again flips
            // Ascending to Descending, and Descending or None back to Ascending.
            if (sortType != SortType)
            {
                SortOrder = WinForms.SortOrder.Ascending;
            }
            else
            {
                switch (currentOrder)
                {
                    case WinForms.SortOrder.Ascending:
                        SortOrder = WinForms.SortOrder.Descending;
                        break;
                    default:
                        SortOrder = WinForms.SortOrder.Ascending;
                        break;
                }
            }

            // Assigned only after the comparison above, which must see the previous type.
            SortType = sortType;

            switch (SortType)
            {
                case SpeedtestSortType.Location:
                {
                    List<ServersPingModel> sortedServers = GetSortedServersByLocation(SortOrder);
                    UpdateDisplayedServers(sortedServers);
                    break;
                }
                case SpeedtestSortType.MinPing:
                {
                    // OrderBy is stable, so servers with equal values keep their order from
                    // Servers.
                    List<ServersPingModel> sortedServers = SortOrder == WinForms.SortOrder.Ascending
                        ? Servers.OrderBy(s => s.MinMs).ToList()
                        : Servers.OrderByDescending(s => s.MinMs).ToList();
                    UpdateDisplayedServers(sortedServers);
                    break;
                }
                case SpeedtestSortType.AvgPing:
                {
                    List<ServersPingModel> sortedServers = SortOrder == WinForms.SortOrder.Ascending
                        ? Servers.OrderBy(s => s.AvgMs).ToList()
                        : Servers.OrderByDescending(s => s.AvgMs).ToList();
                    UpdateDisplayedServers(sortedServers);
                    break;
                }
                case SpeedtestSortType.MaxPing:
                {
                    List<ServersPingModel> sortedServers = SortOrder == WinForms.SortOrder.Ascending
                        ? Servers.OrderBy(s => s.MaxMs).ToList()
                        : Servers.OrderByDescending(s => s.MaxMs).ToList();
                    UpdateDisplayedServers(sortedServers);
                    break;
                }
                case SpeedtestSortType.Speed:
                {
                    List<ServersPingModel> sortedServers = SortOrder == WinForms.SortOrder.Ascending
                        ? Servers.OrderBy(s => s.Mbps).ToList()
                        : Servers.OrderByDescending(s => s.Mbps).ToList();
                    UpdateDisplayedServers(sortedServers);
                    break;
                }
            }
        }

        /// <summary>
        /// Обработчик изменения состояния аутентификации.
        /// При выходе из авторизованного состояния очищает все списки серверов.
        /// </summary>
        /// <param name="recipient">Получатель (ViewModel)</param>
        /// <param name="message">Сообщение об изменении состояния</param>
        private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
        {
            // Any state other than AUTHORIZED empties both lists. DisplayedServers is bound to the
            // UI, so the clearing runs through the synchronization context provider.
            if (message.CurrentState == AuthState.AUTHORIZED)
            {
                return;
            }

            _ = ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                Servers.Clear();
                DisplayedServers.Clear();
            });
        }

        /// <summary>
        /// Возвращает стабильный ключ сервера: приоритет у Id (если есть), иначе
        /// используется комбинация CountryCode + NameEn + NameRu, без учета регистра.
        /// </summary>
        private static string GetServerKey(Server server)
        {
            // A non-empty Id wins and is used as-is without lowercasing. Otherwise the parts are
            // joined and lowercased, so CountryCode "DE", NameEn "Frankfurt" and NameRu null give
            // "de|frankfurt|".
            string serverId = server.Id?.ToString() ?? string.Empty;
            if (!string.IsNullOrEmpty(serverId))
            {
                return serverId;
            }

            string countryCode = server.CountryCode ?? string.Empty;
            string nameEn = server.NameEn ?? string.Empty;
            string nameRu = server.NameRu ?? string.Empty;
            return $"{countryCode}|{nameEn}|{nameRu}".ToLowerInvariant();
        }

        /// <summary>
        /// Обновляет список серверов с объединением новых данных и сохранением текущих результатов.
        /// </summary>
        private void UpdateServers(List<CountryServer> servers)
        {
            if (servers is null)
            {
                return;
            }

            // Each server is paired with its parent country so the country's icon can be copied
            // onto new entries.
            List<(CountryServer country, Server server)> allServers = servers
                .SelectMany(country => country.Servers.Select(s => (country, server: s)))
                .ToList();

            // Incoming servers that share a key collapse to the first occurrence.
            Dictionary<string, (CountryServer country, Server server)> incomingByKey = allServers
                .GroupBy(x => GetServerKey(x.server))
                .ToDictionary(g => g.Key, g => g.First());

            // Entries without a SourceServer get no key, so this merge never removes them.
            // ToDictionary throws if two entries share a key; the adds below insert only keys not
            // already present.
            Dictionary<string, ServersPingModel> existingByKey = Servers
                .Where(spm => spm.SourceServer is not null)
                .ToDictionary(spm => GetServerKey(spm.SourceServer!), spm => spm);

            // Keys present on both sides are left untouched, so existing models keep their
            // measured values and their original SourceServer.
            List<string> toAdd = incomingByKey.Keys.Except(existingByKey.Keys).ToList();
            List<string> toRemoveKeys = existingByKey.Keys.Except(incomingByKey.Keys).ToList();

            // New entries start with the ping figures carried by the source server and a speed of
            // 0.
            List<ServersPingModel> serversToAdd = toAdd
                .Select(key => incomingByKey[key])
                .Select(item => new ServersPingModel
                {
                    IconPath = item.country.IconPath,
                    NameRu = item.server.NameRu ?? string.Empty,
                    NameEn = item.server.NameEn ?? string.Empty,
                    MinMs = item.server.MinPing,
                    AvgMs = item.server.AvgPing,
                    MaxMs = item.server.MaxPing,
                    Mbps = 0,
                    SourceServer = item.server,
                })
                .ToList();

            // Servers changes on the calling thread, while DisplayedServers changes are dispatched
            // to the synchronization context.
            foreach (ServersPingModel serverToAdd in serversToAdd)
            {
                Servers.Add(serverToAdd);
            }

            foreach (string key in toRemoveKeys)
            {
                if (existingByKey.TryGetValue(key, out ServersPingModel? val))
                {
                    _ = Servers.Remove(val);
                }
            }

            _ = ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                foreach (string key in toRemoveKeys)
                {
                    if (existingByKey.TryGetValue(key, out ServersPingModel? val))
                    {
                        _ = DisplayedServers.Remove(val);
                    }
                }

                // New servers are appended to the end of the displayed list regardless of the
                // current sort.
                foreach (ServersPingModel serverToAdd in serversToAdd)
                {
                    DisplayedServers.Add(serverToAdd);
                }
            });
        }

        /// <summary>
        /// Обработчик загрузки новых серверов.
        /// Добавляет новые серверы в Servers и DisplayedServers, сохраняя существующие результаты.
        /// </summary>
        private void OnServersLoaded(object recipient, ServersLoadedMessage message)
        {
            // The same merge runs here as at construction, so repeated loads only add and remove
            // differences.
            UpdateServers(message.Servers);
        }

        /// <summary>
        /// Запускает процесс тестирования всех серверов.
        /// </summary>
        /// <remarks>
        /// При первом запуске — старт теста. При активном тесте — остановка. При остановленном тесте — продолжение с непроверенных серверов.
        /// </remarks>
        private async Task TestAllExecuteAsync()
        {
            // A three-state toggle: Idle starts a full run, Running asks it to stop, and Finishing
            // resumes it with the servers not yet completed.
            switch (SpeedtestState)
            {
                case SpeedtestState.Idle:
                    SpeedtestState = SpeedtestState.Running;
                    _cancellationTokenSource = new CancellationTokenSource();
                    _initialWifiSsid = ProviderLocator.NetworkProvider.GetCurrentNetworkIdentifier();
                    // Reset before the background task starts, because the task compares the count
                    // against Servers.Count when it ends.
                    _testedServersCount = 0;

                    // Fire-and-forget: the command returns at once while testing continues on a
                    // thread-pool task.
                    _ = Task.Run(async () =>
                    {
                        // Test order is always ascending by location, independent of the sort
                        // chosen in the view.
                        List<ServersPingModel> needToTest = GetSortedServersByLocation(WinForms.SortOrder.Ascending);
                        await TestAllServersAsync(needToTest, _cancellationTokenSource.Token);

                        // A run that stopped early keeps the count and stays in its current state,
                        // normally Finishing. Only a run that processed as many servers as Servers
                        // now holds returns to Idle.
                        if (_testedServersCount != Servers.Count)
                        {
                            return;
                        }

                        _testedServersCount = 0;
                        _ = ProviderLocator.SynchronizationContextProvider.Run(() =>
                        {
                            // Cancelling the finished source makes TestServerExecuteAsync create a
                            // fresh one for the next single-server test.
                            _cancellationTokenSource.Cancel();
                            SpeedtestState = SpeedtestState.Idle;
                        });
                    });
                    break;

                case SpeedtestState.Running:
                    // Cancellation is observed by TestAllServersAsync before the next server, and
                    // by the running test through its token.
                    SpeedtestState = SpeedtestState.Finishing;
                    _cancellationTokenSource?.Cancel();

                    // После отмены операции можно проверить, не поменялся ли SSID
                    string currentWifi = ProviderLocator.NetworkProvider.GetCurrentNetworkIdentifier();
                    // If the network changed since the run began, the state goes straight to Idle.
                    // The next click then starts a fresh full run instead of resuming.
                    if (!_initialWifiSsid.Equals(currentWifi, StringComparison.Ordinal))
                    {
                        SpeedtestState = SpeedtestState.Idle;
                    }
                    break;

                case SpeedtestState.Finishing:
                    SpeedtestState = SpeedtestState.Running;
                    _ = Task.Run(async () =>
                    {
                        // Cancels whatever still uses the old source, including a single-server
                        // test, before replacing it.
                        _cancellationTokenSource?.Cancel();
                        _cancellationTokenSource = new CancellationTokenSource();

                        // A resume tests only servers whose IsCompleted flag is false, still in
                        // ascending location order.
                        List<ServersPingModel> needToTest = GetSortedServersByLocation(WinForms.SortOrder.Ascending)
                            .Where(s => !s.IsCompleted).ToList();

                        _testedServersCount = 0;
                        await TestAllServersAsync(needToTest, _cancellationTokenSource.Token);

                        // Here completion is measured against the filtered list, not against
                        // Servers.
                        if (_testedServersCount != needToTest.Count)
                        {
                            return;
                        }

                        _testedServersCount = 0;
                        _ = ProviderLocator.SynchronizationContextProvider.Run(() =>
                        {
                            _cancellationTokenSource?.Cancel();
                            SpeedtestState = SpeedtestState.Idle;
                        });
                    });
                    break;
            }
        }

        /// <summary>
        /// Tests the servers one at a time and adds one to _testedServersCount after each attempt,
        /// whatever the result. Cancellation is checked before each server. If the last attempt
        /// succeeded, the loop stops with the count unchanged. Otherwise the count is reduced by
        /// one, so a failed, likely interrupted, last server is not counted. Example: cancel during
        /// the third of five servers, the third returns false, and the count goes 3 → 2.
        /// </summary>
        private async Task TestAllServersAsync(List<ServersPingModel> needToTest, CancellationToken cancellationToken)
        {
            bool isTestedPreviousServer = false;
            foreach (ServersPingModel serversPingModel in needToTest)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    if (isTestedPreviousServer)
                    {
                        break;
                    }

                    _testedServersCount--;
                    return;
                }

                // TestServerAsync catches its own failures, so cancellation is normally seen
                // through the token check above rather than as an exception.
                isTestedPreviousServer = await TestServerAsync(serversPingModel, cancellationToken);
                _testedServersCount++;
            }
        }

        /// <summary>
        /// Тестирование выбранного сервера: пинг и замер скорости загрузки.
        /// </summary>
        /// <param name="model">Модель сервера для тестирования</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns><c>true</c>, если сервер успешно пропингован, иначе <c>false</c>.</returns>
        private async Task<bool> TestServerAsync(ServersPingModel model, CancellationToken cancellationToken)
        {
            // A model without a source server returns false without any hover or flag changes.
            if (model.SourceServer is null)
            {
                return false;
            }

            bool isSuccess = false;

            try
            {
                model.SetHover(PingHoverState);
                // Target time of day five seconds from now; DelayCheckingAsync waits until then,
                // so each check stays visible for about five seconds.
                TimeSpan minCheckingTime = DateTimeOffset.UtcNow.AddSeconds(5).TimeOfDay;

                try
                {
                    model.IsChecking = true;
                    // Exceptions from the ping, including cancellation, are swallowed and treated
                    // as a failed ping.
                    isSuccess = await ProviderLocator.PingProvider.TryPingServerAsync(model.SourceServer, VpnProtocol.TCP, cancellationToken);
                }
                catch
                {
                }

                // A failed ping still waits out the minimum time but leaves IsCompleted and the
                // earlier figures unchanged.
                if (!isSuccess)
                {
                    await DelayCheckingAsync(minCheckingTime, cancellationToken);
                    model.SetHover(PingIdleState);
                    return isSuccess;
                }

                // Ping figures are read back from the source server object after a successful
                // ping.
                model.MaxMs = model.SourceServer.MaxPing;
                model.MinMs = model.SourceServer.MinPing;
                model.AvgMs = model.SourceServer.AvgPing;

                // Reads 5 × 1024 × 1024 = 5,242,880 bytes to measure download speed.
                double mbps =
                    await ProviderLocator.PingProvider.GetDownloadSpeedMbpsAsync(
                        model.SourceServer,
                        cancellationToken,
                        bytesToRead: 5 * 1024 * 1024);

                await DelayCheckingAsync(minCheckingTime, cancellationToken);

                // Rounded to one decimal place, for example 87.46 becomes 87.5.
                model.Mbps = Math.Round(mbps, 1);
                model.SetHover(PingIdleState);
                model.IsCompleted = true;
            }
            catch (Exception ex)
            {
                // Reached on exceptions from the speed test or the delay, such as cancellation. A
                // server completed by an earlier run therefore returns true while its flag is
                // reset to false, which makes TestAllServersAsync break instead of adjusting its
                // count.
                isSuccess = model.IsCompleted;
                model.SetHover(PingIdleState);
                model.IsCompleted = false;
                ServiceLocator.Logger.LogError($"Error testing server {model.SourceServer}. Message: {ex.Message}");
            }
            finally
            {
                // Runs on every path, including the early return after a failed ping.
                model.IsChecking = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// Обработчик изменения сетевого идентификатора (Wi-Fi SSID).
        /// </summary>
        private void OnNetworkIdChanged(object recipient, NetworkIdentifierChangedMessage message)
        {
            // Network changes matter only while a run is Running or Finishing.
            if (SpeedtestState == SpeedtestState.Idle)
            {
                return;
            }

            // Switching back to the network captured at start raises no dialog.
            if (_initialWifiSsid.Equals(message.NewNetworkId, StringComparison.Ordinal))
            {
                return;
            }

            _ = _debouncer.Debounce(ShowChangedNetworkDialog);
        }

        /// <summary>
        /// Показывает диалог смены сети.
        /// </summary>
        private void ShowChangedNetworkDialog()
        {
            // The test state is not changed here; an earlier click that moved to Finishing has
            // already cancelled the run.
            ServiceLocator.Logger.LogInformation("Network changed. Testing was stopped.");
            _ = ProviderLocator.SynchronizationContextProvider.Run(async () =>
            {
                CustomDialogResult result = await DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams
                {
                    Title = Application.Current.TryFindResource("AttentionString")?.ToString() ?? "Attention",
                    Description = Application.Current.TryFindResource("NetworkIdChangedString")?.ToString() ?? "Your network was changed. Would you like to start again?",
                    PrimaryButtonText = Application.Current.TryFindResource("YesString")?.ToString() ?? "Yes",
                    SecondaryButtonText = Application.Current.TryFindResource("NoString")?.ToString() ?? "No",
                });

                // An OK answer is only logged; this method does not start a new run.
                if (result.OperationResult == OperationResult.OK)
                {
                    ServiceLocator.Logger.LogInformation("Network changed. Testing starts again.");
                }
            });
        }

        /// <summary>
        /// Очищает результаты тестирования всех серверов.
        /// </summary>
        private async Task ClearAllExecuteAsync()
        {
            // Nothing is reset unless the user confirms with the primary button.
            CustomDialogResult result = await DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams
            {
                Title = Application.Current.TryFindResource("AttentionString")?.ToString() ?? "Attention",
                Description = Application.Current.TryFindResource("AwareToClearSpeedtestResultsString")?.ToString() ?? "Are you sure you want to clear all speed test results?",
                PrimaryButtonText = Application.Current.TryFindResource("YesString")?.ToString() ?? "Yes",
                SecondaryButtonText = Application.Current.TryFindResource("NoString")?.ToString() ?? "No",
            });

            if (result.OperationResult != OperationResult.OK)
            {
                return;
            }

            _testedServersCount = 0;
            // Iterates a snapshot copy, so changes to Servers during the loop do not break the
            // enumeration.
            foreach (ServersPingModel server in Servers.ToList())
            {
                server.MinMs = 0;
                server.MaxMs = 0;
                server.AvgMs = 0;
                server.Mbps = 0;
                server.IsCompleted = false;
                server.SetHover(PingIdleState);
            }

            // Cancels any active run, which stops at its next check. Setting Idle makes the next
            // TestAll start a full run from scratch.
            _cancellationTokenSource?.Cancel();
            SpeedtestState = SpeedtestState.Idle;
        }

        private async Task TestServerExecuteAsync(ServersPingModel serversPingModel)
        {
            if (serversPingModel is not null)
            {
                // An existing, uncancelled source is reused, so stopping a test-all run also
                // cancels a single-server test started during it. A new source is made only when
                // none exists or the current one is cancelled.
                if (_cancellationTokenSource?.Token.IsCancellationRequested ?? true)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                }

                await TestServerAsync(serversPingModel, _cancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Ждёт до заранее рассчитанного времени окончания проверки.
        /// Если время уже наступило или прошло — просто возвращает управление.
        /// </summary>
        /// <param name="finishCheckingTime">Время окончания проверки.</param>
        /// <param name="cancellationToken">Токен отмены для прерывания ожидания.</param>
        /// <returns>Задача ожидания.</returns>
        private async Task DelayCheckingAsync(TimeSpan finishCheckingTime, CancellationToken cancellationToken)
        {
            // Compares time-of-day values. With a target of 12:00:05 and a current time of
            // 12:00:02, the wait is 3 seconds.
            TimeSpan originalFinishTime = DateTimeOffset.UtcNow.TimeOfDay;
            if (originalFinishTime < finishCheckingTime)
            {
                TimeSpan delay = finishCheckingTime - originalFinishTime;
                // This checks the whole-seconds component of the remaining time, so a remainder of
                // 0.8 s has Seconds 0 and no wait happens.
                if (delay.Seconds > 0)
                {
                    // Throws on cancellation; TestServerAsync's outer catch handles it.
                    await Task.Delay(delay, cancellationToken);
                }
            }
        }
        #endregion
    }
}
