namespace beltetro.ellaLin.Models.Dialogs;

public class CustomDialogParams
{
}
