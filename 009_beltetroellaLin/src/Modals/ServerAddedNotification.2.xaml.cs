/*
 * Notification content that states which servers were added. For exactly one server it formats the
 * singular resource text with that server's name; for more than one it uses the plural resource
 * text. A count of zero or less leaves the text unset.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using beltetro.ellaLin.ViewModels.Modals;

namespace beltetro.ellaLin.Modals
{
    /// <summary>
    /// Interaction logic for ServerAddedNotification.xaml
    /// </summary>
    public partial class ServerAddedNotification : UserControl
    {
        public ICommand CloseModalCommand { get; set; }

        private ServerAddedNotificationViewModel _viewModel;

        public ServerAddedNotification(int serversAddedCount, List<string> serverAddedNames)
        {
            _viewModel  = new ServerAddedNotificationViewModel();
            DataContext = _viewModel;

            // Dispatcher.Invoke runs the text setup on the UI thread and waits for it, so the text
            // is in place before InitializeComponent.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (serversAddedCount == 1)
                {
                    _viewModel.ServerAddedText       = string.Format((string)Application.Current.Resources["ServerAddedNotification"],  serverAddedNames.First()   ?? "N/A");
                }
                else if (serversAddedCount > 1)
                {
                    _viewModel.ServerAddedText       = string.Format((string)Application.Current.Resources["ServerAddedPluralNotification"]  ?? "N/A");
                }
            });

            InitializeComponent();
        }
    }
}
