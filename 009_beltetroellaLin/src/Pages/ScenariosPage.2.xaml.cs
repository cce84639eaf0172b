/*
 * Lets the user pick a usage scenario or skip that step. Each scenario button opens OnboardingPage
 * on the main navigation service, passing its Scenarios value and true. Skip goes to
 * HostOnboardingPage and then SignPage. Enter on a focused button presses it.
 */
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Models.Enums;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace beltetro.ellaLin.Pages
{
    /// <summary>
    /// Логика взаимодействия для ScenariosPage.xaml
    /// </summary>
    public partial class ScenariosPage : UserControl
    {

        /// <summary>
        /// Resolved once in the constructor and used by every click handler, which dereference it
        /// without a null check.
        /// </summary>
        private INavigationService? _navigationService;

        public ScenariosPage()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so the service is fetched only once the page's XAML
            // has loaded.
            _navigationService = NavigationServiceFactory.Get((NavigationKeys)NavigationKeys.Main);
        }

        private void GamesScenarioClick(object sender, RoutedEventArgs e)
        {
            _navigationService!.NavigateTo<OnboardingPage>(Scenarios.Games, true);
        }
        
        private void WorkScenarioClick(object sender, RoutedEventArgs e)
        {
            _navigationService!.NavigateTo<OnboardingPage>(Scenarios.Work, true);
        }

        private void ShoppingScenarioClick(object sender, RoutedEventArgs e)
        {
            _navigationService!.NavigateTo<OnboardingPage>(Scenarios.Shopping, true);
        }

        private void ResourcesScenarioClick(object sender, RoutedEventArgs e)
        {
            _navigationService!.NavigateTo<OnboardingPage>(Scenarios.Resources, true);
        }

        private void SecurityScenarioClick(object sender, RoutedEventArgs e)
        {
            _navigationService!.NavigateTo<OnboardingPage>(Scenarios.Security, true);
        }

        /// <summary>
        /// Makes two navigations in a row, so SignPage is the last page requested.
        /// </summary>
        private void SkipClick(object sender, RoutedEventArgs e)
        {
            _navigationService!.NavigateTo<HostOnboardingPage>();
            _navigationService!.NavigateTo<SignPage>();
        }
        /// <summary>
        /// Pressing Enter while any Button on the page has keyboard focus raises that button's
        /// Click event, so the matching handler above runs. Handled stops the key from going on to
        /// other handlers. Any other key, or focus on a non-button, passes through unchanged.
        /// </summary>
        private void Page_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (Keyboard.FocusedElement is Button btn) {
                if (e.Key == Key.Enter || (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)) {
                    btn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    e.Handled = true;
                }
            }
        }
    }
}
