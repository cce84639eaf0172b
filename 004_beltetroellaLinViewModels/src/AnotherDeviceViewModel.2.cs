/*
 * Shows the signed-in user's email and code, a QR image that encodes the code in an app link, and
 * a download address. Nothing updates until Initialize registers for auth-state and settings
 * messages. After that, reaching the Authorized state or a change to the UserEmail setting
 * re-reads email and code from settings. It then hands QR generation and the download address to
 * the synchronization context provider. The download command refreshes the address and then opens
 * the download page.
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

namespace beltetro.ellaLin.ViewModels;

public class AnotherDeviceViewModel : ObservableObject
{
    private string _email = string.Empty;

    private string _code = string.Empty;

    private string _url = string.Empty;

    /// <summary>
    /// Stays null until GenerateQr finds a stored code and both theme brushes.
    /// </summary>
    private DrawingImage _qrCodeImage;

    public AnotherDeviceViewModel()
    {
        DownloadAppCommand = new RelayCommand(DownloadAppExecute);
    }

    public IRelayCommand DownloadAppCommand { get; }

    public string Url
    {
        get => _url;
        set => SetProperty(ref _url, value);
    }

    public DrawingImage QrCodeImage
    {
        get => _qrCodeImage;
        set => SetProperty(ref _qrCodeImage, value);
    }

    public string Code
    {
        get => _code;
        set => SetProperty(ref _code, value);
    }

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    /// <summary>
    /// Calling this twice on the same instance makes the messenger throw, because a recipient may
    /// register only once per message type.
    /// </summary>
    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
        WeakReferenceMessenger.Default.Register<Settings.SettingsChangedMessage>(this, OnSettingsChanged);
    }

    /// <summary>
    /// Only the Authorized state triggers a refresh. Any other state leaves the shown email, code
    /// and image as they are.
    /// </summary>
    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        if (message.CurrentState != Models.Enums.AuthState.Authorized)
        {
            return;
        }

        UpdateInfo();
    }

    /// <summary>
    /// Returns without touching QrCodeImage when no code is stored or either theme brush is
    /// missing, so any earlier image stays.
    /// </summary>
    private void GenerateQr()
    {
        var code = SettingsProvider.Instance.GetSetting<string>("SelectedCode");

        if (string.IsNullOrEmpty(code))
        {
            return;
        }

        if (Application.Current.TryFindResource("PrimaryBlock") is not SolidColorBrush primaryBlockColor)
        {
            return;
        }

        if (Application.Current.TryFindResource("Primary") is not SolidColorBrush primaryColor)
        {
            return;
        }

        QRCodeGenerator qrGenerator = new QRCodeGenerator();
        QRCodeData qrCodeData = qrGenerator.CreateQrCode($"mivofen://auth?code={code}", QRCodeGenerator.ECCLevel.Q);
        // The graphic below uses 20 pixels per module, with Primary as the dark colour and
        // PrimaryBlock as the light one.
        XamlQRCode qrCode = new XamlQRCode(qrCodeData);

        // Get the QR code in Xaml as a DrawingImage
        DrawingImage qrCodeImage = qrCode.GetGraphic(20, ConvertColorToHex(primaryColor), ConvertColorToHex(primaryBlockColor));
        QrCodeImage = qrCodeImage;
    }

    /// <summary>
    /// Builds #AARRGGBB with two uppercase hex digits per channel. For example, opaque red (A 255,
    /// R 255, G 0, B 0) gives #FFFF0000.
    /// </summary>
    private string ConvertColorToHex(SolidColorBrush color)
    {
        return $"#{color.Color.A:X2}{color.Color.R:X2}{color.Color.G:X2}{color.Color.B:X2}";
    }

    private void DownloadAppExecute()
    {
        UpdateDownloadUrl();
        ProviderLocator.UrlProvider.NavigateTo(@"download/");
    }

    /// <summary>
    /// Shows host plus path without scheme or query. A URI with host h and path /download/ becomes
    /// "h/download/". Url is left unchanged when GetUri returns null.
    /// </summary>
    private void UpdateDownloadUrl()
    {
        var uri = ProviderLocator.UrlProvider.GetUri("download/");

        if (uri != null)
        {
            Url = uri.Host + uri.AbsolutePath;
        }
    }

    private void OnSettingsChanged(object recipient, Settings.SettingsChangedMessage message)
    {
        // Ordinal, case-sensitive match, so changes to every other setting are ignored.
        if (message.Key.Equals("UserEmail", StringComparison.Ordinal))
        {
            UpdateInfo();
        }
    }

    private void UpdateInfo()
    {
        var email = SettingsProvider.Instance.GetSetting<string>("UserEmail");
        var code = SettingsProvider.Instance.GetSetting<string>("SelectedCode");

        Email = email;
        Code = code;

        // GenerateQr reads application resources and both steps set bound properties, so they are
        // handed to the synchronization context provider instead of running directly in the
        // message handler.
        ProviderLocator.SynchronizationContextProvider.Run(GenerateQr);
        ProviderLocator.SynchronizationContextProvider.Run(UpdateDownloadUrl);
    }
}
