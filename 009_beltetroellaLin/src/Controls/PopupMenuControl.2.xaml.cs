/*
 * Code-behind for a popup menu whose set-as-default handler only shows a fixed message box.
 */
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls;

public partial class PopupMenuControl : UserControl
{
    public PopupMenuControl()
    {
        InitializeComponent();
    }


    private void SetDefault_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Сервер выбран по умолчанию.");
    }
}
