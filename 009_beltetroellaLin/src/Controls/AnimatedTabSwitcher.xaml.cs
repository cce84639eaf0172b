/*
 * A user control that shows a row of tab buttons generated from ItemsSource and slides a single
 * Highlight element under the selected one. When the control loads, it finds the first item's
 * container, forces its template and moves the highlight there. Each click runs the item's command
 * and then moves the highlight. Moving animates the highlight's TranslateTransform X to the
 * button's offset and its Width to the button's actual width, both over 200 ms.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Settings;
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Controls
{
    /// <summary>
    /// Interaction logic for AnimatedTabSwitcher.xaml
    /// </summary>
    public partial class AnimatedTabSwitcher : UserControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(
                nameof(ItemsSource),
                typeof(IEnumerable),
                typeof(AnimatedTabSwitcher),
                new PropertyMetadata(null));

        public AnimatedTabSwitcher()
        {
            InitializeComponent();
            // Bindings in the control's own XAML that have no explicit source resolve against the
            // control, which is how they reach ItemsSource.
            DataContext = this;
            Loaded += SegmentedSwitcher_Loaded;
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        private void SegmentedSwitcher_Loaded(object sender, RoutedEventArgs e)
        {
            // Initial position
            if (SegmentItemsControl.ItemContainerGenerator.ContainerFromIndex(0) is ContentPresenter presenter)
            {
                // Builds the presenter's visual child now, so GetChild can find the Button; if the
                // child does not exist yet, the highlight stays unplaced.
                presenter.ApplyTemplate();
                // The highlight is placed only when the presenter's first visual child is a
                // Button; any other template leaves it where it is.
                if (VisualTreeHelper.GetChild(presenter, 0) is Button button)
                {
                    AnimateHighlightTo(button);
                }
            }
        }

        private void OnTabClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is TabSwitcherItem item)
            {
                // A null Command is skipped, but the highlight still moves. The command always
                // receives a null parameter.
                item.Command?.Execute(null);
                AnimateHighlightTo(btn);
            }
        }

        private void AnimateHighlightTo(Button target)
        {
            var transform = Highlight.RenderTransform as TranslateTransform;
            // This is the button's top-left corner in this control's coordinates. A button that
            // starts 120 px from the control's left edge gives X = 120, which becomes the target
            // of the slide.
            var position = target.TransformToAncestor(this).Transform(new Point(0, 0));

            var animX = new DoubleAnimation
            {
                To = position.X,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            transform.BeginAnimation(TranslateTransform.XProperty, animX);

            // Animate width to match the target button width
            if (double.IsNaN(Highlight.Width))
            {
                // An Auto width (NaN) is replaced by a concrete number, so the width animation has
                // a numeric starting value; on this first pass the width does not visibly change.
                Highlight.Width = target.ActualWidth;
            }

            var animWidth = new DoubleAnimation
            {
                To = target.ActualWidth,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            Highlight.BeginAnimation(FrameworkElement.WidthProperty, animWidth);
        }
    }
}
