using System.Windows.Controls;

namespace beltetro.ellaLin.Modals
{
    /// <summary>
    /// Interaction logic for ThemeChangeModal.xaml
    /// </summary>
    public partial class ThemeChangeModal : UserControl
    {
        /// <summary>
        /// Content-only control with no code-behind logic.
        /// </summary>
        public ThemeChangeModal()
        {
            InitializeComponent();
        }
    }
}
