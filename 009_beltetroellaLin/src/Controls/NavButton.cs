/*
 * Defines a navigation list item that carries a string link and a drawing icon, so a ListBox can
 * use it as a menu entry whose look is defined by a style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace beltetro.ellaLin.Controls;

public class NavButton : ListBoxItem
{
    /// <summary>
    /// Only stored here; nothing in this class reads it, so whatever acts on the link must read it
    /// from the selected item.
    /// </summary>
    public static readonly DependencyProperty NavlinkProperty =
        DependencyProperty.Register(
            nameof(Navlink),
            typeof(string),
            typeof(NavButton),
            new PropertyMetadata(null));

    public string Navlink
    {
        get => (string)GetValue(NavlinkProperty);
        set => SetValue(NavlinkProperty, value);
    }

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon),
            typeof(DrawingImage),
            typeof(NavButton),
            new PropertyMetadata(null));

    public DrawingImage Icon
    {
        get => (DrawingImage)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>
    /// Points the default style key at NavButton, so WPF picks up a style keyed to this type
    /// instead of the plain ListBoxItem look.
    /// </summary>
    static NavButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavButton),
            new FrameworkPropertyMetadata(typeof(NavButton)));
    }
}
