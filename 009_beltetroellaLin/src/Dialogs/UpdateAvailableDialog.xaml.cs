/*
 * Update prompt whose two template buttons end the dialog with a success or fail result. Dismissal
 * also counts as fail. ApproveClose completes the base DismissTaskSource directly, with Parameter
 * set to true only for success.
 */
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Dialogs
{
    public class UpdateAvailableDialog : BaseDialogControl<bool>, IUpdateAvailableDialog
    {
        private const string UpdateButtonName = "UpdateButton";
        private const string LaterButtonName = "LaterButton";

        private Button _updateButton;
        private Button _laterButton;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _updateButton = GetTemplateChild(UpdateButtonName) as Button;
            _laterButton = GetTemplateChild(LaterButtonName) as Button;

            ConfigureControls();
        }

        /// <summary>
        /// TrySetResult ignores every call after the first, so a later click or dismissal cannot
        /// change the result already reported.
        /// </summary>
        public void ApproveClose(OperationResult operationResult)
        {
            DismissTaskSource?.TrySetResult(new Models.DialogResult
            {
                OperationResult = operationResult,
                Parameter = operationResult == OperationResult.Success
            });
        }

        private void ConfigureControls()
        {
            // A missing button is skipped, and its choice then stays reachable only through
            // Dismiss.
            if (_updateButton != null)
            {
                _updateButton.Click += (_, _) => ApproveClose(OperationResult.Success);
            }

            if (_laterButton != null)
            {
                _laterButton.Click += (_, _) => ApproveClose(OperationResult.Fail);
            }
        }

        /// <summary>
        /// Closing without a choice reports the same fail result as the later button, instead of
        /// the base behaviour.
        /// </summary>
        public override void Dismiss()
        {
            ApproveClose(OperationResult.Fail);
        }
    }
}
