/*
 * Lazily walks a WPF visual tree breadth-first from a start object and yields every descendant but
 * not the start itself. Children of an ordinary element come from VisualTreeHelper. For a Popup,
 * only its Child property is followed, because that is how the walk reaches popup content.
 * GetDescendantsOfType filters the same sequence by type. Because the walk is lazy, changes to the
 * tree during enumeration show up in the results.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace beltetro.ellaLin.Infrastructure.Extensions;

public static class DependencyObjectExtensions
{
    public static IEnumerable<DependencyObject> GetDescendants(this DependencyObject start)
    {
        if (start is null)
        {
            yield break;
        }

        var queue = new Queue<DependencyObject>();

        // The start object's direct children are yielded and queued first. The loop below then
        // expands each queued node in turn, level by level.
        if (start is Popup popup)
        {
            if (popup.Child is not null)
            {
                queue.Enqueue(popup.Child);
                yield return popup.Child;
            }
        }
        else
        {
            int childCount = VisualTreeHelper.GetChildrenCount(start);

            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(start, i);
                queue.Enqueue(child);
                yield return child;
            }
        }

        while (queue.Count > 0)
        {
            DependencyObject parent = queue.Dequeue();

            // A Popup contributes at most its single Child, and its visual children are never
            // queried.
            if (parent is Popup popupParent)
            {
                if (popupParent.Child is not null)
                {
                    queue.Enqueue(popupParent.Child);
                    yield return popupParent.Child;
                }

                continue;
            }

            int childCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                yield return child;
                queue.Enqueue(child);
            }
        }
    }

    public static IEnumerable<T> GetDescendantsOfType<T>(this DependencyObject start)
        where T : DependencyObject
    {
        // The walk still visits every node; OfType only skips the ones that are not T.
        return GetDescendants(start).OfType<T>();
    }
}
