/*
 * A segmented selector whose items come from ItemsSource and whose single selection is held in
 * SelectedItem. Clicking a button with a Tag makes that Tag the selection, so Tags must hold the
 * items themselves for the Equals comparisons to match. Each selection change does two things: it
 * slides one shared selection border to the selected item's container with a 200 ms animation, and
 * it raises ToggleState automation events on the old and new buttons' peers. Binding a non-empty
 * ItemsSource while nothing is selected selects its first item, and disabling the control halves
 * its opacity.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Controls
{
    public partial class Segmented : UserControl
    {
        // Отступ для wrapper-элемента в обеих плоскостях.
        private const Byte _wrapperPadding = 4;

        // Опубликованные членстра/свойства

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(IEnumerable), typeof(Segmented),
            new PropertyMetadata(default(IEnumerable), OnItemsSourceChanged));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            nameof(SelectedItem), typeof(Object), typeof(Segmented),
            new PropertyMetadata(default(Object), OnSelectedItemChanged));

        public Object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        /// <summary>
        /// Has no change callback; the value is only stored.
        /// </summary>
        public static readonly DependencyProperty ListNameProperty = DependencyProperty.Register(
            nameof(ListName), typeof(String), typeof(Segmented),
            new PropertyMetadata(default(String), null));

        public String ListName
        {
            get => (String)GetValue(ListNameProperty);
            set => SetValue(ListNameProperty, value);
        }

        public Segmented()
        {
            InitializeComponent();
            // The first animation waits for Loaded because before layout the item containers do
            // not exist, and AnimateSelectionBorder would just collapse the border.
            Loaded += Segmented_Loaded;
            IsEnabledChanged += OnIsEnabledChanged;
        }

        private void OnIsEnabledChanged(Object sender, DependencyPropertyChangedEventArgs e)
        {
            // Enabled shows at full opacity, disabled at 0.5.
            if (MainGrid != null)
                MainGrid.Opacity = e.NewValue is Boolean isEnabled && isEnabled ? 1.0 : 0.5;
        }

        // Обработчики публичных свойств

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var _this = (Segmented)d;
            
            if (e.NewValue is IEnumerable newItems)
            {
                // Выбираем первый элемент при привязке
                var enumerator = newItems.GetEnumerator();
                // Only an existing selection blocks this: an empty collection or a null
                // ItemsSource leaves SelectedItem as it was. Setting it here runs
                // OnSelectedItemChanged.
                if (enumerator.MoveNext() && _this.SelectedItem == null)
                    _this.SelectedItem = enumerator.Current;
            }
        }

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Segmented segmented)
            {
                // The border moves first, then the screen-reader events are raised for the
                // previous and new values.
                segmented.AnimateSelectionBorder();

                // Raise TogglePattern event for narrator
                segmented.RaiseSegmentToggleStateChanged(e.OldValue, e.NewValue);
            }
        }

        // Raise ToggleState notifications so screen readers announce selection without focus-follow.
        private void RaiseSegmentToggleStateChanged(Object oldItem, Object newItem)
        {
            if (SegmentsItemsControl == null)
                return;

            // Querying each item at state change time (prev + new only) is far cheaper than
            // subscribing to a ToggleState dependency property per-container, which leaks subscriptions.
            RaiseToggleStateChangedForItem(oldItem, ToggleState.On, ToggleState.Off);
            // The old item goes from On to Off and the new one from Off to On. A null on either
            // side is skipped in the helper, so the first selection raises only one event.
            RaiseToggleStateChangedForItem(newItem, ToggleState.Off, ToggleState.On);
        }

        private void RaiseToggleStateChangedForItem(Object item, ToggleState oldState, ToggleState newState)
        {
            if (item == null)
                return;

            // A null container means it has not been generated yet, for example before load, and
            // then no event is raised.
            var container = SegmentsItemsControl.ItemContainerGenerator.ContainerFromItem(item) as ContentPresenter;
            if (container == null)
                return;

            var button = FindVisualChild<SegmentButton>(container);
            if (button == null)
                return;

            // FromElement returns only a peer that already exists; if no automation client has
            // created one, nothing is raised.
            var peer = UIElementAutomationPeer.FromElement(button) as SegmentButtonAutomationPeer;
            peer?.RaisePropertyChangedEvent(TogglePatternIdentifiers.ToggleStateProperty, oldState, newState);
        }

        private void Segmented_Loaded(Object sender, RoutedEventArgs e)
        {
            // Анимируем после рендеринга
            AnimateSelectionBorder();
        }

        private void OnSegmentClick(Object sender, RoutedEventArgs e)
        {
            // Buttons without a Tag are ignored.
            if (sender is Button btn && btn.Tag != null)
                SelectedItem = btn.Tag;
        }

        private void AnimateSelectionBorder()
        {
            if (SegmentsItemsControl == null || SelectionBorder == null)
                return;

            // Ищем выбранный элемент
            Int32 selectedIndex = -1;
            Int32 currentIndex = 0;
            // A linear search using Object.Equals, where the first equal item wins among
            // duplicates. The index stays -1 when SelectedItem is not among Items.
            foreach (Object item in SegmentsItemsControl.Items)
            {
                if (Object.Equals(item, SelectedItem))
                {
                    selectedIndex = currentIndex;
                    break;
                }
                currentIndex++;
            }

            if (selectedIndex == -1)
            {
                SelectionBorder.Visibility = Visibility.Collapsed;
                return;
            }

            // Получаем контейнер элемента
            var container = (ContentPresenter)SegmentsItemsControl.ItemContainerGenerator.ContainerFromIndex(selectedIndex);
            // Each lookup failure hides the selection border instead of leaving it over a stale
            // position.
            if (container == null)
            {
                SelectionBorder.Visibility = Visibility.Collapsed;
                return;
            }

            // Получаем Border элемента
            Border itemBorder = FindVisualChild<Border>(container);
            if (itemBorder == null)
            {
                SelectionBorder.Visibility = Visibility.Collapsed;
                return;
            }

            // Вычисляем позицию элемента относительно MainGrid
            Point itemPosition = itemBorder.TransformToAncestor(MainGrid).Transform(new Point(0, 0));
            // The item's top-left corner is mapped into MainGrid coordinates and reduced by the
            // 4-unit wrapper padding, so an item at X=104 gives a target of 100.
            Double targetX = itemPosition.X - _wrapperPadding;
            // Задаём размер анимированного Border точно как у выбранного элемента
            Double animatedWidth = itemBorder.ActualWidth;
            // Width and height jump straight to the item's size; only the X position is animated.
            SelectionBorder.Width = animatedWidth;
            SelectionBorder.Height = itemBorder.ActualHeight;
            SelectionBorder.Visibility = Visibility.Visible;

            // Анимируем положение по X
            var animation = new DoubleAnimation(targetX, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            // Starting a new animation on X replaces any running one, so rapid clicks continue
            // from the border's current position towards the latest target.
            SelectionBorderTransform.BeginAnimation(TranslateTransform.XProperty, animation);
            // Y is not animated and is reset to 0 on each move.
            SelectionBorderTransform.Y = 0;
        }

        /// <summary>
        /// A depth-first, pre-order search that returns the first descendant of type T, or null
        /// when there is none. The start object itself is never tested.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {            
            for (Int32 i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);

                if (child is T match)
                    return match;

                T childResult = FindVisualChild<T>(child);
                if (childResult != null)
                    return childResult;
            }

            return default(T);
        }
    }
}
