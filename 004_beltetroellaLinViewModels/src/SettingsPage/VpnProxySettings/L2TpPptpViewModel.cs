/*
 * Holds a password that arrives through the weak-reference messenger and sends it to the L2TP/PPTP
 * provider when the command runs. Messages for other pages are ignored, and Working stays true
 * only while the provider call is awaited.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;

namespace beltetro.ellaLin.ViewModels.SettingsPage.VpnProxySettings
{
    public class L2TpPptpViewModel : ObservableObject
    {
        private bool _working;
        private string _password = string.Empty;

        public L2TpPptpViewModel()
        {
            // Checks before registering so that this instance is not registered for the same
            // message type twice.
            if (!WeakReferenceMessenger.Default.IsRegistered<PasswordChangedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<PasswordChangedMessage>(
this, OnPasswordChanged);
            }

            ChangePasswordCommand = new AsyncRelayCommand(ChangePasswordExecuteAsync);
        }

        public IRelayCommand ChangePasswordCommand { get; }

        public bool Working
        {
            get => _working;
            set => SetProperty(ref _working, value);
        }

        private void OnPasswordChanged(object recipient, PasswordChangedMessage message)
        {
            if (message.Page != PagesEnum.L2tpPptpPage)
            {
                return;
            }
            // Each matching message replaces the stored password.
            _password = message.Password;
        }

        private async Task ChangePasswordExecuteAsync()
        {
            // An empty or whitespace-only password skips the provider call and leaves Working
            // false.
            if (string.IsNullOrWhiteSpace(_password))
            {
                return;
            }

            Working = true;

            try
            {
                await ProviderLocator.L2TpPptpProvider.ChangePasswordAsync(_password);
            }
            finally
            {
                // Runs even when the provider call throws, so Working is cleared and the exception
                // still propagates.
                Working = false;
            }
        }
    }
}
