/*
 * Hosts an EmailTroubleModal inside a dialog that can close in one of two ways. The modal's close
 * request or a mouse press on the root border dismisses the dialog, while the switch-email button
 * approves the close. Template parts are looked up in OnApplyTemplate, and a part that is not
 * found simply leaves its handlers unwired.
 */
using System.Windows;
using System.Windows.Controls;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Modals;
using Binding = System.Windows.Data.Binding;

namespace beltetro.ellaLin.Dialogs;

public class NotFoundEmailDialog : BaseDialogControl<bool>, INotFoundEmailDialog
{
    #region Fields

    private const string EmailTroubleModalName = "EmailTroubleModal";
    private const string BorderRootName = "BorderRoot";

    private readonly TaskCompletionSource<bool> _applyTemplateTaskSource = new();

    private EmailTroubleModal? _emailTroubleModal;
    private Border? _borderRoot;

    #endregion

    #region Public methods

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _emailTroubleModal = GetTemplateChild(EmailTroubleModalName) as EmailTroubleModal;
        _borderRoot = GetTemplateChild(BorderRootName) as Border;

        if (_emailTroubleModal is not null)
        {
            _emailTroubleModal.CloseRequested += (_, _) => Dismiss();
            // Switching email counts as approval, unlike the other two close paths, which dismiss.
            _emailTroubleModal.SwithEmailButton.Click += (_, _) => ApproveClose();
        }

        if (_borderRoot is not null)
        {
            _borderRoot.MouseDown += (_, _) => Dismiss();
        }

        _applyTemplateTaskSource.TrySetResult(true);
    }

    #endregion
}
