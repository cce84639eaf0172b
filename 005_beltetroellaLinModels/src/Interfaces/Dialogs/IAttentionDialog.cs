using beltetro.ellaLin.Models.Dialogs;

namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// Asks the user to confirm or dismiss a notice.
/// </summary>
public interface IAttentionDialog : IDialog<CustomDialogParams>;
