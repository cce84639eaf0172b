namespace beltetro.ellaLin.Models.Dialogs;

/// <summary>
/// The country requested and the texts of the server request dialog.
/// </summary>
public class ServerByRequestDialogParams
{
   public Server.ServerByRequest ServerByRequest { get; set; }
   public string CountrySupportText { get; set; } = string.Empty;
   public string ServerRequestText { get; set; } = string.Empty;
}
