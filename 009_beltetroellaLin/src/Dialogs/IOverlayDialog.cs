namespace beltetro.ellaLin.Dialogs;

/// <summary>
/// An overlay dialog placed in the main window (BaseDialogControl): a dialog that closes hands focus
/// back to the last other one still shown, and modals inside one leave focus to it.
/// </summary>
public interface IOverlayDialog
{
    bool IsShown { get; }

    void FocusSelf();
}
