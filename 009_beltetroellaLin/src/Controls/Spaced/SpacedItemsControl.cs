using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace beltetro.ellaLin.Controls.Spaced;

/// <summary>
/// An ItemsControl, which wraps each item in a presenter that can have margin applied, achieving consistent spaces between children.
/// </summary>
public class SpacedItemsControl : ItemsControl
{
    /// <summary>
    /// Gets or sets the spacing between each item within this control.
    /// </summary>
    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public static readonly DependencyProperty GapProperty
        = DependencyProperty.Register("Gap", typeof(double), typeof(SpacedItemsControl),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));

    public SpacedItemsControl()
    {
        ItemContainerGenerator.ItemsChanged += OnGeneratorItemsChanged;
    }

    private void OnGeneratorItemsChanged(object sender, ItemsChangedEventArgs e)
    {
        var count = Items.Count;
        for (var i = 0; i < count; i++)
        {
            if (ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement el)
            {
                ApplyMargin(el, i, count);
            }
        }
    }

    private void ApplyMargin(FrameworkElement el, int index, int count)
    {
        if (index == 0)
        {
            el.Margin = new Thickness(0, 0, 0, Gap / 2);
        }
        else if (index == count - 1)
        {
            el.Margin = new Thickness(0, Gap / 2, 0, 0);
        }
        else
        {
            el.Margin = new Thickness(0, Gap / 2, 0, Gap / 2);
        }
    }

    /// <summary>
    /// Half of each gap sits on each neighbour. With Gap 4, the space between any two adjacent
    /// items is 2 + 2 = 4, and there is none above the first item or below the last.
    /// </summary>
    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);

        if (element is FrameworkElement el)
        {
            // The index and count are read when the container is prepared. A single item has index
            // 0 and gets only a bottom margin.
            var index = ItemContainerGenerator.IndexFromContainer(element);
            var count = Items.Count;

            ApplyMargin(el, index, count);
        }
    }

    protected override void ClearContainerForItemOverride(DependencyObject element, object item)
    {
        base.ClearContainerForItemOverride(element, item);

        if (element is FrameworkElement el)
        {
            // The margin is reset so that a container which is recycled or reused does not keep
            // spacing for its old position.
            el.Margin = new Thickness(0);
        }
    }
}
