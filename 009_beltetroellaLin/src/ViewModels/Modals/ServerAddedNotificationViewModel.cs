/*
 * Holds one settable text, which stays null until assigned because the constructor sets nothing.
 */
using beltetro.ellaLin.Core.Services;

namespace beltetro.ellaLin.ViewModels.Modals
{
    public class ServerAddedNotificationViewModel
    {
        public string ServerAddedText { get; set; }
        public ServerAddedNotificationViewModel()
        {
        }
    }
}
