/*
 * Shows server request text and a country support note taken from its parameters. Its button
 * records the requested server and opens the feedback page. The parameters can arrive before or
 * after the control template is applied, so ShowAsync and OnApplyTemplate both call
 * ConfigureUiControls. That method fills only the parts that exist at that moment, so whichever of
 * the two runs second completes the setup.
 */
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace beltetro.ellaLin.Dialogs
{
    public class ServerRequestDialog : BaseDialogControl<ServerByRequestDialogParams>, IServerRequestDialog
    {
        private const string ServerRequestButtonName = "ServerRequestButton";
        private const string CountrySupportTextName = "CountrySupportText";

        private TextBlock _countrySupportTextBlock;
        private Button _serverRequestButton;
        private ServerByRequestDialogParams _dialogParams;
        private readonly TaskCompletionSource<bool> _applyTemplateTaskSource = new TaskCompletionSource<bool>();

        /// <summary>
        /// Parameters are stored before the base ShowAsync runs, so a template applied while the
        /// dialog is showing can still read them.
        /// </summary>
        public override async Task<Models.DialogResult> ShowAsync(ServerByRequestDialogParams dialogParams)
        {
            _dialogParams = dialogParams;
            ConfigureUiControls();

            return await base.ShowAsync(dialogParams);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Template parts are looked up by name. A missing or wrongly typed part leaves its
            // field null, and that part is then skipped.
            _serverRequestButton = GetTemplateChild(ServerRequestButtonName) as Button;
            _countrySupportTextBlock = GetTemplateChild(CountrySupportTextName) as TextBlock;

            if (_serverRequestButton != null)
            {
                _serverRequestButton.Click += OnServerRequestButtonClick;
            }

            ConfigureUiControls();
            _applyTemplateTaskSource.TrySetResult(true);
        }

        /// <summary>
        /// Does nothing until parameters exist. Each control is filled only if its template part
        /// was found.
        /// </summary>
        private void ConfigureUiControls()
        {
            if (_dialogParams != null)
            {
                if (_serverRequestButton != null)
                {
                    _serverRequestButton.Content = _dialogParams.ServerRequestText;
                }

                if (_countrySupportTextBlock != null)
                {
                    _countrySupportTextBlock.Text = _dialogParams.CountrySupportText;
                }
            }
        }

        private void OnServerRequestButtonClick(object sender, RoutedEventArgs e)
        {
            // Without a ServerByRequest value the click only closes the dialog.
            if (_dialogParams?.ServerByRequest != null)
            {
                ViewModelLocator.ServerByRequestViewModel.AddRequestServer(_dialogParams.ServerByRequest);
                // Runs after the request is added, so the view model already holds it when the
                // page opens.
                ProviderLocator.UrlProvider.NavigateTo("{0}/feedback/", true);
            }
            // Called whether or not a request was added, so the button always closes the dialog.
            ApproveClose();
        }
    }
}
