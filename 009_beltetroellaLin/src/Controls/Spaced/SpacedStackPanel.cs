using System;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls.Spaced;

/// <summary>
/// Represents a custom stack panel which can be oriented vertically or horizontally,
/// adding a specified gap between its child elements.
/// </summary>
public class SpacedStackPanel : StackPanel
{
    /// <summary>
    /// The gap (in pixels) between child items in the stack panel.
    /// </summary>
    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap),
        typeof(double),
        typeof(SpacedStackPanel),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Gets or sets the gap (in pixels) between the child items in the stack panel.
    /// </summary>
    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    /// <summary>
    /// Overrides the default measuring behavior of <see cref="StackPanel"/> to include gaps between items.
    /// </summary>
    /// <param name="availableSize">The presented size for the child items.</param>
    /// <returns>The size desired to fit all child items with gaps included.</returns>
    protected override Size MeasureOverride(Size availableSize)
    {
        // Children are measured with the full available size in both directions, unlike the base
        // StackPanel, which gives an unbounded length.
        double totalLength = 0;
        double maxCrossSize = 0;
        int visibleCount = 0;

        foreach (UIElement child in this.InternalChildren)
        {
            child.Measure(availableSize);

            double cLen, cCross;

            if (this.Orientation == Orientation.Vertical)
            {
                cLen = child.DesiredSize.Height;
                cCross = child.DesiredSize.Width;
            }
            else
            {
                cLen = child.DesiredSize.Width;
                cCross = child.DesiredSize.Height;
            }

            totalLength += cLen;

            // Zero-length children, such as collapsed ones, are counted as absent, so N visible
            // items get N-1 gaps. For example, three 20-pixel rows with Gap 5 give 70.
            if (cLen > 0)
            {
                visibleCount++;
            }

            maxCrossSize = Math.Max(maxCrossSize, cCross);
        }

        if (visibleCount > 1)
        {
            totalLength += Gap * (visibleCount - 1);
        }

        return this.Orientation == Orientation.Vertical
            ? new Size(maxCrossSize, totalLength)
            : new Size(totalLength, maxCrossSize);
    }

    /// <summary>
    /// Overrides the default arranging behavior of <see cref="StackPanel"/> to include gaps between items.
    /// </summary>
    /// <param name="finalSize">The final area within the parent that this object should use to arrange itself and its children.</param>
    /// <returns>The actual size that is used after the element is arranged in layout.</returns>
    protected override Size ArrangeOverride(Size finalSize)
    {
        double offset = 0;

        // A trailing Gap is added after the last visible child but falls outside the measured
        // length.
        foreach (UIElement child in this.InternalChildren)
        {
            // Vertically, collapsed children are still arranged with zero height. Horizontally,
            // they are skipped, and both paths skip the gap for zero-size children.
            if (this.Orientation == Orientation.Vertical)
            {
                child.Arrange(new Rect(0, offset, finalSize.Width, child.DesiredSize.Height));
                offset += child.DesiredSize.Height;
                if (child.DesiredSize.Height > 0)
                {
                    offset += Gap;
                }
            }
            else if (child.Visibility != Visibility.Collapsed)
            {
                child.Arrange(new Rect(offset, 0, child.DesiredSize.Width, finalSize.Height));
                offset += child.DesiredSize.Width;
                if (child.DesiredSize.Width > 0)
                {
                    offset += Gap;
                }
            }
        }

        // The full final size is returned even if the children need less, so extra space stays at
        // the end.
        return finalSize;
    }
}
