/*
 * PasswordBox.Password is not a dependency property and cannot be data-bound, so each change is
 * sent through the default WeakReferenceMessenger, tagged with this page, for a receiver to pick
 * up.
 */
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;

namespace beltetro.ellaLin.Pages.SettingsPages.VPNSettingsPages;

/// <summary>
/// Логика взаимодействия для L2tpPptpPage.xaml
/// </summary>
public partial class L2tpPptpPage
{
    public L2tpPptpPage()
    {
        InitializeComponent();
    }

    void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox)
        {
            // Отправка сообщения в ViewModel
            WeakReferenceMessenger.Default.Send(new PasswordChangedMessage(passwordBox.Password, Models.Enums.PagesEnum.L2tpPptpPage));
        }
    }
}
