/*
 * When the control becomes visible, and again after the favorite button is clicked, it queues a
 * dispatcher callback at Input priority that finds the first focusable, visible and enabled Button
 * among its descendants and gives it focus. Queuing at Input priority lets pending layout and
 * render work run first, so each child's IsVisible reflects the new state. A third handler only
 * shows a fixed message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using beltetro.ellaLin.Infrastructure.Extensions;

namespace beltetro.ellaLin.Controls
{
    public partial class PopupMenuControl : UserControl
    {
        public PopupMenuControl()
        {
            InitializeComponent();
            IsVisibleChanged += OnIsVisibleChanged;
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to true is handled; hiding the popup leaves focus wherever it is.
            if (e.NewValue is bool isVisible && isVisible)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var firstButton = FindFirstFocusableButton();
                    if (firstButton != null)
                    {
                        // Focus sets logical focus, and Keyboard.Focus then asks for keyboard
                        // focus on the same button explicitly.
                        firstButton.Focus();
                        Keyboard.Focus(firstButton);
                    }
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private void FavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var firstButton = FindFirstFocusableButton();
                if (firstButton != null)
                {
                    firstButton.Focus();
                    Keyboard.Focus(firstButton);
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Returns the first match in the order GetDescendants yields children, or null when no
        /// button qualifies, in which case focus is left unchanged.
        /// </summary>
        private Button FindFirstFocusableButton()
        {
            foreach (var child in this.GetDescendants())
            {
                if (child is Button button && button.Focusable && button.IsVisible && button.IsEnabled)
                {
                    return button;
                }
            }
            return null;
        }

        private void SetDefault_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Сервер выбран по умолчанию.");
        }
    }
}
