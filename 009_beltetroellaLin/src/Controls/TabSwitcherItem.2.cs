/*
 * Plain data pair of a display label and the command it triggers.
 */
using System.Windows.Input;

namespace beltetro.ellaLin.Controls;

public class TabSwitcherItem
{
    public string Label { get; set; }
    public ICommand Command { get; set; }
}
