/*
 * Exposes the sidebar button to UI Automation as a Button that supports both Invoke and Toggle,
 * with its Text as the accessible name. Invoke and Toggle both go through the owner's click path.
 * The owner calls RaiseToggleChanged whenever IsSelected changes, so clients see the ToggleState
 * update.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace beltetro.ellaLin.Controls;

public class SettingsSidebarButtonAutomationPeer
    : FrameworkElementAutomationPeer, IInvokeProvider, IToggleProvider
{
    private readonly SettingsSidebarButton _owner;

    public SettingsSidebarButtonAutomationPeer(SettingsSidebarButton owner)
        : base(owner)
    {
        _owner = owner;
    }

    protected override AutomationControlType GetAutomationControlTypeCore()
    {
        return AutomationControlType.Button;
    }

    protected override string GetClassNameCore()
    {
        return nameof(SettingsSidebarButton);
    }

    protected override string GetNameCore()
    {
        // A null or empty Text falls back to the base name lookup.
        return string.IsNullOrEmpty(_owner.Text) ? base.GetNameCore() : _owner.Text;
    }

    public override object GetPattern(PatternInterface patternInterface)
    {
        // Returning this for both patterns is what makes the class's Invoke and Toggle members
        // reachable.
        if (patternInterface == PatternInterface.Invoke
            || patternInterface == PatternInterface.Toggle)
        {
            return this;
        }

        return base.GetPattern(patternInterface);
    }

    public void Invoke()
    {
        _owner.InvokeFromAutomation();
    }

    public ToggleState ToggleState => _owner.IsSelected ? ToggleState.On : ToggleState.Off;

    /// <summary>
    /// Toggle only ever turns the button on: when it is already selected, this does nothing, so
    /// automation cannot deselect it.
    /// </summary>
    public void Toggle()
    {
        if (!_owner.IsSelected)
        {
            _owner.InvokeFromAutomation();
        }
    }

    public void RaiseToggleChanged(bool oldValue, bool newValue)
    {
        RaisePropertyChangedEvent(
            TogglePatternIdentifiers.ToggleStateProperty,
            oldValue ? ToggleState.On : ToggleState.Off,
            newValue ? ToggleState.On : ToggleState.Off);
    }
}
