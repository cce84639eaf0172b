/*
 * Drives the settings area by mapping page keys to pages, confirmation modals, web links or window
 * resizes. Initialize must run first: it builds the key-to-page map, the navigation service and
 * the commands, and subscribes to two messages, and until then those members are null.
 * NavigateCommand passes a string through NavigateExecute into OnNavigate, which parses it
 * case-insensitively into PagesEnum and dispatches on the result. Confirming logout runs
 * LogoutExecuteAsync, which signs out, deletes matching files and broadcasts SignedOutMessage.
 * Incoming messages keep SelectedPage in step with navigation that starts elsewhere.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Providers;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Modals;
using beltetro.ellaLin.Pages;
using beltetro.ellaLin.Pages.SettingsPages;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.ViewModels.Modals;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.ViewModels.SettingsPage
{
    public class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Subscription is shown as selected until a navigation or a NavigatedMessage changes it.
        /// </summary>
        private PagesEnum _selectedPage = PagesEnum.Subscription;

        public NavigationService NavigationService { get; private set; } = null!;
        public Pages.SettingsPage? SettingsPage { get; set; }
        public IModalService ModalService { get; set; } = null!;
        public IRelayCommand NavigateCommand { get; private set; } = null!;
        public IRelayCommand CopyCodeToClipboardCommand { get; private set; } = null!;

        public PagesEnum SelectedPage { get => _selectedPage;
            set => SetProperty(ref _selectedPage, value); }
        /// <summary>
        /// Only each control's runtime type is used (see OnNavigate), so several keys that share a
        /// page type open the same kind of page; Downloads has no entry and is handled separately.
        /// </summary>
        private Dictionary<PagesEnum, UserControl> _viewFactories = null!;

        /// <summary>
        /// The parameter is cast to string, so a non-string argument throws; a null or unparseable
        /// key returns silently, and a numeric string such as "3" parses to that enum value. Only
        /// ResetSettings and Logout show a modal.
        /// </summary>
        private void ExecuteNavigateCommand(object parameter)
        {
            if (!Enum.TryParse((string)parameter, true, out PagesEnum pageEnum)) return;

            switch (pageEnum)
            {
                case PagesEnum.ResetSettings:
                    // Cancel is the primary button and confirmation the secondary; button texts
                    // come from application resources and are null when a key is missing.
                    ModalService.Show(
                        new StandardModalContext
                        {
                            Content = new GenericDangerContent("ResetSettingsTitle", string.Empty),
                            PrimaryButtonText = Application.Current.TryFindResource("CancelString") as string,
                            SecondaryButtonText = Application.Current.TryFindResource("ResetSettingsConfirm") as string,
                            PrimaryButtonCommand = new RelayCommand(() => ModalService.Close()),
                            SecondaryButtonCommand = new RelayCommand(() =>
                            {
                                // SetDefaultSettings(true) runs before Close, so the modal stays
                                // open until the reset returns.
                                AppServiceProvider.Provider.GetRequiredService<ISettingsService>().SetDefaultSettings(true);
                                ModalService.Close();
                            })
                        });
                    break;
                case PagesEnum.Logout:
                    // Unlike the reset modal, the confirm action here is LogoutCommand itself,
                    // which does not call ModalService.Close.
                    ModalService.Show(
                        new StandardModalContext
                        {
                            Content = new GenericDangerContent("LogoutConfirmationString", ""),
                            PrimaryButtonText = Application.Current.TryFindResource("CancelString") as string,
                            SecondaryButtonText = Application.Current.TryFindResource("LogoutString") as string,
                            PrimaryButtonCommand = new RelayCommand(() => ModalService.Close()),
                            SecondaryButtonCommand = LogoutCommand
                        });
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Calling this twice would register the same recipient again, which WeakReferenceMessenger
        /// rejects with an exception.
        /// </summary>
        public void Initialize()
        {
            _viewFactories = new Dictionary<PagesEnum, UserControl>
            {
                { PagesEnum.Subscription, new SubscriptionPage() },
                { PagesEnum.Tariffs, new TariffsPage() },
                { PagesEnum.GeneralSettings, new VPNSettingsPage() },
                { PagesEnum.AnotherDevice, new AnotherDevicePage() },
                { PagesEnum.Logs, new LogsPage() },
                { PagesEnum.Speedtest, new SpeedtestPage() },
                { PagesEnum.AppSettings, new AppSettingsPage() },
                { PagesEnum.DeveloperMode, new DeveloperModePage() },
                { PagesEnum.Support, new Test1() },
                { PagesEnum.FAQ, new TestPage2() },
                { PagesEnum.Agreement, new TestPage2() },
                { PagesEnum.RegionChange, new Test1() },
                { PagesEnum.ResetSettings, new TestPage2() },
                { PagesEnum.Logout, new Test1() }
            };
            NavigationService = new NavigationService();
            NavigateCommand = new RelayCommand<string>(NavigateExecute);
            LogoutCommand = new AsyncRelayCommand(LogoutExecuteAsync);
            CopyCodeToClipboardCommand = new RelayCommand(CopyCodeToClipboardExecute);

            // The messenger keeps only weak references, so these subscriptions do not keep the
            // view model alive.
            WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnChangedSettings);
            WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);
        }

        /// <summary>
        /// Order matters: modal and link keys return before any window resize, Downloads is checked
        /// before the map, and keys that parse but match none of these, such as Authorize, do
        /// nothing.
        /// </summary>
        private void OnNavigate(string viewKey)
        {
            if (Enum.TryParse(viewKey, true, out PagesEnum url))
            {
                switch (url)
                {
                    case PagesEnum.ResetSettings:
                    case PagesEnum.Logout:
                        ExecuteNavigateCommand(viewKey);
                        return;
                    case PagesEnum.Support:
                    case PagesEnum.FAQ:
                    case PagesEnum.Agreement:
                        // For example "faq" parses to FAQ and sends "{0}/faq/" to the URL provider
                        // with the placeholder left in; the switch only covers the three cases
                        // that reach it.
                        var uri = url
                            switch
                            {
                                PagesEnum.Support => "{0}/feedback/",
                                PagesEnum.FAQ => "{0}/faq/",
                                PagesEnum.Agreement => "{0}/docs/agreement/"
                            };
                        ProviderLocator.UrlProvider.NavigateTo(uri, true);
                        return;
                }
                // MainWindow may be absent or of another type, so the resize calls are
                // null-conditional.
                var appWindow = Application.Current.MainWindow as MainWindow;
                if (url == PagesEnum.Downloads)
                {
                    appWindow?.AnimateContentSize(900, 736);
                    // Downloads uses the separate Settings navigation service and pushes the
                    // onboarding page before the restore-codes modal; nothing happens if the
                    // factory returns null.
                    var navigationService = NavigationServiceFactory.Get(NavigationKeys.Settings);
                    navigationService?.NavigateTo<HostOnboardingPage>();
                    navigationService?.NavigateTo<RestoreCodesModal>();
                    return;
                }

                if (_viewFactories.TryGetValue(url, out var newView))
                {
                    appWindow?.AnimateContentSize(1030, 736);
                    // The key travels with the navigation, and SelectedPage is updated only after
                    // NavigateTo returns.
                    NavigationService.NavigateTo(newView.GetType(), null, true, url);
                    SelectedPage = url;
                }
            }
        }

        private void CopyCodeToClipboardExecute()
        {
            // Copies the stored "SelectedCode" setting, or an empty string when it is absent, then
            // sends an info notification with the "CopiedString" resource text.
            Clipboard.SetText(SettingsProvider.Instance.GetSetting<string>("SelectedCode", string.Empty));
            WeakReferenceMessenger.Default.Send(new ShowNotificationMessage(Application.Current.TryFindResource("CopiedString")?.ToString() ?? string.Empty, NotificationType.Info));
        }

        private void OnChangedSettings(object recipient, SettingsChangedMessage message)
        {
            // Acts only when the key matches ignoring case and the value is the boolean false; any
            // other value type is ignored. The developer page then opens through the normal
            // command path.
            if (message.Key.Equals("DeveloperModeLock", StringComparison.OrdinalIgnoreCase) &&
                message.Value is bool b && b == false)
                NavigateCommand?.Execute("DeveloperMode");
        }

        /// <summary>
        /// Only Subscription, Tariffs and GeneralSettings update SelectedPage; other pages leave it
        /// unchanged.
        /// </summary>
        private void OnNavigated(object recipient, NavigatedMessage message)
        {
            var page = message.Page;

            switch (page)
            {
                case PagesEnum.Subscription:
                case PagesEnum.Tariffs:
                case PagesEnum.GeneralSettings:
                    SelectedPage = message.Page;
                    break;
                // An Authorize navigation while Subscription is selected and the user is not
                // Authorized sends a request to show Tariffs on the root navigation key.
                case PagesEnum.Authorize when SelectedPage == PagesEnum.Subscription && ServiceLocator.AuthService.State != Models.Enums.AuthState.Authorized:
                    WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.Tariffs, NavigationKeys.Root, false));
                    break;
            }
        }

        private void NavigateExecute(string? page)
            => OnNavigate(page ?? string.Empty);

        /// <summary>
        /// Created in Initialize and used only as the logout modal's confirm command.
        /// </summary>
        private IRelayCommand? LogoutCommand { get; set; }

        /// <summary>
        /// Sign-out is awaited before any file is touched. The folder is searched without
        /// subdirectories; a missing folder or a failed delete throws, which stops the loop and
        /// skips SignedOutMessage.
        /// </summary>
        private async Task LogoutExecuteAsync()
        {
            await ServiceLocator.AuthService.SignOutAsync();

            foreach (var file in Directory.GetFiles(Models.Constants.Constants.AppDataVersionFolder))
                if (IsFileToDelete(file))
                    File.Delete(file);

            WeakReferenceMessenger.Default.Send(new SignedOutMessage());
        }

        /// <summary>
        /// Entries are matched as name suffixes, and "data" has no dot, so both "x.data" and
        /// "userdata" match.
        /// </summary>
        private static readonly HashSet<string> DeletableExtensions = new()
        {
            "data", ".ovpn", ".crt", ".key"
        };

        /// <summary>
        /// For example "client.OVPN" matches ".ovpn" because case is ignored.
        /// </summary>
        private bool IsFileToDelete(string filePath)
            => DeletableExtensions.Any(ext => filePath.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
    }
}
