using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using beltetro.ellaLin.Controls;
using beltetro.ellaLin.Dialogs;
using beltetro.ellaLin.Models.Interfaces.Dialogs;

namespace beltetro.ellaLin.Modals;

public partial class EmailTroubleModal : UserControl
{
    /// <summary>
    /// Element to give focus back to when the modal hides. It is cleared after each use.
    /// </summary>
    private IInputElement? _previouslyFocusedElement;

    /// <summary>
    /// Read in this order and joined into one spoken announcement.
    /// </summary>
    private static readonly string[] ContentResourceKeys =
    {
        "EmailNotFoundString",
        "EmailInstructionFirstString",
        "EmailInstructionSecondString",
        "EmailInstructionThirdString",
        "EmailInstructionFourthString"
    };

    public event EventHandler? CloseRequested;

    public EmailTroubleModal()
    {
        InitializeComponent();

        CloseButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        CrossBtn.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        IsVisibleChanged += OnIsVisibleChanged;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // When the modal sits inside an IOverlayDialog, it leaves focus handling to that dialog.
        if (IsInsideBaseDialog())
            return;

        if (IsVisible)
        {
            _previouslyFocusedElement = Keyboard.FocusedElement;
            // Cycle keeps Tab and arrow keys inside the modal instead of letting focus leave it.
            KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
            KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Cycle);

            // Deferred to Input priority so the button can take focus. The IsVisible check drops
            // the work if the modal was hidden in the meantime.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                if (!IsVisible)
                    return;

                CrossBtn.Focus();
                Keyboard.Focus(CrossBtn);
                AnnounceContent();
            }));
        }
        else
        {
            RestoreFocus();
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is handled here only when the modal stands alone.
        if (IsInsideBaseDialog())
            return;

        if (e.Key == Key.Escape)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }

    private void AnnounceContent()
    {
        // Missing or blank resources are skipped, so three found strings become "A. B. C". If none
        // are found, nothing is announced.
        var parts = new System.Collections.Generic.List<string>();
        foreach (var key in ContentResourceKeys)
        {
            var value = Application.Current?.TryFindResource(key)?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
                parts.Add(value.Trim());
        }

        var combined = string.Join(". ", parts);
        if (string.IsNullOrWhiteSpace(combined))
            return;

        // Also stored as the close button's help text, so it can be heard again when that button
        // has focus.
        AutomationProperties.SetHelpText(CrossBtn, combined);

        var peer = UIElementAutomationPeer.FromElement(this)
                   ?? UIElementAutomationPeer.CreatePeerForElement(this);
        if (peer == null)
            return;

        peer.RaiseNotificationEvent(
            AutomationNotificationKind.ActionCompleted,
            AutomationNotificationProcessing.ImportantMostRecent,
            combined,
            "emailTrouble");
    }

    private void RestoreFocus()
    {
        var toFocus = _previouslyFocusedElement;
        _previouslyFocusedElement = null;

        // Nothing is refocused if the earlier element is not a FrameworkElement or is now hidden,
        // disabled or not focusable.
        if (toFocus is not FrameworkElement fe || !fe.IsVisible || !fe.IsEnabled || !fe.Focusable)
            return;

        if (fe is Window)
            return;

        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            fe.Focus();
            Keyboard.Focus(fe);
        }));
    }

    /// <summary>
    /// Walks visual parents up to the root. Before the modal is attached to a visual tree, this
    /// returns false.
    /// </summary>
    private bool IsInsideBaseDialog()
    {
        DependencyObject? current = this;
        while (current != null)
        {
            if (current is IOverlayDialog)
                return true;

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }
}
