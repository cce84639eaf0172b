/*
 * Forwards mouse enter and leave from each Border to the CustomRadioButton it wraps, so hovering
 * anywhere on the border runs the radio button's own hover handling.
 */
using System.Windows.Controls;
using System.Windows.Input;
using beltetro.ellaLin.Controls;

namespace beltetro.ellaLin.Pages.SettingsPages;

public partial class LanguagePage : UserControl
{
    public LanguagePage()
    {
        InitializeComponent();
    }

    private void Border_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Border border && border.Child is CustomRadioButton radioButton)
        {
            // The radio button is passed itself as sender, and the event arguments are null.
            radioButton.OnMouseEnter(radioButton, null);
        }
    }

    private void Border_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Border border && border.Child is CustomRadioButton radioButton)
        {
            radioButton.OnMouseLeave(radioButton, null);
        }
    }
}
