namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// A dialog shown over the window with a parameter of type T; ShowAsync ends when it is closed.
/// </summary>
public interface IDialog<in T>
{
   Task<DialogResult> ShowAsync(T parameter = default!);
   void Dismiss();
}
