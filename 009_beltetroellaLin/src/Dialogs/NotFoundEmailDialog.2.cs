/*
 * Hosts an EmailTroubleModal from its template inside the base dialog and maps the modal's events
 * onto the dialog result. The modal's close request and a mouse press on the root border end the
 * dialog with Cancel. The modal's switch-email button ends it with Success.
 */
#nullable enable
using System.Threading.Tasks;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Modals;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Dialogs;

public class NotFoundEmailDialog : BaseDialogControl<bool>, INotFoundEmailDialog
{
    private readonly TaskCompletionSource<bool> _applyTemplateTaskSource;
    private EmailTroubleModal? _emailTroubleModal;
    private const string EmailTroubleModalName = "EmailTroubleModal";
    private const string BorderRootName = "BorderRoot";
    private Border? _borderRoot;

    public NotFoundEmailDialog()
    {
        _applyTemplateTaskSource = new TaskCompletionSource<bool>();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _emailTroubleModal = GetTemplateChild(EmailTroubleModalName) as EmailTroubleModal;
        _borderRoot = GetTemplateChild(BorderRootName) as Border;
        // Without the modal part neither handler is attached, leaving only the base buttons and
        // the border to close the dialog.
        if (_emailTroubleModal is not null)
        {
            _emailTroubleModal.CloseRequested += (_, _) => Dismiss();
            _emailTroubleModal.SwithEmailButton.Click += (_, _) => ApproveClose();
        }

        if (_borderRoot is not null)
            _borderRoot.MouseDown += (_, _) => Dismiss();

        _applyTemplateTaskSource.TrySetResult(true);
    }
}
