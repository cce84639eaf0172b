using beltetro.ellaLin.Models.Dialogs;

namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// Shows the details of a failed request.
/// </summary>
public interface IStatusErrorDialog : IDialog<StatusErrorDialogParams>;
