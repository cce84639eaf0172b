/*
 * Splash dialog whose progress text follows status changes. Once loaded, it subscribes to
 * StatusChangedMessage and waits for its template before touching the text block. It then writes
 * the first message text through the synchronization context provider and skips disconnect
 * statuses.
 */
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Models.Messages;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;

namespace beltetro.ellaLin.Dialogs
{
    public class SplashDialog : BaseDialogControl<bool>, ISplashDialog
    {
        private const string ProgressTextBlockName = "PART_ProgressTextBlock";

        private TextBlock _progressTextBlock;
        /// <summary>
        /// Completed when the template has been applied, so status messages that arrive earlier
        /// wait until the progress text block has been looked up.
        /// </summary>
        private readonly TaskCompletionSource<bool> _applyTemplateTaskSource = new TaskCompletionSource<bool>();

        public SplashDialog()
        {
            Loaded += OnLoaded;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _progressTextBlock = GetTemplateChild(ProgressTextBlockName) as TextBlock;
            _applyTemplateTaskSource.TrySetResult(true);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once. The check prevents a second registration, which
            // WeakReferenceMessenger would reject with an exception.
            if (!WeakReferenceMessenger.Default.IsRegistered<StatusChangedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<StatusChangedMessage>(this, OnStatusChanged);
            }
        }

        private async void OnStatusChanged(object recipient, StatusChangedMessage message)
        {
            if (message.Status == StatusType.Disconnect) return;

            // The async void handler resumes here after OnApplyTemplate. The text is then set
            // through the provider rather than directly on this thread.
            await _applyTemplateTaskSource.Task;

            if (_progressTextBlock != null)
            {
                // An empty message list clears the text instead of leaving the previous status
                // visible.
                ProviderLocator.SynchronizationContextProvider
                    .Run(() => _progressTextBlock.Text = message.Messages.FirstOrDefault() ?? string.Empty);
            }
        }
    }
}
