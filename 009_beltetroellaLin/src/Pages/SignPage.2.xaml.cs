/*
 * Exposes two commands that send the main-window navigation service to either the sign-in page or
 * the new-user page.
 */
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Services;
using System.Windows.Controls;
using System.Windows.Input;

namespace beltetro.ellaLin.Pages;
public partial class SignPage : UserControl
{
    /// <summary>
    /// Resolved once per instance; if it is null, both commands do nothing.
    /// </summary>
    private readonly INavigationService? _navigationService = NavigationServiceFactory.Get(NavigationKeys.MainWindows);

    public SignPage()
    {
        // Both commands are created before InitializeComponent, so they already exist when the
        // XAML loads.
        NewUserCommand = new RelayCommand(NewUserRegister);
        SignInCommand = new RelayCommand(SignInExecute);

        InitializeComponent();
    }

    private void SignInExecute()
    {
        _navigationService?.NavigateTo<AuthPage>(null, true, PagesEnum.Auth);
    }

    public ICommand NewUserCommand { get; }
    public ICommand SignInCommand { get; }

    private void NewUserRegister()
    {
        _navigationService?.NavigateTo<NewUserPage>(null, true, PagesEnum.NewUser);
    }
}
