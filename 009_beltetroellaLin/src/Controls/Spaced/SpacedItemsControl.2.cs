using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace beltetro.ellaLin.Controls.Spaced;

/// <summary>
/// Represents an items control where each item is vertically spaced by a specified gap, except for the first and last items, which have only half the gap on respective sides.
/// </summary>
public class SpacedItemsControl : ItemsControl
{
    /// <summary>
    /// This dependency property defines the property for the gap between elements within the items control.
    /// </summary>
    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap),
        typeof(double),
        typeof(SpacedItemsControl),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// This property specifies the vertical gap between elements within the items control.
    /// </summary>
    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public SpacedItemsControl()
    {
        this.ItemContainerGenerator.ItemsChanged += OnGeneratorItemsChanged;
    }

    private void OnGeneratorItemsChanged(object sender, ItemsChangedEventArgs e)
    {
        // Existing containers are given the margins of their new position after an insert or
        // removal.
        int itemCount = this.Items.Count;
        for (int index = 0; index < itemCount; index++)
        {
            if (this.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement frameworkElement)
            {
                ApplyMargin(frameworkElement, index, itemCount);
            }
        }
    }

    /// <summary>
    /// Overrides the base implementation to apply vertical margins to item containers, creating a spaced-out effect.
    /// </summary>
    /// <param name="element">The container element that is being prepared for item presentation.</param>
    /// <param name="item">The data item that the container represents.</param>
    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);

        if (element is not FrameworkElement frameworkElement)
        {
            return;
        }

        // Margins depend on the item's position; OnGeneratorItemsChanged updates the neighbours
        // when items are inserted or removed.
        int index = this.ItemContainerGenerator.IndexFromContainer(element);
        int itemCount = this.Items.Count;

        ApplyMargin(frameworkElement, index, itemCount);
    }

    private void ApplyMargin(FrameworkElement frameworkElement, int index, int itemCount)
    {
        // With Gap 8 and three items the margins are 0/4, 4/4 and 4/0, so adjacent items sit 8
        // apart, one Gap. A single item hits the first branch and gets only a bottom margin.
        if (index == 0)
        {
            frameworkElement.Margin = new Thickness(0, 0, 0, Gap / 2);
        }
        else if (index == itemCount - 1)
        {
            frameworkElement.Margin = new Thickness(0, Gap / 2, 0, 0);
        }
        else
        {
            frameworkElement.Margin = new Thickness(0, Gap / 2, 0, Gap / 2);
        }
    }

    protected override void ClearContainerForItemOverride(DependencyObject element, object item)
    {
        base.ClearContainerForItemOverride(element, item);

        if (element is not FrameworkElement frameworkElement)
        {
            return;
        }

        // Containers are reset when recycled, so a reused container does not carry an old
        // position's margin.
        frameworkElement.Margin = new Thickness(0);
    }
}
