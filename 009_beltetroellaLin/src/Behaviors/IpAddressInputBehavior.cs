/*
 * Restricts a TextBox to text shaped like a partial dotted IPv4 address, checking both typed and
 * pasted input. Each check builds the text the box would hold after the edit, with the current
 * selection replaced, and accepts it only if it fits the partial pattern. Rejected typing is
 * marked handled and rejected pastes are cancelled; handlers are hooked in OnAttached and removed
 * in OnDetaching.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace beltetro.ellaLin.Behaviors
{
    public class IpAddressInputBehavior : Behavior<TextBox>
    {
        private static readonly Regex AllowedRegex = new(@"^[0-9.]*$");
        /// <summary>
        /// Up to four groups of one to three digits, each ending in a dot or at the end, so
        /// "192.168." passes while "1234" and "1..2" fail.
        /// </summary>
        private static readonly Regex PartialIpRegex = new Regex(@"^(\d{1,3}(\.|$)){0,4}$");

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.PreviewTextInput += OnPreviewTextInput;
            DataObject.AddPastingHandler(AssociatedObject, OnPaste);
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.PreviewTextInput -= OnPreviewTextInput;
            DataObject.RemovePastingHandler(AssociatedObject, OnPaste);
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsTextAllowed(e.Text,
                AssociatedObject.Text,
                AssociatedObject.SelectionStart,
                AssociatedObject.SelectionLength);
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes without text data, or whose text is not a string, are cancelled outright.
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            if (e.DataObject.GetData(DataFormats.Text) is not string pasteText)
            {
                e.CancelCommand();
                return;
            }

            var box = AssociatedObject;
            string newText = box.Text.Remove(box.SelectionStart, box.SelectionLength)
                .Insert(box.SelectionStart, pasteText);

            if (!PartialIpRegex.IsMatch(newText))
                e.CancelCommand();
        }

        private static bool IsTextAllowed(string input, string currentText, int selectionStart, int selectionLength)
        {
            // The character check rejects letters before the whole-text pattern is tried.
            if (!AllowedRegex.IsMatch(input))
                return false;

            string newText = currentText.Remove(selectionStart, selectionLength).Insert(selectionStart, input);
            return PartialIpRegex.IsMatch(newText);
        }
    }
}
