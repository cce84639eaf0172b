// Stand-in for the Microsoft.Xaml.Behaviors.Wpf package (not served here): a behavior that attaches
// to one element, and the Interaction.Behaviors collection that attaches it in XAML.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors;

/// <summary>
/// Untyped base, so that one collection can hold behaviors of any element type.
/// </summary>
public abstract class Behavior : DependencyObject
{
    internal abstract void Attach(DependencyObject dependencyObject);

    internal abstract void Detach();
}

public abstract class Behavior<T> : Behavior where T : DependencyObject
{
    protected T AssociatedObject { get; private set; }

    protected virtual void OnAttached()
    {
    }

    protected virtual void OnDetaching()
    {
    }

    internal override void Attach(DependencyObject dependencyObject)
    {
        if (AssociatedObject != null)
            throw new InvalidOperationException("A behavior can be attached to one element only.");

        AssociatedObject = dependencyObject as T
                           ?? throw new InvalidOperationException($"{GetType().Name} cannot be attached to {dependencyObject.GetType().Name}.");
        OnAttached();
    }

    internal override void Detach()
    {
        if (AssociatedObject == null)
            return;

        OnDetaching();
        AssociatedObject = null;
    }
}
