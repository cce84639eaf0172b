using beltetro.ellaLin.Models.Dialogs;

namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// Shows the progress of a long operation, which the user may cancel.
/// </summary>
public interface IProgressDialog : IDialog<ProgressDialogParams>;
