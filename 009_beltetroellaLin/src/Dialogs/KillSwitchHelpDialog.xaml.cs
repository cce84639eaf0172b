/*
 * This help dialog uses only the base overlay behaviour and its own template.
 */
namespace beltetro.ellaLin.Dialogs;

using System.Windows;
using Models;
using Models.Interfaces.Dialogs;

public class KillSwitchHelpDialog : BaseDialogControl<bool>, IKillSwitchHelpDialog
{
}
