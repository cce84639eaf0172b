/*
 * Adds no members to BaseDialogControl<bool>, so all showing and closing behavior is inherited.
 */
#nullable enable
using beltetro.ellaLin.Models.Interfaces.Dialogs;

namespace beltetro.ellaLin.Dialogs;

public class KillSwitchHelpDialog : BaseDialogControl<bool>, IKillSwitchHelpDialog
{
    
}
