namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// A dialog drawn over the window; IsShown is true while it is open.
/// </summary>
public interface IOverlayDialog
{
   bool IsShown { get; }

   void FocusSelf();
}
