/*
 * Keeps a boolean attached property in two-way sync with whether a string item is in an observable
 * string collection on the same element. Setting Collection or Item recomputes IsContained.
 * Setting IsContained adds the item to the collection or removes it. A per-element handler, stored
 * in a private attached property, recomputes IsContained whenever the bound collection raises
 * CollectionChanged. Because of this, edits made elsewhere to the collection show up on the
 * element, and the element's flag changes the collection.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;

namespace beltetro.ellaLin.Assets.AttachedProps;

public class CollectionItemBehavior
{
    public static readonly DependencyProperty CollectionProperty = DependencyProperty.RegisterAttached(
        "Collection", typeof(ObservableCollection<string>), typeof(CollectionItemBehavior),
        new PropertyMetadata(null, OnCollectionChanged));

    public static readonly DependencyProperty ItemProperty = DependencyProperty.RegisterAttached(
        "Item", typeof(string), typeof(CollectionItemBehavior),
        new PropertyMetadata(null, OnItemChanged));

    public static readonly DependencyProperty IsContainedProperty = DependencyProperty.RegisterAttached(
        "IsContained", typeof(bool), typeof(CollectionItemBehavior),
        new FrameworkPropertyMetadata(false, OnIsContainedChanged));

    /// <summary>
    /// Private slot for the CollectionChanged handler subscribed on this element. Storing it lets
    /// the exact delegate that was added be unsubscribed later.
    /// </summary>
    private static readonly DependencyProperty HandlerProperty = DependencyProperty.RegisterAttached(
        "Handler", typeof(NotifyCollectionChangedEventHandler), typeof(CollectionItemBehavior),
        new PropertyMetadata(null));

    public static ObservableCollection<string> GetCollection(DependencyObject obj)
    {
        return (ObservableCollection<string>)obj.GetValue(CollectionProperty);
    }

    public static void SetCollection(DependencyObject obj, ObservableCollection<string> value)
    {
        obj.SetValue(CollectionProperty, value);
    }

    public static string GetItem(DependencyObject obj)
    {
        return (string)obj.GetValue(ItemProperty);
    }

    public static void SetItem(DependencyObject obj, string value)
    {
        obj.SetValue(ItemProperty, value);
    }

    public static bool GetIsContained(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsContainedProperty);
    }

    public static void SetIsContained(DependencyObject obj, bool value)
    {
        obj.SetValue(IsContainedProperty, value);
    }

    private static void OnCollectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // One handler instance is kept per element, so the same instance added earlier is removed
        // from the old collection.
        var handler = (NotifyCollectionChangedEventHandler)d.GetValue(HandlerProperty);
        if (handler == null)
        {
            // The lambda captures d, so a subscribed collection holds a reference to the element
            // until the handler is removed.
            handler = (sender, args) => UpdateIsContained(d);
            d.SetValue(HandlerProperty, handler);
        }

        if (e.OldValue is ObservableCollection<string> oldCollection)
            oldCollection.CollectionChanged -= handler;

        if (e.NewValue is ObservableCollection<string> newCollection)
            newCollection.CollectionChanged += handler;

        // Recomputes right away so IsContained matches the new collection before any change event
        // arrives.
        UpdateIsContained(d);
    }

    private static void OnItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        UpdateIsContained(d);
    }

    private static void OnIsContainedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var collection = GetCollection(d);
        var item = GetItem(d);
        var isContained = (bool)e.NewValue;

        // With no collection or no item set, changing IsContained leaves the data alone.
        if (collection == null || item == null)
            return;

        if (isContained)
        {
            // The Contains checks make this a no-op when UpdateIsContained writes a value it just
            // read from the collection. That way a recompute never adds a duplicate or raises a
            // second change.
            if (!collection.Contains(item))
                collection.Add(item);
        }
        else
        {
            if (collection.Contains(item))
                collection.Remove(item);
        }
    }

    private static void UpdateIsContained(DependencyObject d)
    {
        var collection = GetCollection(d);
        var item = GetItem(d);

        // If either value is null, IsContained keeps its previous value instead of resetting to
        // false.
        if (collection != null && item != null) SetIsContained(d, collection.Contains(item));
    }
}
