/*
 * Shows a message dialog with a title, a description and up to two buttons, all set up from
 * CustomDialogParams. ShowAsync stores the parameters and then hands off to the base class.
 * OnApplyTemplate looks up the template parts and applies those parameters to them. Approving
 * returns Success, with the state of the "don't show again" checkbox as the result's Parameter.
 * Dismissing by the secondary button, the close button or the root border returns Cancel.
 */
#nullable enable

using System.Threading.Tasks;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using System.Windows;
using System.Windows.Controls;
using beltetro.ellaLin.Controls;

namespace beltetro.ellaLin.Dialogs;

public class AttentionDialog : BaseDialogControl<CustomDialogParams>, IAttentionDialog
{
    private const string BorderRootName = "BorderRoot";
    private const string DescriptionTextBlockName = "DescriptionTextBlock";
    private const string TitleTextBlockName = "TitleTextBlock";
    private const string DontShowAgainCheckboxName = "DontShowAgainCheckBox";

    private readonly TaskCompletionSource<bool> _applyTemplateTaskSource = new();

    private Border? _borderRoot;

    private TextBlock? _descriptionTextBlock;
    private TextBlock? _titleTextBlock;
    private CustomCheckBox? _dontShowAgainCheckbox; 

    private CustomDialogParams? _customDialogParams;
        
    /// <summary>
    /// The parameters are stored before base.ShowAsync adds the control to the window, so
    /// OnApplyTemplate and ConfigureControls can read them when the template is applied afterwards.
    /// </summary>
    public override async Task<DialogResult> ShowAsync(CustomDialogParams dialogParams)
    {
        _customDialogParams = dialogParams;
        return await base.ShowAsync(dialogParams);
    }
        
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _borderRoot = GetTemplateChild(BorderRootName) as Border;
            
        _descriptionTextBlock = GetTemplateChild(DescriptionTextBlockName) as TextBlock;
        _titleTextBlock = GetTemplateChild(TitleTextBlockName) as TextBlock;
        
        _dontShowAgainCheckbox = GetTemplateChild(DontShowAgainCheckboxName) as CustomCheckBox;
        
        ConfigureControls();

        _applyTemplateTaskSource.TrySetResult(true);
    }

    /// <summary>
    /// Replaces the base result so the caller learns the checkbox state: Parameter is true only if
    /// the checkbox exists and is checked, while an unchecked, indeterminate or missing checkbox
    /// gives false.
    /// </summary>
    public override void ApproveClose()
    {
        DismissTaskSource?.TrySetResult(new DialogResult
        {
            OperationResult = OperationResult.Success,
            Parameter = _dontShowAgainCheckbox?.IsChecked ?? false
        });
    }
        
    /// <summary>
    /// Does nothing until ShowAsync has stored parameters; each missing template part is skipped on
    /// its own.
    /// </summary>
    private void ConfigureControls()
    {
        if (_customDialogParams is null)
            return;

        if (_titleTextBlock is not null)
            _titleTextBlock.Text = _customDialogParams.Title;

        if (_descriptionTextBlock is not null)
            _descriptionTextBlock.Text = _customDialogParams.Description;

        if (PrimaryButton is not null)
        {
            // The base class also routes this button to ApproveClose, so a click calls it twice;
            // the second TrySetResult finds the task already completed and has no effect.
            PrimaryButton.Click += (_, _) => ApproveClose();

            // Blank or whitespace text hides the button instead of showing an empty one.
            if (!string.IsNullOrWhiteSpace(_customDialogParams.PrimaryButtonText))
                PrimaryButton.Content = _customDialogParams.PrimaryButtonText;
            else
                PrimaryButton.Visibility = Visibility.Collapsed;
        }

        if (SecondaryButton is not null)
        {
            SecondaryButton.Click += (_, _) => Dismiss();

            if (!string.IsNullOrWhiteSpace(_customDialogParams.SecondaryButtonText))
                SecondaryButton.Content = _customDialogParams.SecondaryButtonText;
            else
            {
                SecondaryButton.Visibility = Visibility.Collapsed;

                // With the secondary button collapsed, the primary button moves to column 0 and
                // spans two columns, so it fills the row alone.
                if (PrimaryButton is not null)
                {
                    Grid.SetColumn(PrimaryButton, 0);
                    Grid.SetColumnSpan(PrimaryButton, 2);
                }
            }
        }

        // A mouse press on the root border dismisses only when CanClose is set; otherwise the user
        // must close the dialog with a button.
        if (_borderRoot is not null && _customDialogParams.CanClose)
        {
            _borderRoot.MouseDown += (_, _) => Dismiss();
        }

        if (CloseButton is not null && !_customDialogParams.CanClose)
            CloseButton.Visibility = Visibility.Collapsed;
        
        // The checkbox is only ever made visible here and never hidden, so its default visibility
        // comes from the template.
        if (_customDialogParams.NeedShowDontShowAgain && _dontShowAgainCheckbox is not null)
            _dontShowAgainCheckbox.Visibility = Visibility.Visible;
    }
}
