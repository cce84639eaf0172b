/*
 * Forwards mouse enter and leave events from a Border to the CustomRadioButton it directly wraps,
 * so hovering over the border runs the button's own hover handlers.
 */
using beltetro.ellaLin.Controls;
using beltetro.ellaLin.Resources.Lang;
using System.Windows.Controls;
using System.Windows.Input;

namespace beltetro.ellaLin.Pages.SettingsPages;

public partial class LanguagePage : UserControl
{
    public LanguagePage()
    {
        InitializeComponent();
    }

    private void Border_MouseEnter(object sender,
        MouseEventArgs e)
    {
        if (sender is Border brd)
        {
            // Null event args are passed; other senders or child types are ignored.
            if (brd.Child is CustomRadioButton rdb)
                rdb.OnMouseEnter(rdb, null);
        }
    }

    private void Border_MouseLeave(object sender,
        MouseEventArgs e)
    {
        if (sender is Border brd)
        {
            if (brd.Child is CustomRadioButton rdb)
                rdb.OnMouseLeave(rdb, null);
        }
    }
}
