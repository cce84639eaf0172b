/*
 * Announces the chosen tariff to screen readers. When the view model's SelectedTariffType changes,
 * the tariff is mapped to a string resource and, if a "tariff selected" resource exists, prefixed
 * with it. The result is raised as a UI Automation notification from this control. Notifications
 * are sent on the UI thread and skipped when their text is empty.
 */
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace beltetro.ellaLin.Pages
{
    public partial class NewUserPage : UserControl
    {
        #region Constructors

        public NewUserPage()
        {
            InitializeComponent();

            // Subscribes to the view model instance shared through ViewModelLocator.
            ViewModelLocator.NewUserViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        #endregion Constructors

        #region Event Handlers

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Changes to any other property are ignored.
            if (e.PropertyName == nameof(NewUserViewModel.SelectedTariffType))
            {
                string selectedTariffResourceKey;

                switch (ViewModelLocator.NewUserViewModel.SelectedTariffType)
                {
                    case TariffType.OneMonth:
                        selectedTariffResourceKey = "SelectTariff1MonthString";

                        break;

                    case TariffType.SixMonths:
                        selectedTariffResourceKey = "SelectTariff6MonthsString";

                        break;

                    case TariffType.TwelveMonths:
                        selectedTariffResourceKey = "SelectTariff12MonthsString";

                        break;

                    default:
                        // An unknown tariff gives an empty key, which GetResource turns into an
                        // empty name, so nothing is announced.
                        selectedTariffResourceKey = string.Empty;

                        break;
                }

                var selectedTariffName = GetResource(selectedTariffResourceKey);

                if (string.IsNullOrEmpty(selectedTariffName))
                {
                    return;
                }

                var tariffSelected = GetResource("TariffSelectedString");

                // If the prefix resource is missing, only the tariff name is announced; otherwise
                // the two are joined with a space.
                var announcement = string.IsNullOrEmpty(tariffSelected) ?
                    selectedTariffName : $"{tariffSelected} {selectedTariffName}";

                RaiseNotification(announcement, "tariffSelected");
            }
        }

        /// <summary>
        /// Returns an empty string for an empty key or a missing resource; otherwise it returns the
        /// resource's ToString().
        /// </summary>
        private static string GetResource(string key) =>
            string.IsNullOrEmpty(key) ?
                string.Empty : Application.Current.TryFindResource(key)?.ToString() ?? string.Empty;

        private void RaiseNotification(string message, string activityId)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            // Calls from other threads re-enter this method on the dispatcher thread, where the
            // automation peer is accessed.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    RaiseNotification(message, activityId)));

                return;
            }

            // Reuses the element's existing automation peer or creates one.
            var peer = UIElementAutomationPeer.FromElement(this)
                ?? UIElementAutomationPeer.CreatePeerForElement(this);

            // ImportantMostRecent tells assistive technology that the latest notification with
            // this activity id matters most. Rapid tariff changes then announce only the last one.
            peer?.RaiseNotificationEvent(
                AutomationNotificationKind.Other,
                AutomationNotificationProcessing.ImportantMostRecent,
                message,
                activityId);
        }

        #endregion Event Handlers
    }
}
