namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

public interface IL2TpPptpPasswordDialog
{
}
