/*
 * A segmented selector that shows the items as PingFilterButtons, each with a Tag that is the
 * value to select. Clicking a segment, or toggling it through automation, sets SelectedItem. The
 * change handler then slides a highlight border under the chosen button, tells automation that the
 * old and new buttons switched toggle state, and raises SelectionChanged. When a non-empty source
 * arrives and nothing is selected yet, its first element becomes the selection.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Controls
{
    public partial class PingFilterControl : UserControl
    {
        /// <summary>
        /// Raised after each SelectedItem change, once the border and automation updates are done.
        /// </summary>
        public event EventHandler? SelectionChanged;
        
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(PingFilterControl),
                new PropertyMetadata(null, OnItemsSourceChanged));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(PingFilterControl),
                new PropertyMetadata(null, OnSelectedItemChanged));

        public static readonly DependencyProperty ListNameProperty =
            DependencyProperty.Register(nameof(ListName), typeof(string), typeof(PingFilterControl),
                new PropertyMetadata(null));
        
        public IEnumerable? ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public string ListName
        {
            get { return (string)GetValue(ListNameProperty); }
            set { SetValue(ListNameProperty, value); }
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (PingFilterControl)d;
            // A null source leaves SelectedItem as it is.
            if (e.NewValue is IEnumerable items)
            {
                var enumerator = items.GetEnumerator();
                // Reads only the first element. An existing selection is kept: switching from list
                // A to list B keeps the item chosen in A even if B lacks it, and the border is
                // then hidden.
                if (enumerator.MoveNext() && control.SelectedItem == null)
                {
                    control.SelectedItem = enumerator.Current; // first by default
                }
            }
        }

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PingFilterControl control)
            {
                // Visuals and automation are updated before SelectionChanged fires.
                control.AnimateSelectionBorder();
                control.RaiseToggleStateChanged(e.OldValue, e.NewValue);
                control.SelectionChanged?.Invoke(control, EventArgs.Empty);
            }
        }

        private void RaiseToggleStateChanged(object? oldItem, object? newItem)
        {
            // Skips the work when the named part has not been set yet, for example when called
            // before InitializeComponent.
            if (SegmentsItemsControl == null) return;

            // The old item's button goes from On to Off and the new one from Off to On; each step
            // is skipped for a null item.
            RaiseToggleStateChangedForItem(oldItem, ToggleState.On, ToggleState.Off);
            RaiseToggleStateChangedForItem(newItem, ToggleState.Off, ToggleState.On);
        }

        private void RaiseToggleStateChangedForItem(object? item, ToggleState oldState, ToggleState newState)
        {
            if (item == null) return;

            // ContainerFromItem returns null while the item has no generated container, for
            // example before loading, and then nothing is raised.
            if (SegmentsItemsControl.ItemContainerGenerator.ContainerFromItem(item) is not ContentPresenter presenter)
                return;

            var button = FindVisualChild<PingFilterButton>(presenter);
            if (button == null) return;

            // FromElement returns a peer only if one was already created, so no event is raised
            // while no automation client has asked for it.
            if (UIElementAutomationPeer.FromElement(button) is PingFilterButtonAutomationPeer peer)
            {
                peer.RaisePropertyChangedEvent(TogglePatternIdentifiers.ToggleStateProperty, oldState, newState);
            }
        }

        public PingFilterControl()
        {
            InitializeComponent();
            Loaded += Segmented_Loaded;
        }

        private void Segmented_Loaded(object sender, RoutedEventArgs e)
        {
            // Containers and sizes exist only after loading, so a selection set earlier gets its
            // border here.
            AnimateSelectionBorder();
        }

        private void OnSegmentClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                SelectedItem = btn.Tag;
            }
        }

        private void AnimateSelectionBorder()
        {
            if (SegmentsItemsControl == null || SelectionBorder == null) return;

            int selectedIndex = -1;
            int i = 0;
            // Linear search by Equals; selectedIndex stays -1 when SelectedItem is null or is not
            // among the items.
            foreach (var item in SegmentsItemsControl.Items)
            {
                if (Equals(item, SelectedItem))
                {
                    selectedIndex = i;
                    break;
                }
                i++;
            }

            // In this and each later failure, the border is hidden rather than left at a stale
            // position.
            if (selectedIndex == -1)
            {
                SelectionBorder.Visibility = Visibility.Collapsed;
                return;
            }

            var presenter = (ContentPresenter)SegmentsItemsControl.ItemContainerGenerator.ContainerFromIndex(selectedIndex);
            if (presenter == null)
            {
                SelectionBorder.Visibility = Visibility.Collapsed;
                return;
            }

            var button = FindVisualChild<PingFilterButton>(presenter);
            if (button == null)
            {
                SelectionBorder.Visibility = Visibility.Collapsed;
                return;
            }

            // Gives the button's origin in MainGrid coordinates. Subtracting the left margin gives
            // the target, for example an origin of 84 with a left margin of 4 gives 80.
            var pos = button.TransformToAncestor(MainGrid).Transform(new Point(0, 0));
            var margin = button.Margin;
            
            double targetX = pos.X - margin.Left;
            
            double targetWidth = button.ActualWidth;

            // The size is set at once, and only the horizontal position is animated.
            SelectionBorder.Width = targetWidth;
            SelectionBorder.Height = button.ActualHeight;
            SelectionBorder.Visibility = Visibility.Visible;

            // Animates from the current X to targetX over 200 ms, so a new selection made
            // mid-animation starts from wherever the border currently is.
            var anim = new DoubleAnimation(targetX, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            
            SelectionBorderTransform.BeginAnimation(TranslateTransform.XProperty, anim);
            
            // Keeps the vertical offset at zero, since only X is animated.
            SelectionBorderTransform.Y = 0;
        }

        /// <summary>
        /// Searches depth-first: each child is checked before its own descendants, and its
        /// descendants before later siblings. Returns the first match, or null if there is none.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T typedChild)
                    return typedChild;

                var result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }
            return null;
        }
    }
}
