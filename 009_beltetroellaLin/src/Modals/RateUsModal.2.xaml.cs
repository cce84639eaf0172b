using System.Windows.Controls;

namespace beltetro.ellaLin.Modals
{
    /// <summary>
    /// Interaction logic for RateUsModal.xaml
    /// </summary>
    public partial class RateUsModal : UserControl
    {
        /// <summary>
        /// Content-only control with no code-behind logic.
        /// </summary>
        public RateUsModal()
        {
            InitializeComponent();
        }
    }
}
