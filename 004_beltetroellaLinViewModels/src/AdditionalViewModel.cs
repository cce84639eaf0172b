/*
 * Holds the DNS server entry for an additional-settings screen and saves it. The text box value
 * starts from the stored "DnsServer" setting, or FallBackDns when that setting is absent. Each
 * edit re-validates the text and re-queries the save command. Saving writes the trimmed value to
 * the settings service and posts a success notification through the messenger. The value last
 * saved is kept so the command stays disabled until the text really differs from it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.Core.Services;

namespace beltetro.ellaLin.ViewModels
{
    /// <summary>
    /// Represents the model for the AdditionalViewModel, handling dynamic data.
    /// </summary>
    public class AdditionalViewModel : ObservableObject
    {
        #region Constants

        private const string FallBackDns = "1.1.1.1";

        #endregion

        #region Fields

        /// <summary>
        /// Trimmed value last written to settings. CanSaveDnsExecute compares against it, so
        /// re-saving an unchanged value is blocked.
        /// </summary>
        private string _savedDnsServer;
            
        #endregion

        #region Commands

        /// <summary>
        /// Gets the SaveDNS command.
        /// </summary>
        public IAsyncRelayCommand SaveDnsCommand { get; }

        #endregion

        #region Properties

        public string DnsServer
        {
            get => _dnsServer;
            set
            {
                // Validation runs only when the value actually changes. Blank or whitespace-only
                // text counts as valid, so clearing the box does not disable saving.
                if (SetProperty(ref _dnsServer, value))
                {
                    var trimmed = value?.Trim();
                    IsDnsValid = string.IsNullOrWhiteSpace(trimmed) || ValidationHelper.IsValidIpOrHostname(trimmed);
                    SaveDnsCommand.NotifyCanExecuteChanged();
                }
            }
        }

        public bool IsDnsValid
        {
            get => _isDnsValid;
            private set
            {
                if (SetProperty(ref _isDnsValid, value))
                    SaveDnsCommand.NotifyCanExecuteChanged();
            }
        }
        private bool _isDnsValid = true;

        /// <summary>
        /// Field initializers run before the constructor body, so this stored value is already in
        /// place when the constructor copies it to _savedDnsServer.
        /// </summary>
        private string _dnsServer = SettingsProvider.Instance.GetSetting("DnsServer", FallBackDns);
        #endregion

        #region Constructor

        public AdditionalViewModel()
        {
            // Starting the saved value equal to the loaded one makes CanSaveDnsExecute false until
            // the user edits the text.
            _savedDnsServer = DnsServer;

            SaveDnsCommand = new AsyncRelayCommand(SaveDnsExecuteAsync, CanSaveDnsExecute);
        }

        #endregion

        #region Command methods

        /// <summary>
        /// Both sides are trimmed before comparing, so a stored value of "host" and a typed "host "
        /// count as equal and cannot be saved.
        /// </summary>
        private bool CanSaveDnsExecute() => IsDnsValid && DnsServer?.Trim() != _savedDnsServer?.Trim();

        private async Task SaveDnsExecuteAsync()
        {
            var newDns = DnsServer?.Trim() ?? string.Empty;
            // This is updated before the final NotifyCanExecuteChanged, so the command disables
            // itself right after a successful save. A null entry is stored as an empty string.
            _savedDnsServer = newDns;

            ServiceLocator.SettingsService.DnsServer = newDns;

            // Uses the localized resource text when one exists, otherwise the built-in English
            // text.
            var text = Application.Current.TryFindResource("DnsServerSavedMessage")?.ToString()
                       ?? "DNS server saved";

            WeakReferenceMessenger.Default.Send(
                new ShowNotificationMessage(text, NotificationType.Success));

            SaveDnsCommand.NotifyCanExecuteChanged();

        }

        #endregion
    }
}
