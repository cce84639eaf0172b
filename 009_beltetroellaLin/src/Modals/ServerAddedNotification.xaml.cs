/*
 * Builds a notification view reporting newly added servers. The constructor creates its view
 * model, fills ServerAddedText from a localized format string chosen by the server count, and only
 * then loads the XAML, so bindings start from the prepared data context.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.ViewModels.Modals;

namespace beltetro.ellaLin.Modals
{
    public partial class ServerAddedNotification : UserControl
    {
        public ICommand CloseModalCommand { get; set; }

        private ServerAddedNotificationViewModel _viewModel;

        public ServerAddedNotification(int serversAddedCount, List<string> serverAddedNames)
        {
            _viewModel = new ServerAddedNotificationViewModel();
            DataContext = _viewModel;
            
            // Runs synchronously on the application's UI thread, so the text is set before the
            // constructor continues.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A count of 1 inserts the first name into the singular format; a count above 1
                // passes the plural string through string.Format without arguments; a count of 0
                // or below leaves the text unset.
                if (serversAddedCount == 1)
                {
                    _viewModel.ServerAddedText = string.Format(
                        (string)Application.Current.Resources["ServerAddedNotification"],
                        serverAddedNames.First() ?? "N/A");
                }
                else if (serversAddedCount > 1)
                {
                    _viewModel.ServerAddedText = string.Format(
                        Application.Current.Resources["ServerAddedPluralNotification"] as string ?? "N/A");
                }
            });

            InitializeComponent();
        }
    }
}
