/*
 * Holds a label and the command it triggers, with no behavior.
 */
using System.Windows.Input;

namespace beltetro.ellaLin.Controls;

public class TabSwitcherItem
{
    public string Label { get; set; }
    public ICommand Command { get; set; }
}
