/*
 * While IsNumeric is true on a TextBox, typed input and pasted input are rejected unless they
 * consist only of digits. Setting it back to false detaches both handlers. Elements that are not a
 * TextBox are ignored. The callback runs only when the value actually changes, so a TextBox never
 * gets a second copy of either handler.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace beltetro.ellaLin.Assets.AttachedProps;

public static class NumericInputBehavior
{
    public static readonly DependencyProperty IsNumericProperty =
        DependencyProperty.RegisterAttached("IsNumeric", typeof(bool), typeof(NumericInputBehavior),
            new UIPropertyMetadata(false, OnIsNumericChanged));

    public static bool GetIsNumeric(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsNumericProperty);
    }

    public static void SetIsNumeric(DependencyObject obj, bool value)
    {
        obj.SetValue(IsNumericProperty, value);
    }

    private static void OnIsNumericChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TextBox textBox)
        {
            if ((bool)e.NewValue)
            {
                textBox.PreviewTextInput += TextBox_PreviewTextInput;
                DataObject.AddPastingHandler(textBox, OnPaste);
            }
            else
            {
                textBox.PreviewTextInput -= TextBox_PreviewTextInput;
                DataObject.RemovePastingHandler(textBox, OnPaste);
            }
        }
    }

    private static void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Marking the event handled drops the input. For example, "7" passes, while "-" or "." is
        // blocked, so signs and decimal points cannot be typed.
        e.Handled = !IsTextNumeric(e.Text);
    }
    
    private static void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        // A paste with no text format, such as an image, is cancelled outright.
        if (e.DataObject.GetDataPresent(DataFormats.Text))
        {
            var pasteText = e.DataObject.GetData(DataFormats.Text) as string;
            if (!IsTextNumeric(pasteText))
                e.CancelCommand();
        }
        else
        {
            e.CancelCommand();
        }
    }

    private static bool IsTextNumeric(string text)
    {
        // The pattern needs at least one digit, so an empty string fails. `\d` is not limited to
        // ASCII and also accepts other Unicode decimal digits.
        return Regex.IsMatch(text, @"^\d+$");
    }
}
