/*
 * Dialog with a bool parameter whose dismissal clears the search text on the automation view
 * model.
 */
#nullable enable
using System.Threading.Tasks;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.ViewModels;
using beltetro.ellaLin.ViewModels.SettingsPage.VpnProxySettings;

namespace beltetro.ellaLin.Dialogs;

public class SelectServerDialog : BaseDialogControl<bool>, ISelectServerDialog
{
    private readonly TaskCompletionSource<bool> _applyTemplateTaskSource = new();
    
    /// <summary>
    /// Only forwards to the base implementation.
    /// </summary>
    public override async Task<Models.DialogResult> ShowAsync(bool parameter)
    {
        return await base.ShowAsync(parameter);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _applyTemplateTaskSource.TrySetResult(true);
    }

    /// <summary>
    /// The search text is cleared before the dialog completes with Cancel; when ViewModelLocator
    /// returns no view model, the clearing is skipped.
    /// </summary>
    public override void Dismiss()
    {
        AutomationViewModel? viewModel = ViewModelLocator.AutomationViewModel;
        if (viewModel is not null)
            viewModel.SearchText = string.Empty;
        
        
        base.Dismiss();
    }
}
