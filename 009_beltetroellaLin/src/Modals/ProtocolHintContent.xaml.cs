/*
 * Code-behind for a protocol hint view that only loads its XAML.
 */
using System.Windows.Controls;

namespace beltetro.ellaLin.Modals;

public partial class ProtocolHintContent : UserControl
{
    public ProtocolHintContent()
    {
        InitializeComponent();
    }
}
