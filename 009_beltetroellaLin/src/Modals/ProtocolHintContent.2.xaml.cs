using System.Windows.Controls;

namespace beltetro.ellaLin.Modals
{
    public partial class ProtocolHintContent : UserControl
    {
        /// <summary>
        /// Content-only control with no code-behind logic.
        /// </summary>
        public ProtocolHintContent() => InitializeComponent();
    }
}
