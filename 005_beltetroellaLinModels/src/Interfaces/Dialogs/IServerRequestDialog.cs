using beltetro.ellaLin.Models.Dialogs;

namespace beltetro.ellaLin.Models.Interfaces.Dialogs;

/// <summary>
/// Requests a server in a country that the list lacks.
/// </summary>
public interface IServerRequestDialog : IDialog<ServerByRequestDialogParams>;
