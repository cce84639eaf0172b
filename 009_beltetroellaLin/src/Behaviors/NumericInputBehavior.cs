/*
 * Keeps a TextBox to digits only by blocking typed input and pastes that contain anything other
 * than 0 to 9; the handlers are attached and detached together with the behavior.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace beltetro.ellaLin.Behaviors
{
    public class NumericInputBehavior : Behavior<TextBox>
    {
        private static readonly Regex NumericRegex = new(@"^[0-9]*$");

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
            // Marking the event handled stops the characters from reaching the box.
            e.Handled = !IsTextAllowed(e.Text);
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Only the pasted text itself is tested, not the text it would form; an empty string
            // matches the pattern and is allowed, and non-text pastes are cancelled.
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                var text = e.DataObject.GetData(DataFormats.Text) as string;
                if (text != null && !IsTextAllowed(text))
                    e.CancelCommand();
            }
            else e.CancelCommand();
        }

        private static bool IsTextAllowed(string text) => NumericRegex.IsMatch(text);
    }
}
