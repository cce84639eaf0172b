/*
 * Replaces the default mouse wheel step of the first ScrollViewer found in an element's visual
 * tree with a fixed distance per wheel notch. The viewer is looked up on Loaded, and again on a
 * wheel event if it is still missing. Each wheel event then moves the vertical offset by
 * ScrollMultiplier per notch, clamped to the scrollable range.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Xaml.Behaviors;

namespace beltetro.ellaLin.Behaviors
{
    public class SmoothScrollBehavior : Behavior<FrameworkElement>
    {
        /// <summary>
        /// Distance per notch; the default 60 moves the offset 60 units for each standard 120-unit
        /// wheel step.
        /// </summary>
        public static readonly DependencyProperty ScrollMultiplierProperty =
            DependencyProperty.Register(
                nameof(ScrollMultiplier),
                typeof(double),
                typeof(SmoothScrollBehavior),
                new PropertyMetadata(60.0));

        public double ScrollMultiplier
        {
            get => (double)GetValue(ScrollMultiplierProperty);
            set => SetValue(ScrollMultiplierProperty, value);
        }

        private ScrollViewer? _scrollViewer;

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Loaded += OnLoaded;
            AssociatedObject.PreviewMouseWheel += OnPreviewMouseWheel;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.Loaded -= OnLoaded;
            AssociatedObject.PreviewMouseWheel -= OnPreviewMouseWheel;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _scrollViewer = FindScrollViewer(AssociatedObject);
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_scrollViewer == null)
            {
                _scrollViewer = FindScrollViewer(AssociatedObject);
                if (_scrollViewer == null)
                    return;
            }

            // Handling the preview event keeps the ScrollViewer from also applying its own wheel
            // scroll; it is set only once a viewer exists.
            e.Handled = true;

            double viewportHeight = _scrollViewer.ViewportHeight;
            double extentHeight = _scrollViewer.ExtentHeight;
            double maxOffset = Math.Max(0, extentHeight - viewportHeight);

            // Example: Delta +120 with multiplier 60 gives -60, moving up by 60; a viewport of 300
            // over an extent of 1000 caps the offset at 700.
            double delta = -(e.Delta / 120.0) * ScrollMultiplier;
            double newOffset = Clamp(_scrollViewer.VerticalOffset + delta, 0, maxOffset);

            _scrollViewer.ScrollToVerticalOffset(newOffset);
        }

        private static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;

        /// <summary>
        /// Depth-first search in child order that returns the root itself if it is a ScrollViewer,
        /// otherwise the first one found below it.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(DependencyObject root) // Рекурсия по дереву VisualTree
        {
            // Если само ScrollViewer — возвращаем
            if (root is ScrollViewer sv)
                return sv;

            // Обход дочерних элементов
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                var result = FindScrollViewer(child);
                if (result != null)
                    return result;
            }

            return null;
        }
    }
}
