// Stand-in for the Microsoft.Xaml.Behaviors.Wpf package (not served here): the attached property
// Interaction.Behaviors, whose items attach to the element that holds it.
using System.Collections.ObjectModel;
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

public static class Interaction
{
    // Registered under another name than "Behaviors", so that XAML goes through GetBehaviors (which
    // creates the collection) and adds the items to it.
    private static readonly DependencyProperty BehaviorCollectionProperty =
        DependencyProperty.RegisterAttached("BehaviorCollection", typeof(BehaviorCollection), typeof(Interaction));

    public static BehaviorCollection GetBehaviors(DependencyObject obj)
    {
        if (obj.GetValue(BehaviorCollectionProperty) is not BehaviorCollection behaviors)
        {
            behaviors = new BehaviorCollection(obj);
            obj.SetValue(BehaviorCollectionProperty, behaviors);
        }

        return behaviors;
    }
}

/// <summary>
/// Attaches each behavior added to the owner element, and detaches each one removed.
/// </summary>
public sealed class BehaviorCollection : Collection<Behavior>
{
    private readonly DependencyObject _owner;

    internal BehaviorCollection(DependencyObject owner)
    {
        _owner = owner;
    }

    protected override void InsertItem(int index, Behavior item)
    {
        base.InsertItem(index, item);
        item.Attach(_owner);
    }

    protected override void SetItem(int index, Behavior item)
    {
        this[index].Detach();
        base.SetItem(index, item);
        item.Attach(_owner);
    }

    protected override void RemoveItem(int index)
    {
        this[index].Detach();
        base.RemoveItem(index);
    }

    protected override void ClearItems()
    {
        foreach (var behavior in this)
            behavior.Detach();
        base.ClearItems();
    }
}
