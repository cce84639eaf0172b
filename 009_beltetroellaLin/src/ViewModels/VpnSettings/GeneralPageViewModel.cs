/*
 * Backs the VPN general settings page. The constructor resolves the modal and settings services
 * and creates both commands. Initialize fills fixed option lists for encryption and kill-switch
 * mode and subscribes to auth changes; a second call would duplicate the entries and the messenger
 * would reject the repeated registration. The selected items are not stored here: each getter
 * finds the list entry whose AdditionalData equals the value held by ISettingsService, and each
 * setter writes the enum back and raises change notification. Each entry gets a delegate that
 * reads its label from application resources, yielding an empty string when the key is missing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Providers;
using beltetro.ellaLin.Modals;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.ViewModels.Modals;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace beltetro.ellaLin.ViewModels.VpnSettings
{
    public class GeneralPageViewModel : ObservableObject
    {
        /// <summary>
        /// Resolved once in the constructor from the global service provider.
        /// </summary>
        private readonly IModalService _modalService;

        public GeneralPageViewModel()
        {
            _modalService = AppServiceProvider.Provider.GetRequiredService<IModalService>();
            SettingsService = AppServiceProvider.Provider.GetRequiredService<ISettingsService>();

            OpenprotocolModalCommand = new RelayCommand(OpenProtocolModal);
            ChangeProtocolCommand = new RelayCommand(ChangeProtocolExecute);
        }

        public ObservableCollection<ObservableString<Encryption>> EncryptionItems { get; } = new ObservableCollection<ObservableString<Encryption>>();
        public ObservableCollection<ObservableString<KillSwitchMode>> KillSwitchItems { get; } = new ObservableCollection<ObservableString<KillSwitchMode>>();
        public ISettingsService SettingsService { get; private set; }

        public IRelayCommand OpenprotocolModalCommand { get; private set; }
        public IRelayCommand ChangeProtocolCommand { get; }

        /// <summary>
        /// If no entry matches the stored encryption, the first entry (AES-256-CBC) is shown
        /// instead; before Initialize the list is empty and this returns null.
        /// </summary>
        public ObservableString<Encryption> SelectedEncryption { get => EncryptionItems.FirstOrDefault(i => i.AdditionalData == SettingsService.SelectedEncryption)
                                                                     ?? EncryptionItems.FirstOrDefault();
            // The setter dereferences value, so assigning null throws.
            set { SettingsService.SelectedEncryption = value.AdditionalData; OnPropertyChanged(); } }
        /// <summary>
        /// Unlike encryption there is no fallback, so a stored mode missing from the list yields
        /// null.
        /// </summary>
        public ObservableString<KillSwitchMode> SelectedKillSwitch { get => KillSwitchItems.FirstOrDefault(item => item.AdditionalData == SettingsService.KillSwitchMode);
            set { SettingsService.KillSwitchMode = value.AdditionalData; OnPropertyChanged(); } }

        public void Initialize()
        {
            InitializeEncryptionItems();
            InitializeKillSwitchItems();
            WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
        }

        /// <summary>
        /// Insertion order is display order: five entries, starting with AES-256-CBC and ending
        /// with BF-CBC.
        /// </summary>
        private void InitializeEncryptionItems()
        {
            EncryptionItems.Add(
                new ObservableString<Encryption>(() => Application.Current.TryFindResource("AES256CBC")?.ToString() ?? string.Empty)
                {
                    AdditionalData = Encryption.AES_256_CBC
                });
            EncryptionItems.Add(
                new ObservableString<Encryption>(() => Application.Current.TryFindResource("AES128CBC")?.ToString() ?? string.Empty)
                {
                    AdditionalData = Encryption.AES_128_CBC
                });
            EncryptionItems.Add(
                new ObservableString<Encryption>(() => Application.Current.TryFindResource("AES256GCM")?.ToString() ?? string.Empty)
                {
                    AdditionalData = Encryption.AES_256_GCM
                });
            EncryptionItems.Add(
                new ObservableString<Encryption>(() => Application.Current.TryFindResource("AES128GCM")?.ToString() ?? string.Empty)
                {
                    AdditionalData = Encryption.AES_128_GCM
                });
            EncryptionItems.Add(
                new ObservableString<Encryption>(() => Application.Current.TryFindResource("BFCBC")?.ToString() ?? string.Empty)
                {
                    AdditionalData = Encryption.BF_CBC
                });
        }

        /// <summary>
        /// Three modes are added in order: OnLaunch, OnConnect, Never.
        /// </summary>
        private void InitializeKillSwitchItems()
        {
            var onLaunchItem = new ObservableString<KillSwitchMode>(() => Application.Current.TryFindResource("KillswitchOnLaunch")?.ToString() ?? string.Empty)
            {
                AdditionalData = KillSwitchMode.OnLaunch
            };

            KillSwitchItems.Add(onLaunchItem);
            KillSwitchItems.Add(
                new ObservableString<KillSwitchMode>(() => Application.Current.TryFindResource("KillswitchOnConnect")?.ToString() ?? string.Empty)
                {
                    AdditionalData = KillSwitchMode.OnConnect
                });
            KillSwitchItems.Add(
                new ObservableString<KillSwitchMode>(() => Application.Current.TryFindResource("KillswitchNever")?.ToString() ?? string.Empty)
                {
                    AdditionalData = KillSwitchMode.Never
                });
        }

        /// <summary>
        /// Only a title and a hint body are set, so the modal has no button commands assigned here.
        /// </summary>
        private void OpenProtocolModal()
            => _modalService.Show(
                new StandardModalContext
                {
                    Title = Application.Current.TryFindResource("ProtocolHelpTitle") as string,
                    Content = new ProtocolHintContent()
                });

        private void ChangeProtocolExecute()
        {
            // Reads the stored "Protocol" byte, defaulting to 0, and casts it to VpnProtocol.
            var protocol = (VpnProtocol)SettingsProvider.Instance.GetSetting<byte>("Protocol", 0);
            // OpenVPN or Wireguard maps to index 2 and every other protocol maps to 0.
            var index = protocol is VpnProtocol.OpenVPN or VpnProtocol.Wireguard
                ? 2
                : 0;

            // The index is written to a different view model, the one exposed by ViewModelLocator,
            // not to this one.
            ViewModelLocator.GeneralViewModel.ProtocolSelectedIndex = (byte)index;
        }

        private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
        {
            // Only a change to Unauthenticated acts, and only when a Never entry exists.
            if (message.CurrentState == AuthState.Unauthenticated)
            {
                var offItem = KillSwitchItems.FirstOrDefault(item => item.AdditionalData == KillSwitchMode.Never);

                if (offItem is not null)
                    SelectedKillSwitch = offItem;
            }
        }
    }
}
