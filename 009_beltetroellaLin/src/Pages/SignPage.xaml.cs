/*
 * Sign-in page with two commands that switch the main navigation to the auth page or the new-user
 * page, using the navigation service registered under the main navigation key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.ViewModels;

namespace beltetro.ellaLin.Pages
{
    public partial class SignPage : UserControl
    {
        /// <summary>
        /// If the factory returns null, both commands do nothing because of the null-conditional
        /// calls.
        /// </summary>
        private readonly INavigationService _navigationService = NavigationServiceFactory.Get(NavigationKeys.MainNavigationKey);
        
        public SignPage()
        {
            // The commands are assigned before InitializeComponent because the properties are
            // get-only and raise no change notification for bindings.
            NewUserCommand = new RelayCommand(NewUserRegister);

            SignInCommand = new RelayCommand(SignInExecute);

            InitializeComponent();
        }

        private void SignInExecute()
        {
            _navigationService?.NavigateTo<AuthPage>(pageType: PagesEnum.AuthPage);
        }

        public ICommand NewUserCommand { get; }
        public ICommand SignInCommand { get; }

        private void NewUserRegister()
        {
            _navigationService?.NavigateTo<NewUserPage>(pageType: PagesEnum.NewUserPage);
        }
        
    }
}
