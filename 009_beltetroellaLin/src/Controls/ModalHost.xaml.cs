/*
 * Shows dialog content inside an overlay with a title and up to two text buttons. The overlay
 * closes through one command, which is reached by Escape, by a click on the bare backdrop, and
 * through CloseButtonCommand. It also moves keyboard focus each time it is shown or hidden. On
 * showing, it remembers the focused element, waits 100 ms, and then focuses the first usable
 * button in the content, or else the title or the close button. It attaches the visible dialog
 * text to that element as automation text. On hiding, focus goes back to the remembered element,
 * or else to a shared return-focus hint, or else to the first focusable element of the main frame
 * or main window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using beltetro.ellaLin.Infrastructure.Extensions;

namespace beltetro.ellaLin.Controls
{
    /// <summary>
    /// Host control that renders a modal overlay with title and buttons.
    /// </summary>
    public partial class ModalHost : UserControl
    {
        /// <summary>
        /// Holds the element that had keyboard focus when the modal last became visible;
        /// RestorePreviousFocus reads and clears it.
        /// </summary>
        private IInputElement? _previouslyFocused;

        public static readonly DependencyProperty ModalContentProperty =
            DependencyProperty.Register(nameof(ModalContent), typeof(object), typeof(ModalHost), new PropertyMetadata(null));

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(ModalHost), new PropertyMetadata(null));

        public static readonly DependencyProperty PrimaryButtonTextProperty =
            DependencyProperty.Register(nameof(PrimaryButtonText), typeof(string), typeof(ModalHost), new PropertyMetadata(null, OnButtonsChanged));

        public static readonly DependencyProperty SecondaryButtonTextProperty =
            DependencyProperty.Register(nameof(SecondaryButtonText), typeof(string), typeof(ModalHost), new PropertyMetadata(null, OnButtonsChanged));

        public static readonly DependencyProperty PrimaryButtonCommandProperty =
            DependencyProperty.Register(nameof(PrimaryButtonCommand), typeof(ICommand), typeof(ModalHost), new PropertyMetadata(null));

        public static readonly DependencyProperty SecondaryButtonCommandProperty =
            DependencyProperty.Register(nameof(SecondaryButtonCommand), typeof(ICommand), typeof(ModalHost), new PropertyMetadata(null));

        public static readonly DependencyProperty CloseButtonCommandProperty =
            DependencyProperty.Register(nameof(CloseButtonCommand), typeof(ICommand), typeof(ModalHost), new PropertyMetadata(null));

        /// <summary>
        /// Only UpdateHasAnyButton sets this, from the two button texts; the commands play no part
        /// in it.
        /// </summary>
        public static readonly DependencyProperty HasAnyButtonProperty =
            DependencyProperty.Register(nameof(HasAnyButton), typeof(bool), typeof(ModalHost), new PropertyMetadata(false));

        public object? ModalContent
        {
            get => GetValue(ModalContentProperty);
            set => SetValue(ModalContentProperty, value);
        }

        public string? Title
        {
            get => (string?)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string? PrimaryButtonText
        {
            get => (string?)GetValue(PrimaryButtonTextProperty);
            set => SetValue(PrimaryButtonTextProperty, value);
        }

        public string? SecondaryButtonText
        {
            get => (string?)GetValue(SecondaryButtonTextProperty);
            set => SetValue(SecondaryButtonTextProperty, value);
        }

        public ICommand? PrimaryButtonCommand
        {
            get => (ICommand?)GetValue(PrimaryButtonCommandProperty);
            set => SetValue(PrimaryButtonCommandProperty, value);
        }

        public ICommand? SecondaryButtonCommand
        {
            get => (ICommand?)GetValue(SecondaryButtonCommandProperty);
            set => SetValue(SecondaryButtonCommandProperty, value);
        }

        public ICommand? CloseButtonCommand
        {
            get => (ICommand?)GetValue(CloseButtonCommandProperty);
            set => SetValue(CloseButtonCommandProperty, value);
        }

        public bool HasAnyButton
        {
            get => (bool)GetValue(HasAnyButtonProperty);
            private set => SetValue(HasAnyButtonProperty, value);
        }

        private static void OnButtonsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ModalHost host)
                host.UpdateHasAnyButton();
        }

        private void UpdateHasAnyButton()
        {
            // True when at least one text is non-empty. For example, Primary "OK" with Secondary
            // null gives true, while both null or "" gives false. Whitespace-only text still
            // counts as a button.
            HasAnyButton = !string.IsNullOrEmpty(PrimaryButtonText) || !string.IsNullOrEmpty(SecondaryButtonText);
        }

        public ModalHost()
        {
            InitializeComponent();

            // Cycle makes Tab and the arrow keys wrap around inside ModalRoot instead of moving
            // out of the dialog.
            KeyboardNavigation.SetTabNavigation(ModalRoot, KeyboardNavigationMode.Cycle);
            KeyboardNavigation.SetDirectionalNavigation(ModalRoot, KeyboardNavigationMode.Cycle);

            IsVisibleChanged += OnModalHostIsVisibleChanged;
            // PreviewKeyDown tunnels down from this control, so Escape is seen here before a
            // focused child inside the content can handle it.
            PreviewKeyDown += OnModalPreviewKeyDown;
        }

        private void OnModalPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseButtonCommand?.Execute(null);
                // The key is marked handled even when no close command is set, so Escape goes no
                // further.
                e.Handled = true;
            }
        }

        private void Overlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource equals Overlay only when the press hits the backdrop itself. Presses
            // inside the dialog arrive with a child as source and leave it open.
            if (e.OriginalSource == Overlay)
                CloseButtonCommand?.Execute(null);
        }

        private void OnModalHostIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool visible && visible)
            {
                // Captured at the moment of showing, before focus moves into the dialog.
                _previouslyFocused = Keyboard.FocusedElement;
                // Focus moves on a one-shot timer rather than at once; the tick stops the timer so
                // it fires a single time.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    // If the modal was hidden again within the 100 ms, nothing is focused, because
                    // the hide path has already restored focus.
                    if (!IsVisible) return;
                    FocusInitialElement();
                };
                timer.Start();
            }
            else
            {
                RestorePreviousFocus();
            }
        }

        private void FocusInitialElement()
        {
            // Gathered before focusing so the text can be attached to whichever element receives
            // focus.
            var reason = CollectDialogText(ModalContentBorder);

            var button = FindFirstFocusableButton();
            if (button != null)
            {
                // HelpText lets assistive tools read the dialog text along with the button's own
                // label.
                if (!string.IsNullOrWhiteSpace(reason))
                    AutomationProperties.SetHelpText(button, reason);
                button.Focus();
                Keyboard.Focus(button);
            }
            else
            {
                // Without a usable button, the title text is focused if it is visible, otherwise
                // the close button; on these, the dialog text becomes the automation name.
                var fallback = ModalTitleText is { IsVisible: true } tb ? (FrameworkElement)tb : CrossBtn;
                if (!string.IsNullOrWhiteSpace(reason))
                    AutomationProperties.SetName(fallback, reason);
                fallback.Focus();
                Keyboard.Focus(fallback);
            }
        }

        /// <summary>
        /// Returns the first descendant, in GetDescendants order, that is a visible, enabled,
        /// focusable button other than the close button; null if there is none.
        /// </summary>
        private ButtonBase? FindFirstFocusableButton()
        {
            foreach (var child in ModalContentBorder.GetDescendants())
            {
                if (child is ButtonBase btn && btn.Focusable && btn.IsVisible && btn.IsEnabled && btn != CrossBtn)
                    return btn;
            }
            return null;
        }

        private string? CollectDialogText(DependencyObject root)
        {
            // Keeps only visible, non-blank TextBlocks that are not inside a button, so button
            // captions stay out of the dialog text.
            var blocks = root
                .GetDescendantsOfType<TextBlock>()
                .Where(tb => tb.IsVisible && !string.IsNullOrWhiteSpace(tb.Text) && !HasButtonAncestor(root, tb))
                .Select(tb => tb.Text.Trim());
            // For example, "Warning" and " Disk is full " become "Warning. Disk is full". With no
            // matching blocks the method returns null.
            var text = string.Join(". ", blocks);
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        private static bool HasButtonAncestor(DependencyObject stopAt, DependencyObject node)
        {
            // Walks up from the parent of node and stops at stopAt or at the top, so a button
            // above stopAt is not counted.
            for (var parent = VisualTreeHelper.GetParent(node); parent != null && parent != stopAt; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is ButtonBase)
                    return true;
            }
            return false;
        }

        private void RestorePreviousFocus()
        {
            var target = _previouslyFocused;
            // Cleared at once so that a later hide without a new show does not refocus the same
            // element.
            _previouslyFocused = null;

            // Queued at Input priority, so pending work of higher priority, such as layout and
            // rendering, runs first; target is captured in the closure.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                var hint = Dialogs.DialogReturnFocusHint.Target;
                // Every restore consumes the hint, even when the remembered element wins, so the
                // hint cannot carry over to a later dialog.
                Dialogs.DialogReturnFocusHint.Target = null;

                // The remembered element is used only if it is still visible, enabled and
                // focusable; a Window is skipped.
                if (target is FrameworkElement fe && fe.IsVisible && fe.IsEnabled && fe.Focusable && fe is not Window)
                {
                    fe.Focus();
                    Keyboard.Focus(fe);
                    return;
                }

                if (hint is FrameworkElement hintFe && hintFe.IsVisible && hintFe.IsEnabled && hintFe.Focusable && hintFe is not Window)
                {
                    hintFe.Focus();
                    Keyboard.Focus(hintFe);
                    return;
                }

                var mainWindow = Application.Current?.MainWindow;
                DependencyObject? root = null;
                if (mainWindow != null)
                    root = (DependencyObject?)mainWindow.GetDescendantsOfType<Frame>().FirstOrDefault(f => f.Name == "MainFrame") ?? mainWindow;

                var first = root == null ? null : FindFirstFocusable(root);
                if (first != null)
                {
                    first.Focus();
                    Keyboard.Focus(first);
                }
            });
        }

        /// <summary>
        /// Returns the first descendant UIElement, in GetDescendants order, that is focusable,
        /// visible and enabled; null if there is none.
        /// </summary>
        private static UIElement? FindFirstFocusable(DependencyObject root)
        {
            foreach (var child in root.GetDescendants())
            {
                if (child is UIElement el && el.Focusable && el.IsVisible && el.IsEnabled)
                    return el;
            }
            return null;
        }
    }
}
