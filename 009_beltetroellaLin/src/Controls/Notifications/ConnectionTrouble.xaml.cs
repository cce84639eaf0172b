/*
 * Code-behind for a notification user control; its constructor only loads the associated XAML
 * markup.
 */
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls.Notifications
{
    /// <summary>
    /// Логика взаимодействия для ConnectionTrouble.xaml
    /// </summary>
    public partial class ConnectionTrouble : UserControl
    {
        public ConnectionTrouble()
        {
            InitializeComponent();
        }
    }
}
