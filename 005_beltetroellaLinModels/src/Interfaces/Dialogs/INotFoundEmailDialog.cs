namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

public interface INotFoundEmailDialog
{
}
