/*
 * Shows the IP-address list dialog and voices the shared ChangeIpAddressViewModel's progress
 * through live announcements while the dialog is open. OnApplyTemplate makes a mouse press on the
 * root border call Dismiss and subscribes once to the view model's PropertyChanged.
 * OnViewModelPropertyChanged then turns the view model's state changes into announcements, but
 * only while IsShown. Dismiss resets the view model's State to None after closing.
 */
using System.Windows;
using System.Windows.Controls;
using beltetro.ellaLin.Infrastructure.Extensions;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.ViewModels;
using Binding = System.Windows.Data.Binding;

namespace beltetro.ellaLin.Dialogs;

public class ListIpAddressesDialog : BaseDialogControl<bool>, IListIpAddressesDialog
{
    #region Fields

    private const string BorderRootName = "BorderRoot";
    private const string TryAgainButtonName = "SyncFailedTryAgainButton";
    /// <summary>
    /// All three announcements in this dialog pass this same activity id.
    /// </summary>
    private const string ListIpActivityId = "listIpState";

    private Border? _borderRoot;
    private Button? _tryAgainButton;
    /// <summary>
    /// Set once the handler is attached, so a second OnApplyTemplate call does not subscribe twice.
    /// </summary>
    private bool _isSubscribed;

    /// <summary>The full content is not announced; state changes are announced through
    /// live announcements instead.</summary>
    protected override bool AnnouncesFullContent => false;

    #endregion

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _borderRoot = GetTemplateChild(BorderRootName) as Border;
        _tryAgainButton = GetTemplateChild(TryAgainButtonName) as Button;

        if (_borderRoot is not null)
        {
            // A mouse press on the root border, or one bubbling up from an element inside it,
            // dismisses the dialog.
            _borderRoot.MouseDown += (_, _) => Dismiss();
        }

        // Track the view model's synchronization state so the dialog announces what it is
        // doing (updating / connection error + retry) instead of presenting a silent panel.
        if (!_isSubscribed)
        {
            ViewModelLocator.ChangeIpAddressViewModel.PropertyChanged += OnViewModelPropertyChanged;
            _isSubscribed = true;
        }
    }

    public override void Dismiss()
    {
        base.Dismiss();

        // Resets the shared view model so the next showing does not start in the state the last
        // session left behind.
        ViewModelLocator.ChangeIpAddressViewModel.State = IpListState.None;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The view model is shared and can raise changes while the dialog is closed; nothing is
        // announced then.
        if (!IsShown)
        {
            return;
        }

        var viewModel = ViewModelLocator.ChangeIpAddressViewModel;

        switch (e.PropertyName)
        {
            // Only the change to visible is announced: the error title and description are joined
            // and trimmed, and focus moves to the retry button.
            case nameof(ChangeIpAddressViewModel.IsTryAgainButtonVisible)
                when viewModel.IsTryAgainButtonVisible:
                AnnounceLive(
                    $"{GetDialogResource("ErrorAuthorization")}. {GetDialogResource("ErrorAuthorizationDescription")}"
                        .Trim(),
                    ListIpActivityId);
                MoveFocusTo(_tryAgainButton);
                break;

            case nameof(ChangeIpAddressViewModel.State)
                when viewModel.State == IpListState.UpdatingIpAddress:
                AnnounceLive(GetDialogResource("ListIpString"), ListIpActivityId);
                break;

            // Synchronization text is read only when no update is running and no error is showing,
            // so it does not talk over those two announcements.
            case nameof(ChangeIpAddressViewModel.SynchronizationString)
                when viewModel.State == IpListState.None && !viewModel.IsTryAgainButtonVisible:
                AnnounceLive(viewModel.SynchronizationString, ListIpActivityId);
                break;
        }
    }
}
