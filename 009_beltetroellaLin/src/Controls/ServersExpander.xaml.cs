/*
 * A WPF user control that shows one country's servers as a collapsible list under a header, with
 * animated hover, focus and expand/collapse feedback and full keyboard navigation. When the
 * control loads, it caches the header icon and border from its visual tree, syncs the list's
 * visibility with IsExpanded, and subscribes to theme and language messages that reset the header
 * brush and the server names. Mouse and focus handlers fade the icon and tint the header
 * background only while the control is collapsed; Expanded and Collapsed animate the border height
 * between 63 and a size derived from the row count. The preview key handler routes arrows, Enter,
 * Space and Tab between this header, its rows, the neighbouring country headers in the enclosing
 * ListBox and a ConnectButton found by name in the window. The final helpers are recursive
 * visual-tree searches that the handlers use to find named parts, ancestors and row buttons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;

namespace beltetro.ellaLin.Controls
{
    public partial class ServersExpander : UserControl
    {
        /// <summary>
        /// Text property of the control, null by default; nothing in this code reads it.
        /// </summary>
        public static readonly DependencyProperty AdditionalContentProperty =
            DependencyProperty.Register("AdditionalContent", typeof(string), typeof(ServersExpander), new PropertyMetadata(null));

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(ServersExpander), new PropertyMetadata(null));

        public static readonly DependencyProperty CountryNameProperty =
            DependencyProperty.Register("CountryName", typeof(string), typeof(ServersExpander), new PropertyMetadata(String.Empty));

        public static readonly DependencyProperty IconPathProperty =
            DependencyProperty.Register("IconPath", typeof(DrawingImage), typeof(ServersExpander), new PropertyMetadata(null));

        /// <summary>
        /// Untyped sequence of servers; ResetTexts calls UpdateName on each Server in it and skips
        /// items of any other type.
        /// </summary>
        public static readonly DependencyProperty ServersProperty =
            DependencyProperty.Register("Servers", typeof(IEnumerable), typeof(ServersExpander), new PropertyMetadata(null));

        /// <summary>
        /// False by default. The key handler sets it to expand or collapse from the keyboard, and
        /// the hover, focus and collapse handlers only change header colours while it is false.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register("IsExpanded", typeof(bool), typeof(ServersExpander), new PropertyMetadata(false));

        /// <summary>
        /// Icon fades shared by every handler: fully opaque in 0.2 s on hover or focus, and back to
        /// transparent in 0.15 s (next line) when the pointer or focus leaves.
        /// </summary>
        private readonly DoubleAnimation _opacityUp = new() { To = 1, Duration = TimeSpan.FromSeconds(0.2) };
        private readonly DoubleAnimation _opacityDown = new() { To = 0, Duration = TimeSpan.FromSeconds(0.15) };

        /// <summary>
        /// Found by name in the Loaded handler. It stays null if either part is missing, and then
        /// every `?.` call below skips the icon animation.
        /// </summary>
        private Image ExpanderIcon { get; set; }

        /// <summary>
        /// Header background that the colour and height animations target. It is set only together
        /// with ExpanderIcon, so either both are null or both are set.
        /// </summary>
        private Border ExpanderBorder { get; set; }

        public ServersExpander()
        {
            InitializeComponent();

            // The setup waits for Loaded because the named template parts and row containers only
            // exist in the visual tree once the control is loaded.
            ServerExpander.Loaded += (_, _) =>
            {
                // Row buttons start out unreachable by Tab. Rows whose containers have not been
                // generated yet are skipped by the helper.
                SetInteractiveElementsFocusable(false);
                ServersListBox.Visibility = IsExpanded ? Visibility.Visible : Visibility.Collapsed;

                var icon = FindChild<Image>(ServerExpander, "ExpanderIcon");
                var border = FindChild<Border>(ServerExpander, "ExpanderBorder");
                if (icon != null && border != null)
                {
                    ExpanderIcon = icon;
                    ExpanderBorder = border;

                    // The header starts transparent. Hover then fades SecondaryBlockColor in over
                    // it, and a theme change swaps it for the PrimaryBlock resource.
                    var transparentBrush = new SolidColorBrush(Colors.Transparent);
                    ExpanderBorder.Background = transparentBrush;
                }

                // Loaded can fire again when the control re-enters the tree.
                // WeakReferenceMessenger throws on a second registration of the same recipient and
                // message type, so each registration is guarded.
                if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
                {
                    WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, (_, _) =>
                    {
                        ResetBrushes();
                    });
                }

                if (!WeakReferenceMessenger.Default.IsRegistered<LanguageChangedMessage>(this))
                {
                    WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, (_, _) =>
                    {
                        ResetTexts();
                    });
                }
            };
        }

        /// <summary>
        /// Replaces the current background, including any animated clone, with a dynamic reference
        /// to PrimaryBlock so the header follows the new theme's resources.
        /// </summary>
        private void ResetBrushes()
        {
            ExpanderBorder?.SetResourceReference(Border.BackgroundProperty, "PrimaryBlock");
        }

        /// <summary>
        /// Runs on a language change so each Server recomputes its display name. Items that are not
        /// Server are left untouched.
        /// </summary>
        private void ResetTexts()
        {
            foreach (var item in Servers)
            {
                if (item is Server server)
                {
                    server.UpdateName();
                }
            }
        }

        public string AdditionalContent
        {
            get => (string)GetValue(AdditionalContentProperty);
            set => SetValue(AdditionalContentProperty, value);
        }

        public string CountryName
        {
            get => (string)GetValue(CountryNameProperty);
            set => SetValue(CountryNameProperty, value);
        }

        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        public DrawingImage IconPath
        {
            get => (DrawingImage)GetValue(IconPathProperty);
            set => SetValue(IconPathProperty, value);
        }

        public IEnumerable Servers
        {
            get => (IEnumerable)GetValue(ServersProperty);
            set => SetValue(ServersProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        /// <summary>
        /// Hover feedback, shown only while collapsed: the icon fades in and the background fades
        /// from transparent SecondaryBlockColor to the opaque colour over 200 ms.
        /// </summary>
        private void ExpanderToggleButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!IsExpanded)
            {
                ExpanderIcon?.BeginAnimation(OpacityProperty, _opacityUp);

                if (ExpanderBorder?.Background is SolidColorBrush originalBrush)
                {
                    // Animating needs a modifiable brush, and a brush coming from resources may be
                    // frozen, so an unfrozen copy of its current value replaces it before the
                    // animation starts.
                    var newBrush = originalBrush.CloneCurrentValue();
                    ExpanderBorder.Background = newBrush;

                    var fromColor = (Color)FindResource("SecondaryBlockColor");
                    // Same colour with alpha 0. The fade changes only opacity, so there is no
                    // shift in hue.
                    fromColor.A = 0;

                    var toColor = (Color)FindResource("SecondaryBlockColor");

                    var animation = new ColorAnimation
                    {
                        From = fromColor,
                        To = toColor,
                        Duration = TimeSpan.FromMilliseconds(200),
                    };

                    newBrush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
                }
            }
        }

        /// <summary>
        /// Mirrors the hover-in. With no From, the animation starts at whatever colour the brush
        /// currently shows, so leaving mid-fade reverses smoothly to transparent
        /// SecondaryBlockColor.
        /// </summary>
        private void ExpanderToggleButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!IsExpanded)
            {
                ExpanderIcon?.BeginAnimation(OpacityProperty, _opacityDown);

                if (ExpanderBorder?.Background is SolidColorBrush originalBrush)
                {
                    var newBrush = originalBrush.CloneCurrentValue();
                    ExpanderBorder.Background = newBrush;

                    var toColor = (Color)FindResource("SecondaryBlockColor");
                    toColor.A = 0;

                    var animation = new ColorAnimation
                    {
                        To = toColor,
                        Duration = TimeSpan.FromMilliseconds(200),
                    };

                    newBrush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
                }
            }
        }

        /// <summary>
        /// Shows the list and grows the border from the 63-unit header height by 48 per row over
        /// 300 ms, easing out.
        /// </summary>
        private void ServerExpander_Expanded(object sender, RoutedEventArgs e)
        {
            if (sender is Expander expander)
            {
                ServersListBox.Visibility = Visibility.Visible;

                var borderTarget = FindChild<Border>(expander, "ExpanderBorder");
                if (borderTarget != null)
                {
                    borderTarget.Measure(new Size(borderTarget.ActualWidth, double.PositiveInfinity));

                    // For example, 5 rows give 63 + 5 × 48 = 303, and an empty list stays at 63.
                    double targetHeight = 63 + (ServersListBox.Items.Count * 48);

                    var animation = new DoubleAnimation
                    {
                        From = 63,
                        To = targetHeight,
                        Duration = TimeSpan.FromMilliseconds(300),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };

                    // The height is animated on the cached ExpanderBorder, while the null check
                    // above uses the element just looked up under the sender.
                    ExpanderBorder?.BeginAnimation(HeightProperty, animation);
                }
            }
        }

        /// <summary>
        /// Collapses the list. The header colour goes back to PrimaryBlockColor only if neither the
        /// pointer nor keyboard focus is still on the control; otherwise the hover or focus look
        /// stays.
        /// </summary>
        private void ServerExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            if (sender is Expander expander)
            {
                if (!expander.IsMouseOver && !IsKeyboardFocusWithin)
                {
                    ExpanderIcon?.BeginAnimation(OpacityProperty, _opacityDown);

                    if (ExpanderBorder?.Background is SolidColorBrush originalBrush)
                    {
                        var toColor = (Color)FindResource("PrimaryBlockColor");

                        var animation = new ColorAnimation
                        {
                            To = toColor,
                            Duration = TimeSpan.FromMilliseconds(150)
                        };

                        var newBrush = originalBrush.CloneCurrentValue();
                        ExpanderBorder.Background = newBrush;
                        newBrush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
                    }
                }

                var borderTarget = FindChild<Border>(expander, "ExpanderBorder");
                if (borderTarget != null)
                {
                    // Starts from the rendered height, so a collapse during an unfinished expand
                    // animation shrinks from where it stopped.
                    var currentHeight = borderTarget.ActualHeight;

                    var animation = new DoubleAnimation
                    {
                        From = currentHeight,
                        To = 63,
                        Duration = TimeSpan.FromMilliseconds(200),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                    };
                    // The list is hidden only after the shrink finishes, and only if the control
                    // has not been expanded again within the 200 ms.
                    animation.Completed += (_, _) =>
                    {
                        if (!IsExpanded)
                        {
                            ServersListBox.Visibility = Visibility.Collapsed;
                        }
                    };

                    ExpanderBorder?.BeginAnimation(HeightProperty, animation);
                }

                // Prevent Tab navigation into hidden row controls after the list closes.
                SetInteractiveElementsFocusable(false);
            }
        }

        // Keyboard focus arriving on the header: fade the icon in and tint the header
        // background, matching the mouse-hover feedback.
        private void ExpanderToggleButton_GotFocus(object sender, RoutedEventArgs e)
        {
            // Unlike the mouse version, this animation has an explicit From of PrimaryBlockColor,
            // so the tint always starts from the primary colour.
            if (!IsExpanded)
            {
                ExpanderIcon?.BeginAnimation(OpacityProperty, _opacityUp);

                if (ExpanderBorder?.Background is SolidColorBrush brush)
                {
                    var animation = new ColorAnimation
                    {
                        From = (Color)FindResource("PrimaryBlockColor"),
                        To = (Color)FindResource("SecondaryBlockColor"),
                        Duration = TimeSpan.FromMilliseconds(200),
                    };

                    var newBrush = brush.CloneCurrentValue();
                    ExpanderBorder.Background = newBrush;
                    newBrush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
                }
            }
        }

        private void ExpanderToggleButton_LostFocus(object sender, RoutedEventArgs e)
        {
            // IsKeyboardFocusWithin keeps the highlight when focus only moves from the header into
            // this control's own rows.
            if (!IsExpanded && !IsKeyboardFocusWithin)
            {
                ExpanderIcon?.BeginAnimation(OpacityProperty, _opacityDown);

                if (ExpanderBorder?.Background is SolidColorBrush brush)
                {
                    var animation = new ColorAnimation
                    {
                        To = (Color)FindResource("PrimaryBlockColor"),
                        Duration = TimeSpan.FromMilliseconds(150)
                    };

                    var newBrush = brush.CloneCurrentValue();
                    ExpanderBorder.Background = newBrush;
                    newBrush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
                }
            }
        }

        // Keyboard model:
        //   Tab        -> jump to the Connect button; Shift+Tab -> the control before the list.
        //   On the header: Enter/Space/Right -> expand and focus the first server row,
        //   Left -> collapse if expanded, Down -> first row when expanded or the next header
        //   when collapsed, Up -> previous header.
        //   In the list: Up/Down -> adjacent rows (past the first row back to the header,
        //   past the last one to the next header), Left -> back to the header,
        //   Right -> favorite toggle, Space/Enter -> primary row action.
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                var connectButton = FindConnectButton();
                // If no ConnectButton exists in the window, Tab is left unhandled and default Tab
                // navigation applies.
                if (connectButton == null)
                {
                    return;
                }

                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    MoveFocusToPreviousControl();
                }
                else
                {
                    FocusConnectButton(connectButton);
                }

                e.Handled = true;
                return;
            }

            // The branch depends on where focus sits: anywhere outside the server list (the
            // header) or inside the list.
            if (!ServersListBox.IsKeyboardFocusWithin)
            {
                switch (e.Key)
                {
                    case Key.Enter:
                    case Key.Space:
                    case Key.Right:
                        // Enter, Space and Right on an already expanded header skip straight to
                        // focusing the first row.
                        if (!IsExpanded)
                        {
                            IsExpanded = true;
                        }

                        FocusFirstServer();
                        e.Handled = true;
                        break;

                    case Key.Left:
                        // On a collapsed header, Left is not marked handled, so it continues to
                        // other handlers.
                        if (IsExpanded)
                        {
                            IsExpanded = false;
                            e.Handled = true;
                        }
                        break;

                    case Key.Down:
                        if (IsExpanded)
                        {
                            FocusFirstServer();
                        }
                        else
                        {
                            FocusSiblingHeader(1);
                        }

                        // Down and Up are marked handled even when no neighbouring header exists,
                        // so focus does not move at the ends of the outer list.
                        e.Handled = true;
                        break;

                    case Key.Up:
                        FocusSiblingHeader(-1);
                        e.Handled = true;
                        break;
                }
            }
            else
            {
                switch (e.Key)
                {
                    case Key.Down:
                        MoveServerFocus(1);
                        e.Handled = true;
                        break;

                    case Key.Up:
                        MoveServerFocus(-1);
                        e.Handled = true;
                        break;

                    case Key.Left:
                        FocusHeader();
                        e.Handled = true;
                        break;

                    case Key.Right:
                        ToggleFocusedRowFavorite();
                        e.Handled = true;
                        break;

                    case Key.Enter:
                    case Key.Space:
                        InvokeFocusedRow();
                        e.Handled = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Searches the whole window's visual tree depth-first for an element named ConnectButton.
        /// It returns null if this control is not in a window.
        /// </summary>
        private FrameworkElement FindConnectButton()
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                return FindByName(window, "ConnectButton");
            }

            return null;
        }

        // Focus the first focusable button inside the Connect control, or the control itself.
        private static void FocusConnectButton(FrameworkElement connectButton)
        {
            // Button children are walked depth-first, so the first focusable Button found inside
            // the Connect control wins.
            var button = FindVisualChildren<Button>(connectButton).FirstOrDefault(b => b.Focusable);
            if (button != null)
            {
                button.Focus();
                Keyboard.Focus(button);
                return;
            }

            connectButton.Focus();
            Keyboard.Focus(connectButton);
        }

        /// <summary>
        /// Moves focus backwards from the nearest ListBox ancestor. If there is none, nothing
        /// happens, but the Tab key is still marked handled.
        /// </summary>
        private void MoveFocusToPreviousControl()
        {
            var outerList = FindAncestor<ListBox>(this);
            if (outerList != null)
            {
                outerList.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
            }
        }

        /// <summary>
        /// Depth-first search that checks each child before its own descendants and returns the
        /// first FrameworkElement with the given Name, or null.
        /// </summary>
        private static FrameworkElement FindByName(DependencyObject root, string name)
        {
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is FrameworkElement element && element.Name == name)
                {
                    return element;
                }

                var found = FindByName(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        // Up/Down along the server rows in visual order; past the first row focus goes back
        // to this country's header, past the last one to the next sibling header.
        private void MoveServerFocus(int delta)
        {
            // Walks up from the focused element to its row container. If focus is not inside a
            // row, the key does nothing.
            var current = FindAncestorListBoxItem(Keyboard.FocusedElement as DependencyObject);
            if (current == null)
            {
                return;
            }

            // For example, with 3 rows and focus on index 2, Down gives 3, which equals
            // Items.Count, so focus jumps to the next country header. Up from index 0 gives -1,
            // which returns to this header.
            var index = ServersListBox.ItemContainerGenerator.IndexFromContainer(current) + delta;
            if (index < 0)
            {
                FocusHeader();
                return;
            }

            if (index >= ServersListBox.Items.Count)
            {
                FocusSiblingHeader(1);
                return;
            }

            // ContainerFromIndex returns null for a row without a generated container, and then
            // focus stays where it is.
            if (ServersListBox.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem target)
            {
                target.Focus();
                Keyboard.Focus(target);
            }
        }

        // Move focus to the toggle of the adjacent country header in the outer list.
        private void FocusSiblingHeader(int delta)
        {
            // This control must sit inside a ListBoxItem of an outer ListBox; otherwise the call
            // does nothing.
            if (FindAncestor<ListBoxItem>(this) is not { } itemContainer
                || ItemsControl.ItemsControlFromItemContainer(itemContainer) is not ListBox outerList)
            {
                return;
            }

            var itemIndex = outerList.ItemContainerGenerator.IndexFromContainer(itemContainer);
            var next = itemIndex + delta;
            // There is no wrap-around, so Up on the first country or Down on the last does
            // nothing.
            if (next < 0 || next >= outerList.Items.Count)
            {
                return;
            }

            // The neighbouring header may not have a container until it is scrolled into view. The
            // lookup is therefore queued at Input priority, after the pending layout work that
            // creates it.
            outerList.ScrollIntoView(outerList.Items[next]);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                new Action(() =>
                {
                    if (outerList.ItemContainerGenerator.ContainerFromIndex(next) is ListBoxItem headerItem
                        && FindChild<ToggleButton>(headerItem, "ExpanderToggleButton") is { } toggle)
                    {
                        toggle.Focus();
                        Keyboard.Focus(toggle);
                    }
                }));
        }

        /// <summary>
        /// Includes the start element itself: if current is already a T, it is returned unchanged.
        /// Returns null at the root.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null && current is not T)
            {
                current = VisualTreeHelper.GetParent(current);
            }

            return current as T;
        }

        /// <summary>
        /// Deferred for the same reason as FocusSiblingHeader: right after IsExpanded is set, the
        /// list may be collapsed or its first container not generated yet. An empty list leaves
        /// focus on the header.
        /// </summary>
        private void FocusFirstServer()
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                new Action(() =>
                {
                    if (ServersListBox.Items.Count == 0)
                    {
                        return;
                    }

                    if (ServersListBox.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem item)
                    {
                        item.Focus();
                        Keyboard.Focus(item);
                    }
                }));
        }

        private void FocusHeader()
        {
            if (FindChild<ToggleButton>(ServerExpander, "ExpanderToggleButton") is { } header)
            {
                header.Focus();
                Keyboard.Focus(header);
            }
        }

        // Primary row action (the row's first button) on Space/Enter.
        private void InvokeFocusedRow()
        {
            // Needs focus inside a row. The first Button in that row's visual tree is taken as the
            // primary action, and its command runs only if it exists and CanExecute is true.
            if (Keyboard.FocusedElement is not DependencyObject source
                || FindAncestorListBoxItem(source) is not { } container)
            {
                return;
            }

            var firstButton = FindVisualChildren<Button>(container).FirstOrDefault();
            if (firstButton?.Command?.CanExecute(firstButton.CommandParameter) == true)
            {
                firstButton.Command.Execute(firstButton.CommandParameter);
            }
        }

        // Favorite toggle from the focused row, with a screen-reader announcement of the
        // new state.
        private void ToggleFocusedRowFavorite()
        {
            // The focused row's DataContext must be a BaseServer; it is kept to read IsFavorite
            // after the toggle.
            if (FindAncestorListBoxItem(Keyboard.FocusedElement as DependencyObject) is not { DataContext: BaseServer server } container)
            {
                return;
            }

            // The favourite button is found by its AutomationId, not by position, so reordering
            // the row's buttons does not affect it.
            var favButton = FindVisualChildren<Button>(container).FirstOrDefault(
                b => AutomationProperties.GetAutomationId(b) == "FavoriteToggleButton");
            if (favButton?.Command?.CanExecute(favButton.CommandParameter) != true)
            {
                return;
            }

            favButton.Command.Execute(favButton.CommandParameter);

            // Give the command a moment to apply the new state before announcing it.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    var key = server.IsFavorite ? "AddedToFavoritesString" : "RemovedFromFavoritesString";
                    var message = Application.Current.TryFindResource(key)?.ToString();
                    if (string.IsNullOrEmpty(message))
                    {
                        return;
                    }

                    if (UIElementAutomationPeer.FromElement(container) is { } peer)
                    {
                        // MostRecent with the fixed activity id means repeated toggles replace
                        // queued announcements instead of stacking them.
                        peer.RaiseNotificationEvent(
                            AutomationNotificationKind.ActionCompleted,
                            AutomationNotificationProcessing.MostRecent,
                            message,
                            "favoriteToggled"
                        );
                    }
                }));
        }

        /// <summary>
        /// Same walk as FindAncestor&lt;ListBoxItem&gt;: returns the element itself if it is a
        /// ListBoxItem, otherwise the nearest ListBoxItem above it, or null.
        /// </summary>
        private static ListBoxItem FindAncestorListBoxItem(DependencyObject source)
        {
            while (source != null && source is not ListBoxItem)
            {
                source = VisualTreeHelper.GetParent(source);
            }

            return source as ListBoxItem;
        }

        /// <summary>
        /// Depth-first name search that returns null for a null parent. The element with the
        /// matching Name must be a T, because the cast throws if the name matches an element of
        /// another type.
        /// </summary>
        private static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is FrameworkElement fe && fe.Name == childName)
                {
                    return (T)child;
                }

                var result = FindChild<T>(child, childName);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        // The inner list consumes mouse wheel events, so re-raise them as a bubbling
        // MouseWheel event on the parent element to let the enclosing list scroll.
        private void ServersExpander_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!e.Handled)
            {
                var scrollViewer = FindScrollViewerParent(this);
                if (scrollViewer != null)
                {
                    // Marking the original event handled stops the inner list from consuming it.
                    // The copy keeps the device, timestamp and wheel delta.
                    e.Handled = true;
                    var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                    {
                        RoutedEvent = UIElement.MouseWheelEvent,
                        Source = sender
                    };
                    scrollViewer.RaiseEvent(eventArg);
                }
            }
        }

        /// <summary>
        /// Climbs from the parent of child and stops at the first ancestor that matches the test
        /// below, returning it as a UIElement, or null at the root.
        /// </summary>
        private static UIElement FindScrollViewerParent(DependencyObject child)
        {
            DependencyObject parentObject = child;
            while (parentObject != null)
            {
                parentObject = VisualTreeHelper.GetParent(parentObject);
                if (parentObject is ScrollViewer || parentObject is ListBox || parentObject is UIElement)
                {
                    return parentObject as UIElement;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets whether the buttons inside the server rows can take keyboard focus.
        /// Called with focusable: false to prevent Tab from landing on invisible controls.
        /// </summary>
        private void SetInteractiveElementsFocusable(bool focusable)
        {
            // Only rows with generated containers are changed; rows created later keep their
            // template's focus settings.
            foreach (var item in ServersListBox.Items)
            {
                var container = ServersListBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                if (container == null) continue;

                foreach (var button in FindVisualChildren<Button>(container))
                {
                    button.Focusable = focusable;
                    button.IsTabStop = focusable;
                }
            }
        }

        /// <summary>
        /// Lazy depth-first enumeration that yields each matching child before that child's own
        /// descendants. A null root yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child is T t) yield return t;
                    foreach (T childOfChild in FindVisualChildren<T>(child)) yield return childOfChild;
                }
            }
        }
    }
}
