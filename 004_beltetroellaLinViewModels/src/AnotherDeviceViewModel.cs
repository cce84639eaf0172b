/*
 * Shows the signed-in account's email, its selected code, a QR code for that code and a short
 * download address. Message subscriptions start only when Initialize is called. A Logged auth
 * state or a change to the "UserEmail" setting triggers UpdateInfo. UpdateInfo reads the settings,
 * sets Email and Code, and schedules QR generation and the download-address refresh through the
 * synchronization context provider. The download command refreshes the address and then opens the
 * download page.
 */
using System;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using QRCoder;
using QRCoder.Xaml;

namespace beltetro.ellaLin.ViewModels
{
    /// <summary>
    ///     Represents the model for the AnotherDeviceViewModel, handling dynamic data.
    /// </summary>
    public class AnotherDeviceViewModel : ObservableObject
    {
        #region Constructor

        /// <summary>
        /// Only the command is created here. Message registration is deferred to Initialize.
        /// </summary>
        public AnotherDeviceViewModel() => DownloadAppCommand = new RelayCommand(DownloadAppExecute);

        #endregion

        #region Commands

        /// <summary>
        ///     Gets the DownloadApp command.
        /// </summary>
        public IRelayCommand DownloadAppCommand { get; }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets or sets the download url for the application.
        /// </summary>
        public string Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }

        /// <summary>
        ///     Gets or sets the QR code image with the user code.
        /// </summary>
        public DrawingImage QrCodeImage
        {
            get => _qrCodeImage;
            set => SetProperty(ref _qrCodeImage, value);
        }

        /// <summary>
        ///     Gets or sets the user code for authentication.
        /// </summary>
        public string Code
        {
            get => _code;
            set => SetProperty(ref _code, value);
        }

        /// <summary>
        ///     Gets or sets the user email address.
        /// </summary>
        public string Email
        {
            get => _email;
            set => SetProperty(ref _email, value);
        }
        private DrawingImage _qrCodeImage;
        private string _email = string.Empty;
        private string _code = string.Empty;
        private string _url = string.Empty;

        #endregion

        #region Public methods

        /// <summary>
        /// The messenger holds this instance weakly, so these subscriptions do not keep the view
        /// model alive. The same instance should not register twice for one message type, so call
        /// this method once.
        /// </summary>
        public void Initialize()
        {
            WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(
                this,
                OnAuthStateChanged);

            WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(
                this,
                OnSettingsChanged);
        }

        private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
        {
            // Only the Logged state refreshes the displayed data. Other states leave the current
            // values untouched.
            if (message.CurrentState != Models.Enums.AuthState.Logged)
                return;

            UpdateInfo();
        }

        #endregion

        #region Command methods

        /// <summary>
        /// Returns quietly when there is no selected code or when either theme brush is missing or
        /// is not a SolidColorBrush. In those cases the previous QrCodeImage stays in place. The
        /// code is re-read from settings here and is not taken from the Code property.
        /// </summary>
        private void GenerateQr()
        {
            var code = SettingsProvider.Instance.GetSetting<string>("SelectedCode");
            if (string.IsNullOrEmpty(code))
                return;

            if (Application.Current.TryFindResource("PrimaryBlock") is not SolidColorBrush primaryBlock)
                return;

            if (Application.Current.TryFindResource("Primary") is not SolidColorBrush primary)
                return;

            // ECC level Q lets the code survive roughly a quarter of its modules being damaged.
            var qrCodeData = new QRCodeGenerator().CreateQrCode($"hidemyname://auth?code={code}",
                QRCodeGenerator.ECCLevel.Q);

            var qrCode = new XamlQRCode(qrCodeData);

            // Draws 20 pixels per module, with the "Primary" colour for dark modules and
            // "PrimaryBlock" for the background.
            var drawingImage = qrCode.GetGraphic(20,
                ConvertColorToHex(primary),
                ConvertColorToHex(primaryBlock));

            QrCodeImage = drawingImage;
        }

        /// <summary>
        /// Formats the colour as #AARRGGBB with two upper-case hex digits per channel. For example,
        /// opaque red (A=255, R=255, G=0, B=0) becomes "#FFFF0000".
        /// </summary>
        private string ConvertColorToHex(SolidColorBrush color) =>
            $"#{color.Color.A:X2}{color.Color.R:X2}{color.Color.G:X2}{color.Color.B:X2}";

        private void DownloadAppExecute()
        {
            // The displayed address is refreshed before navigation, so the text matches the page
            // being opened.
            UpdateDownloadUrl();
            ProviderLocator.UrlProvider.NavigateTo("download/");
        }

        private void UpdateDownloadUrl()
        {
            var uri = ProviderLocator.UrlProvider.GetUri("download/");
            if (uri == null)
                return;

            // Keeps only the host and the path, dropping the scheme, port, query and fragment. A
            // null URI leaves Url unchanged.
            Url = $"{uri.Host}{uri.AbsolutePath}";
        }

        #endregion

        #region Events methods

        private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
        {
            // The key is matched ordinally and case-sensitively. Changes to any other setting are
            // ignored.
            if (!message.Key.Equals("UserEmail", StringComparison.Ordinal))
                return;

            UpdateInfo();
        }

        #endregion

        #region Utility methods

        private void UpdateInfo()
        {
            var email = SettingsProvider.Instance.GetSetting<string>("UserEmail");
            var code = SettingsProvider.Instance.GetSetting<string>("SelectedCode");

            // These two properties are set on the calling thread. The QR image and Url are set
            // inside work handed to the synchronization context provider.
            Email = email;
            Code = code;
            
            ProviderLocator.SynchronizationContextProvider.Run(GenerateQr);
            ProviderLocator.SynchronizationContextProvider.Run(UpdateDownloadUrl);
        }

        #endregion
    }
}
