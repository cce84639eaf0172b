/*
 * Shows scenario choices. Each scenario button navigates to the onboarding page with its Scenarios
 * value. The skip button navigates to the host onboarding page and then to the sign page. Enter on
 * a focused button clicks it.
 */
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Models.Enums;
using beltetro.ellaLin.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace beltetro.ellaLin.Pages;

public partial class ScenariosPage : UserControl
{
    private INavigationService? _navigationService;

    public ScenariosPage()
    {
        InitializeComponent();
        _navigationService = NavigationServiceFactory.Get();
    }

    /// <summary>
    /// The Scenarios value is the navigation argument, so one OnboardingPage serves all five
    /// scenario buttons.
    /// </summary>
    private void GamesScenarioClick(object sender, RoutedEventArgs e) => _navigationService.NavigateTo<OnboardingPage>(Scenarios.Games);

    private void WorkScenarioClick(object sender, RoutedEventArgs e) => _navigationService.NavigateTo<OnboardingPage>(Scenarios.Work);

    private void ShoppingScenarioClick(object sender, RoutedEventArgs e) => _navigationService.NavigateTo<OnboardingPage>(Scenarios.Shopping);

    private void ResourcesScenarioClick(object sender, RoutedEventArgs e) => _navigationService.NavigateTo<OnboardingPage>(Scenarios.Resources);

    private void SecurityScenarioClick(object sender, RoutedEventArgs e) => _navigationService.NavigateTo<OnboardingPage>(Scenarios.Security);

    private void SkipClick(object sender, RoutedEventArgs e)
    {
        // Both navigations run in this order with no argument, so SignPage is the last page
        // navigated to.
        _navigationService.NavigateTo<HostOnboardingPage>(null, false);
        _navigationService.NavigateTo<SignPage>(null, false);
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Raising ClickEvent runs the focused button's Click handlers, and marking the key handled
        // keeps it from reaching other handlers.
        if (Keyboard.FocusedElement is Button button && (e.Key == Key.Enter || (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control)))
        {
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            e.Handled = true;
        }
    }
}
