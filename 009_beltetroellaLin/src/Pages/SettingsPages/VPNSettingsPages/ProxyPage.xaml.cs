/*
 * Sends the current PasswordBox text through the default WeakReferenceMessenger on each change,
 * tagged as ProxyPage so that a shared receiver can tell it apart from the L2TP/PPTP page's
 * password.
 */
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;

namespace beltetro.ellaLin.Pages.SettingsPages.VPNSettingsPages;

/// <summary>
/// Логика взаимодействия для ProxyPage.xaml
/// </summary>
public partial class ProxyPage
{
    public ProxyPage()
    {
        InitializeComponent();
    }

    void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox)
        {
            // Отправка сообщения в ViewModel
            WeakReferenceMessenger.Default.Send(new PasswordChangedMessage(passwordBox.Password, Models.Enums.PagesEnum.ProxyPage));
        }
    }
}
