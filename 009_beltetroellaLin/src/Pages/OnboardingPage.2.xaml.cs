/*
 * Steps the user through an onboarding series of images and texts for a chosen scenario, then
 * moves to SignPage. OnNavigatedTo must run first: it builds the view model from the scenario
 * parameter, fetches the navigation service and fills the progress bar, image and text. NextImage,
 * BackBtn and SkipBtn all use the fields it sets. Finishing the last step and skipping both
 * navigate with skipBackNav set.
 */
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Models.Enums;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Models;
using beltetro.ellaLin.Models.Options;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using UserControl = System.Windows.Controls.UserControl;
using RelayCommand = beltetro.ellaLin.Infrastructure.Helpers.RelayCommand;
using System.Windows.Input;

namespace beltetro.ellaLin.Pages;

/// <summary>
/// Interaction logic for OnboardingPage.xaml
/// </summary>
public partial class OnboardingPage : UserControl, INavigable
{
    private OnboardingViewModel _viewModel;

    private INavigationService _navigationService;

    /// <summary>
    /// The scenario argument is not used here; the scenario arrives through OnNavigatedTo instead.
    /// </summary>
    public OnboardingPage(Scenarios scenario)
    {
        InitializeComponent();
    }

    public OnboardingPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each read of this property creates a new command bound to NextImage.
    /// </summary>
    public ICommand NextImageCommand => new RelayCommand(NextImage);

    private void NextImage()
    {
        // With four steps, at CurrentIndex 3 the check 3 + 1 >= 4 holds, so the page leaves
        // instead of advancing.
        if (_viewModel.CurrentIndex + 1 >= _viewModel.ProgressSteps.Count)
        {
            _navigationService.NavigateTo<SignPage>(skipBackNav: true);
            return;
        }

        _viewModel.Next();
        MainImage.Source = _viewModel.CurrentImage;
        MainText.Text = _viewModel.CurrentText;
    }

    private void BackBtn(object sender, System.Windows.RoutedEventArgs e)
    {
        _navigationService.GoBack();
    }

    private void SkipBtn(object sender, System.Windows.RoutedEventArgs e)
    {
        _navigationService.NavigateTo<SignPage>(skipBackNav: true);
        // Only skipping sends OnboardingSkippedMessage; finishing the steps normally does not.
        WeakReferenceMessenger.Default.Send(new OnboardingSkippedMessage());
    }

    public void OnNavigatedTo(object parameter)
    {
        // The parameter must be a boxed Scenarios value; any other value, including null, makes
        // this cast throw.
        var selectedScenario = (Scenarios)parameter;
        _viewModel = new OnboardingViewModel(selectedScenario);
        _navigationService = NavigationServiceFactory.Get();
        _viewModel.SelectedScenario = selectedScenario;
        DataContext = _viewModel;
        ProgressBar.ItemsSource = _viewModel.ProgressSteps;
        MainImage.Source = _viewModel.CurrentImage;
        MainText.Text = _viewModel.CurrentText;
    }
}
