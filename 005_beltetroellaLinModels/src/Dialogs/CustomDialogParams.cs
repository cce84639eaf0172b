namespace beltetro.ellaLin.Models.Dialogs;

/// <summary>
/// Texts and options of the attention dialog. A null SecondaryButtonText shows one button.
/// </summary>
public class CustomDialogParams
{
   public string Title { get; set; } = string.Empty;
   public string Description { get; set; } = string.Empty;
   public string PrimaryButtonText { get; set; } = string.Empty;
   public string? SecondaryButtonText { get; set; }
   public bool CanClose { get; set; } = true;
   public bool NeedShowDontShowAgain { get; set; }
}
