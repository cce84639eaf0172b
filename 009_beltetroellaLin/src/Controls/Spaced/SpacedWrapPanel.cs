/*
 * Lays out children in lines like a wrap panel, adding Gap between neighbours within a line and
 * LineGap between lines. Measure and arrange share one greedy rule along the primary axis, the one
 * set by Orientation: a child starts a new line when it plus its gap would overflow the available
 * length, unless the line is still empty. Arrange reuses the DesiredSize values computed during
 * measure, so it depends on a prior measure pass. Collapsed children are skipped in both, taking
 * neither space nor a gap.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls.Spaced
{
    public class SpacedWrapPanel : Panel
    {
        /// <summary>
        /// Reuses WrapPanel's Orientation dependency property instead of registering a new one.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            WrapPanel.OrientationProperty.AddOwner(typeof(SpacedWrapPanel));

        /// <summary>
        /// AffectsMeasure makes a change of either spacing value trigger a new layout pass.
        /// </summary>
        public static readonly DependencyProperty GapProperty =
            DependencyProperty.Register(nameof(Gap), typeof(double), typeof(SpacedWrapPanel),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty LineGapProperty =
            DependencyProperty.Register(nameof(LineGap), typeof(double), typeof(SpacedWrapPanel),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public Orientation Orientation
        {
            get => (Orientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        public double Gap
        {
            get => (double)GetValue(GapProperty);
            set => SetValue(GapProperty, value);
        }

        public double LineGap
        {
            get => (double)GetValue(LineGapProperty);
            set => SetValue(LineGapProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var resultSize = new Size();

            double availablePrimary = Orientation == Orientation.Horizontal
                ? availableSize.Width
                : availableSize.Height;
            // With an unbounded primary length nothing wraps, and all children form one line.
            bool isPrimaryFinite = !double.IsInfinity(availablePrimary);

            double lineSum = 0;
            double lineMaxSecondary = 0;
            int lineCount = 0;

            foreach (UIElement child in InternalChildren)
            {
                if (child.Visibility == Visibility.Collapsed)
                    continue;

                // Each child is offered the whole available size, not the space left in the line.
                child.Measure(availableSize);
                Size desired = child.DesiredSize;

                double primarySize = Orientation == Orientation.Horizontal ? desired.Width : desired.Height;
                double secondarySize = Orientation == Orientation.Horizontal ? desired.Height : desired.Width;

                // The gap counts only before the second and later children of a line. Example:
                // horizontal, width 100, Gap 10, widths 40, 40, 30: the sum runs 40, then 90, and
                // 90 + 30 + 10 = 130 exceeds 100, so the third child starts a second line; a lone
                // child wider than the line still stays on a line of its own.
                double gap = lineCount > 0 ? Gap : 0;

                // wrap
                if (isPrimaryFinite && lineSum + primarySize + gap > availablePrimary && lineCount > 0)
                {
                    // завершаем линию
                    if (Orientation == Orientation.Horizontal)
                    {
                        // Closing a line: the panel's length is that of the longest line, and its
                        // depth grows by the line's deepest child plus LineGap for every line
                        // after the first.
                        resultSize.Width = Math.Max(resultSize.Width, lineSum);
                        resultSize.Height += lineMaxSecondary + (resultSize.Height > 0 ? LineGap : 0);
                    }
                    else
                    {
                        resultSize.Height = Math.Max(resultSize.Height, lineSum);
                        resultSize.Width += lineMaxSecondary + (resultSize.Width > 0 ? LineGap : 0);
                    }

                    // сброс для новой линии
                    lineSum = 0;
                    lineMaxSecondary = 0;
                    lineCount = 0;
                    // The new line starts with this child, so it carries no leading gap.
                    gap = 0;
                }

                lineSum += primarySize + gap;
                lineMaxSecondary = Math.Max(lineMaxSecondary, secondarySize);
                lineCount++;
            }

            // добавляем последнюю линию
            if (lineCount > 0)
            {
                if (Orientation == Orientation.Horizontal)
                {
                    resultSize.Width = Math.Max(resultSize.Width, lineSum);
                    resultSize.Height += lineMaxSecondary + (resultSize.Height > 0 ? LineGap : 0);
                }
                else
                {
                    resultSize.Height = Math.Max(resultSize.Height, lineSum);
                    resultSize.Width += lineMaxSecondary + (resultSize.Width > 0 ? LineGap : 0);
                }
            }

            // For the example above the size is 90 wide and as tall as the first line's height
            // plus LineGap plus the second line's height.
            return resultSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Arrange repeats the wrap decision against the final length and places each child at
            // its desired size, without stretching it.
            bool isHorizontal = Orientation == Orientation.Horizontal;
            double primaryAvailable = isHorizontal ? finalSize.Width : finalSize.Height;
            double offsetSecondary = 0;
            double lineMaxSecondary = 0;
            double linePrimary = 0;

            var lineElements = new List<UIElement>();

            // Places the buffered children from offset zero with Gap between them, then moves the
            // secondary offset past the line's deepest child plus LineGap and resets the line
            // state.
            void ArrangeLine()
            {
                double offset = 0;
                for (int j = 0; j < lineElements.Count; j++)
                {
                    var child = lineElements[j];
                    var desired = child.DesiredSize;
                    double childPrimary = isHorizontal ? desired.Width : desired.Height;
                    double childSecondary = isHorizontal ? desired.Height : desired.Width;

                    Rect childRect = isHorizontal
                        ? new Rect(offset, offsetSecondary, childPrimary, childSecondary)
                        : new Rect(offsetSecondary, offset, childSecondary, childPrimary);
                    child.Arrange(childRect);

                    offset += childPrimary;
                    if (j < lineElements.Count - 1)
                        offset += Gap;
                }

                offsetSecondary += lineMaxSecondary;
                if (lineElements.Count > 0)
                    offsetSecondary += LineGap;
                lineElements.Clear();
                linePrimary = 0;
                lineMaxSecondary = 0;
            }

            foreach (UIElement child in InternalChildren)
            {
                if (child.Visibility == Visibility.Collapsed)
                    continue;

                var desired = child.DesiredSize;
                double childPrimary = isHorizontal ? desired.Width : desired.Height;
                double childSecondary = isHorizontal ? desired.Height : desired.Width;

                // Same greedy rule as in measure but without the infinity check; the overflowing
                // child closes the current line and then opens the next.
                double gap = lineElements.Count > 0 ? Gap : 0;

                // Проверка на перенос
                if (linePrimary + childPrimary + gap > primaryAvailable && lineElements.Count > 0)
                {
                    ArrangeLine(); // завершаем текущую линию
                }

                linePrimary += childPrimary + gap;
                lineMaxSecondary = Math.Max(lineMaxSecondary, childSecondary);
                lineElements.Add(child);
            }

            // Завершаем последнюю линию
            if (lineElements.Count > 0)
                ArrangeLine();

            // Returns the offered size, so the panel claims all of it whatever length the lines
            // used.
            return finalSize;
        }
    }
}
