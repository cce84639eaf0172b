/*
 * Shows a server-on-request dialog whose button caption and country text come from
 * ServerByRequestDialogParams. ShowAsync can run before or after the template is applied, so both
 * ShowAsync and OnApplyTemplate call ConfigureUiControls. That method fills whatever template
 * parts exist from the stored parameters. Clicking the request button records the requested server
 * with ServerByRequestViewModel, opens the feedback page through the URL provider and approves the
 * close.
 */
using System.Windows;
using System.Windows.Controls;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.ViewModels;
using Binding = System.Windows.Data.Binding;

namespace beltetro.ellaLin.Dialogs;

public class ServerRequestDialog : BaseDialogControl<ServerByRequestDialogParams>, IServerRequestDialog
{
    #region Fields

    private const string ServerRequestButtonName = "ServerRequestButton";
    private const string CountrySupportTextName = "CountrySupportText";

    private readonly TaskCompletionSource<bool> _applyTemplateTaskSource = new();

    private TextBlock? _countrySupportTextBlock;
    private Button? _serverRequestButton;

    private ServerByRequestDialogParams? _dialogParams;

    #endregion

    public override async Task<DialogResult> ShowAsync(ServerByRequestDialogParams dialogParams)
    {
        _dialogParams = dialogParams;

        ConfigureUiControls();

        return await base.ShowAsync(dialogParams);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _serverRequestButton = GetTemplateChild(ServerRequestButtonName) as Button;
        _countrySupportTextBlock = GetTemplateChild(CountrySupportTextName) as TextBlock;

        if (_serverRequestButton is not null)
        {
            _serverRequestButton.Click += OnServerRequestButtonClick;
        }

        ConfigureUiControls();

        _applyTemplateTaskSource.TrySetResult(true);
    }

    private void ConfigureUiControls()
    {
        // Does nothing until parameters have been stored, so an OnApplyTemplate that runs before
        // any showing leaves the template's own texts in place.
        if (_dialogParams is not null)
        {
            if (_serverRequestButton is not null)
            {
                _serverRequestButton.Content = _dialogParams.ServerRequestText;
            }

            if (_countrySupportTextBlock is not null)
            {
                _countrySupportTextBlock.Text = _dialogParams.CountrySupportText;
            }
        }
    }

    private void OnServerRequestButtonClick(object sender, RoutedEventArgs e)
    {
        // Without a server to request, the click still approves and closes the dialog, only
        // without recording the server or navigating.
        if (_dialogParams?.ServerByRequest is not null)
        {
            ViewModelLocator.ServerByRequestViewModel.AddRequestServer(_dialogParams.ServerByRequest);
            ProviderLocator.UrlProvider.NavigateTo("{0}/feedback/", true);
        }

        ApproveClose();
    }
}
