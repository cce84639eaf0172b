/*
 * Dialog with no parameters of its own. Applying its template runs an empty configuration hook and
 * then completes a task that marks the template as applied.
 */
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using System.Threading.Tasks;

namespace beltetro.ellaLin.Dialogs
{
    public class StatusesDialog : BaseDialogControl<bool>, IStatusesDialog
    {
        private readonly TaskCompletionSource<bool> _applyTemplateTaskSource = new TaskCompletionSource<bool>();

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            ConfigureControls();
            _applyTemplateTaskSource.TrySetResult(true);
        }

        private void ConfigureControls()
        {
        }
    }
}
