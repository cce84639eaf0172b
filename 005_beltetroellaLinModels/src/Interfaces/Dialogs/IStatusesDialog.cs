namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// Shows the statuses of the running operations.
/// </summary>
public interface IStatusesDialog : IDialog<bool>;
