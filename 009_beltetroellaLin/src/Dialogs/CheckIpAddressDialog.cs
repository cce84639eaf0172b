/*
 * Dialog with a bool parameter whose dismissal also resets the check-IP view model's State to
 * None.
 */
#nullable enable
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Dialogs;

public class CheckIpAddressDialog : BaseDialogControl<bool>, ICheckIpAddressDialog
{
    private const string BorderRootName = "BorderRoot";
    private Border? _borderRoot;
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _borderRoot = GetTemplateChild(BorderRootName) as Border;

        // The base class already wires this button to Dismiss, so a click runs it twice; the
        // second TrySetResult has no effect and State is set to None again.
        if (SecondaryButton is not null)
            SecondaryButton.Click += (_, _) => Dismiss();
    }

    /// <summary>
    /// Any dismissal, by button or by a caller, completes the dialog with Cancel first and then
    /// sets State to None.
    /// </summary>
    public override void Dismiss()
    {
        base.Dismiss();

        ViewModelLocator.CheckIpAddressViewModel.State = CheckIpState.None;
    }
}
