/*
 * Declares a bool-result dialog with no members of its own, so everything it does comes from
 * BaseDialogControl.
 */
using beltetro.ellaLin.Models.Interfaces.Dialogs;

namespace beltetro.ellaLin.Dialogs;
public class ObfuscationHelpDialog : BaseDialogControl<bool>, IObfuscationHelpDialog;
