/*
 * While EnableTooltipAnimation is true on a FrameworkElement, its tooltip opening and closing
 * events each run a 0.15 second storyboard on the tooltip's content. The animation runs only when
 * ToolTip is a ToolTip whose Content is a CustomTooltip containing a Grid named GridBorder;
 * otherwise the handlers do nothing. Opening fades the grid in while sliding it from -20 to 0 on
 * X. Closing fades it to 0 and slides it back to -20. The slide path needs GridBorder's
 * RenderTransform to be a TranslateTransform. Both handlers are static and capture nothing, so
 * subscribing does not tie the element to any other object.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using beltetro.ellaLin.Controls;

namespace beltetro.ellaLin.Assets.AttachedProps;

public static class TooltipAnimation
{
    public static readonly DependencyProperty EnableTooltipAnimationProperty =
        DependencyProperty.RegisterAttached("EnableTooltipAnimation", typeof(bool), typeof(TooltipAnimation),
            new PropertyMetadata(false, OnEnableTooltipAnimationChanged));

    public static bool GetEnableTooltipAnimation(DependencyObject obj)
    {
        return (bool)obj.GetValue(EnableTooltipAnimationProperty);
    }

    public static void SetEnableTooltipAnimation(DependencyObject obj, bool value)
    {
        obj.SetValue(EnableTooltipAnimationProperty, value);
    }

    private static void OnEnableTooltipAnimationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrameworkElement element)
        {
            if ((bool)e.NewValue)
            {
                element.ToolTipOpening += OnTooltipOpening;
                element.ToolTipClosing += OnTooltipClosing;
            }
            else
            {
                element.ToolTipOpening -= OnTooltipOpening;
                element.ToolTipClosing -= OnTooltipClosing;
            }
        }
    }

    private static void OnTooltipOpening(object sender, ToolTipEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            if (element.ToolTip is ToolTip toolTip)
            {
                // The opacity animation sets no From, so it starts at the grid's current opacity.
                // A fade-out interrupted at about 0.5 therefore fades in from there rather than
                // jumping to 0.
                var opacityAnimation = new DoubleAnimation { To = 1, Duration = TimeSpan.FromSeconds(0.15) };
                var slideAnimation = new DoubleAnimation { From = -20, To = 0, Duration = TimeSpan.FromSeconds(0.15) };

                Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));
                Storyboard.SetTargetProperty(slideAnimation, new PropertyPath("RenderTransform.(TranslateTransform.X)"));

                // FindName searches the CustomTooltip's name scope. A tooltip without a GridBorder
                // grid opens without animation.
                if (toolTip.Content is CustomTooltip customTooltip)
                    if (customTooltip.FindName("GridBorder") is Grid gridBorder)
                    {
                        Storyboard.SetTarget(opacityAnimation, gridBorder);
                        Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));

                        Storyboard.SetTarget(slideAnimation, gridBorder);
                        Storyboard.SetTargetProperty(slideAnimation,
                            new PropertyPath("RenderTransform.(TranslateTransform.X)"));

                        var storyboard = new Storyboard();
                        storyboard.Children.Add(opacityAnimation);
                        storyboard.Children.Add(slideAnimation);
                        // Starting the storyboard on the grid itself replaces any animation still
                        // running on these properties, so a quick close then reopen hands off
                        // smoothly.
                        gridBorder.BeginStoryboard(storyboard);
                    }
            }
        }
    }


    private static void OnTooltipClosing(object sender, ToolTipEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            if (element.ToolTip is ToolTip toolTip)
            {
                // This overload takes only a target and duration, so the fade goes from the
                // current opacity down to 0.
                var opacityAnimation =
                    new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(0.15)));
                // Unlike the fade, the slide always starts at offset 0 and moves 20 units to the
                // left.
                var slideAnimation = new DoubleAnimation(0, -20, new Duration(TimeSpan.FromSeconds(0.15)));

                if (toolTip.Content is CustomTooltip customTooltip)
                    if (customTooltip.FindName("GridBorder") is Grid gridBorder)
                    {
                        Storyboard.SetTarget(opacityAnimation, gridBorder);
                        Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));

                        Storyboard.SetTarget(slideAnimation, gridBorder);
                        Storyboard.SetTargetProperty(slideAnimation,
                            new PropertyPath("RenderTransform.(TranslateTransform.X)"));

                        var storyboard = new Storyboard();
                        storyboard.Children.Add(opacityAnimation);
                        storyboard.Children.Add(slideAnimation);
                        gridBorder.BeginStoryboard(storyboard);
                    }
            }
        }
    }
}
