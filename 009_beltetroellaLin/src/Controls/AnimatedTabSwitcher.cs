/*
 * A segmented tab bar. A click on a tab's button runs that item's command, then slides the
 * Highlight element under the button by animating its X offset and width over 200 ms; on load the
 * highlight moves to the first item.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Controls;

public partial class AnimatedTabSwitcher : UserControl
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable),
        typeof(AnimatedTabSwitcher),
        new(null));

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public AnimatedTabSwitcher()
    {
        InitializeComponent();
        // Bindings in the control's own markup resolve against its properties such as ItemsSource
        // instead of an inherited DataContext.
        DataContext = this;
        Loaded += SegmentedSwitcher_Loaded;
    }

    private void SegmentedSwitcher_Loaded(object sender, RoutedEventArgs e)
    {

        // With no generated container yet, or an empty source, no initial highlight is drawn.
        if (SegmentItemsControl.ItemContainerGenerator.ContainerFromIndex(0) is ContentPresenter container)
        {
            // Building the template first gives the container a visual child for GetChild to find.
            container.ApplyTemplate();
            
            if (VisualTreeHelper.GetChild(container, 0) is Button button)
                AnimateHighlightTo(button);
        }

    }

    private void OnTabClick(object sender, RoutedEventArgs e)
    {

        if (sender is Button button)
        {
            // Buttons whose DataContext is not a TabSwitcherItem do nothing, and the highlight
            // stays put.
            if (button.DataContext is TabSwitcherItem tab)
            {
                // Изменяем текущую вкладку TabSwitcherItem на вкладку
                // относящуюся к элементу управления Button
                tab.Command?.Execute(null);

                AnimateHighlightTo(button);
            }
        }

    }

    private void AnimateHighlightTo(Button target)
    {

        if (Highlight.RenderTransform is TranslateTransform translate)
        {
            var transform = target.TransformToAncestor(this);
            var position = transform.Transform(new Point(0, 0));

            DoubleAnimation translateX = new()
            {
                To = position.X,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };

            translate.BeginAnimation(TranslateTransform.XProperty, translateX);

            // используем ширину как у кнопки
            if (double.IsNaN(Highlight.Width))
                Highlight.Width = target.ActualWidth;

            DoubleAnimation sizeHighlight = new()
            {
                To = target.ActualWidth,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut },
            };

            Highlight.BeginAnimation(WidthProperty, sizeHighlight);
        }

    }
}
