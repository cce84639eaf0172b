using System.Windows.Controls;

namespace beltetro.ellaLin.Pages;

public partial class SpeedtestPage : UserControl
{
}
