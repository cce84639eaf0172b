/*
 * Shows a sequence of onboarding slides, each an image and text, taken from an OnboardingViewModel
 * built for the Scenarios value passed on navigation. NextImageCommand advances through the
 * slides, and each slide's text is announced to assistive technology. Moving past the last slide,
 * or pressing Skip, navigates the AuthLogin navigation service to SignPage; Skip also broadcasts
 * OnboardingSkippedMessage. OnNavigatedTo creates the view model and fetches the service, so the
 * command and the buttons depend on it having run.
 */
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Models.Enums;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.ViewModels;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Infrastructure.Helpers;
using RelayCommand = beltetro.ellaLin.Infrastructure.Helpers.RelayCommand;

namespace beltetro.ellaLin.Pages
{
    public partial class OnboardingPage : UserControl, INavigable
    {
        #region Private Feild

        private OnboardingViewModel _viewModel;

        private INavigationService _navigationService;

        #endregion Private Feild

        #region Constructors

        public OnboardingPage(Scenarios scenario)
        {
            InitializeComponent();
        }

        public OnboardingPage()
        {
            InitializeComponent();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// A new RelayCommand wrapping NextImage is created each time the property is read.
        /// </summary>
        public ICommand NextImageCommand => new RelayCommand(NextImage);

        #endregion Properties

        #region Private Methodss

        private void NextImage()
        {
            // With three steps at index 2, 2 + 1 >= 3, so the page goes to SignPage instead of
            // advancing.
            if (_viewModel.CurrentIndex + 1 >= _viewModel.ProgressSteps.Count)
            {
                _navigationService.NavigateTo<SignPage>(null, true, PagesEnum.SignPage);

                return;
            }

            _viewModel.Next();

            // Image and text are set directly after Next, rather than through bindings.
            MainImage.Source = _viewModel.CurrentImage;
            MainText.Text = _viewModel.CurrentText;
            AnnounceSlide();
        }

        private void AnnounceSlide()
        {
            RaiseNotification(_viewModel?.CurrentText ?? string.Empty, "onboardingSlide");
        }

        private void RaiseNotification(string message, string activityId)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            // Calls from other threads re-enter this method on the dispatcher thread before
            // touching the automation peer.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    RaiseNotification(message, activityId)));

                return;
            }

            var peer = UIElementAutomationPeer.FromElement(this)
                       ?? UIElementAutomationPeer.CreatePeerForElement(this);

            peer?.RaiseNotificationEvent(
                AutomationNotificationKind.Other,
                AutomationNotificationProcessing.ImportantMostRecent,
                message,
                activityId);
        }

        #endregion Private Methodss

        #region Event Handlers

        private void BackBtn(object sender, RoutedEventArgs e)
        {
            _navigationService.GoBack();
        }

        private void SkipBtn(object sender, RoutedEventArgs e)
        {
            _navigationService.NavigateTo<SignPage>(null, true, PagesEnum.SignPage);

            WeakReferenceMessenger.Default.Send(new OnboardingSkippedMessage());
        }

        #endregion Event Handlers

        #region INavigable

        public void OnNavigatedTo(object parameter)
        {
            // The parameter must be a boxed Scenarios value; null or any other type throws here.
            var scenario = (Scenarios)parameter;
            _viewModel = new OnboardingViewModel(scenario);
            _navigationService = NavigationServiceFactory.Get(NavigationKeys.AuthLogin);

            _viewModel.SelectedScenario = scenario;
            DataContext = _viewModel;
            ProgressBar.ItemsSource = _viewModel.ProgressSteps;
            MainImage.Source = _viewModel.CurrentImage;
            MainText.Text = _viewModel.CurrentText;

            // Announcing is deferred to Background priority so it runs after higher-priority work
            // such as layout and rendering of the new page.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(AnnounceSlide));
        }

        #endregion INavigable
    }
}
