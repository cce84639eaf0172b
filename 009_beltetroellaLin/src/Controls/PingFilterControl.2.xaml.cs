/*
 * A segmented selector that lists items and slides a highlight border under the selected one.
 * ItemsSource, SelectedItem and clicks on item borders all feed the SelectedItem property. Its
 * change callback moves the highlight and raises SelectionChanged. The highlight is positioned
 * from the rendered item containers, so it also runs on Loaded, once layout exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Controls;

public partial class PingFilterControl : UserControl
{
    /// <summary>
    /// Raised after the highlight has been moved; it fires only when SelectedItem actually changes
    /// value.
    /// </summary>
    public event EventHandler? SelectionChanged;

    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(System.Collections.IEnumerable),
            typeof(PingFilterControl), new PropertyMetadata(null, OnItemsSourceChanged));

    public System.Collections.IEnumerable ItemsSource
    {
        get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(nameof(SelectedItem), typeof(object),
            typeof(PingFilterControl), new PropertyMetadata(null, OnSelectedItemChanged));

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }
    /// <summary>
    /// When a new source arrives with no current selection, its first item becomes selected; an
    /// empty source or an existing selection leaves SelectedItem unchanged.
    /// </summary>
    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (PingFilterControl)d;
        if (e.NewValue is System.Collections.IEnumerable items)
        {
            var enumerator = items.GetEnumerator();
            if (enumerator.MoveNext())
                control.SelectedItem ??= enumerator.Current;
        }
    }

    private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PingFilterControl control)
        {
            control.AnimateSelectionBorder();
            control.SelectionChanged?.Invoke(control, EventArgs.Empty);
        }
    }

    public PingFilterControl()
    {
        InitializeComponent();
        Loaded += Segmented_Loaded;
    }

    private void Segmented_Loaded(object sender, RoutedEventArgs e)
    {
        AnimateSelectionBorder();
    }

    /// <summary>
    /// Each item Border is expected to carry its data item in Tag. A null Tag is ignored, and
    /// clicking the current item causes no change callback because the value is equal.
    /// </summary>
    private void OnItemClicked(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border border && border.Tag != null)
        {
            SelectedItem = border.Tag;
        }
    }

    /// <summary>
    /// Finds the selected item's position in the list, then its rendered Border, and animates the
    /// highlight to that Border's X position. Each missing step collapses the highlight instead of
    /// leaving it in a stale place.
    /// </summary>
    private void AnimateSelectionBorder()
    {
        if (SegmentsItemsControl == null || SelectionBorder == null)
            return;

        int index = -1;
        int i = 0;
        // Linear search with Equals, so value-equal items match; with duplicates, the first one
        // wins.
        foreach (var item in SegmentsItemsControl.Items)
        {
            if (Equals(item, SelectedItem))
            {
                index = i;
                break;
            }
            i++;
        }

        if (index == -1)
        {
            SelectionBorder.Visibility = Visibility.Collapsed;
            return;
        }

        // Returns null while containers are not yet generated, as before Loaded; that case
        // collapses the highlight until a later call.
        var container = (ContentPresenter?)SegmentsItemsControl.ItemContainerGenerator.ContainerFromIndex(index);
        if (container == null)
        {
            SelectionBorder.Visibility = Visibility.Collapsed;
            return;
        }

        var border = FindVisualChild<Border>(container);
        if (border == null)
        {
            SelectionBorder.Visibility = Visibility.Collapsed;
            return;
        }

        // Position of the border's top-left corner relative to MainGrid; subtracting the left
        // margin offsets the target. For example, pos.X 120 with Margin.Left 4 gives targetX 116.
        var pos = border.TransformToAncestor(MainGrid).Transform(new System.Windows.Point(0, 0));
        var marginLeft = border.Margin.Left;
        var targetX = pos.X - marginLeft;

        // Size is applied at once and only X is animated, so a highlight moving between items of
        // different widths resizes immediately.
        var width = border.ActualWidth;
        SelectionBorder.Width = width;
        SelectionBorder.Height = border.ActualHeight;

        SelectionBorder.Visibility = Visibility.Visible;
        // A 200 ms ease-out animation starts from the current animated X, so a quick second click
        // continues smoothly from mid-flight.
        var animation = new DoubleAnimation(targetX, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        SelectionBorderTransform.BeginAnimation(TranslateTransform.XProperty, animation);
        SelectionBorderTransform.Y = 0;
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the first descendant of type T, or null when
    /// there is none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? obj) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
        {
            var child = VisualTreeHelper.GetChild(obj, i);
            if (child is T t)
                return t;
            var result = FindVisualChild<T>(child);
            if (result != null)
                return result;
        }
        return null;
    }
}
