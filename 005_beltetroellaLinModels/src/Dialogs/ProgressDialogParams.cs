namespace beltetro.ellaLin.Models.Dialogs;

/// <summary>
/// What the progress dialog shows; cancelling it cancels CancellationTokenSource.
/// </summary>
public class ProgressDialogParams(string title, string description, CancellationTokenSource cancellationTokenSource)
{
   public string Title { get; } = title;
   public string Description { get; } = description;
   public CancellationTokenSource CancellationTokenSource { get; } = cancellationTokenSource;
}
