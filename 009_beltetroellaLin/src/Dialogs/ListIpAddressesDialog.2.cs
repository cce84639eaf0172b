/*
 * Dialog with a bool parameter that closes on a mouse press over its root border and, on any
 * dismissal, resets the IP list view model's State to None.
 */
#nullable enable
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Dialogs;

public class ListIpAddressesDialog : BaseDialogControl<bool>, IListIpAddressesDialog
{
    private const string BorderRootName = "BorderRoot";
    private Border? _borderRoot;
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _borderRoot = GetTemplateChild(BorderRootName) as Border;

        if (_borderRoot is not null)
            _borderRoot.MouseDown += (_, _) => Dismiss();
    }

    /// <summary>
    /// Completes the dialog with Cancel before resetting State, so the reset runs for border
    /// presses, the secondary and close buttons, and direct calls alike.
    /// </summary>
    public override void Dismiss()
    {
        base.Dismiss();

        ViewModelLocator.ChangeIpAddressViewModel.State = IpListState.None;
    }
}
