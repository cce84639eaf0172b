/*
 * Attached bool property that animates a UIElement's opacity over 200 ms. Setting it to true shows
 * the element and fades it from 0 to 1 with ease-out. Setting it to false fades it from 1 to 0
 * with ease-in and then collapses it. Objects that are not UIElements are ignored, and the handler
 * runs only when the value actually changes.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Infrastructure.Behaviors;

public static class FadeInBehavior
{
    /// <summary>
    /// The default is false, so setting false on an untouched element raises no change and leaves
    /// its Visibility as it was.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.RegisterAttached(
            "IsActive",
            typeof(bool),
            typeof(FadeInBehavior),
            new PropertyMetadata(false, OnIsActiveChanged));

    public static bool GetIsActive(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsActiveProperty);
    }

    public static void SetIsActive(DependencyObject obj, bool value)
    {
        obj.SetValue(IsActiveProperty, value);
    }

    private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
            return;

        if ((bool)e.NewValue)
        {
            // Opacity goes to 0 before Visibility changes, so the element does not appear fully
            // opaque before the animation takes over.
            element.Opacity = 0;
            element.Visibility = Visibility.Visible;

            var animation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // BeginAnimation replaces whatever opacity animation is running, including an
            // unfinished fade-out.
            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }
        else
        {
            var animation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            // The element collapses only after the fade finishes, so the fade-out stays visible. A
            // fade-in started before then replaces this animation, but this handler can still
            // fire, so it collapses only while the flag is still false.
            animation.Completed += (_, _) =>
            {
                if (!GetIsActive(element))
                    element.Visibility = Visibility.Collapsed;
            };

            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }
    }
}
