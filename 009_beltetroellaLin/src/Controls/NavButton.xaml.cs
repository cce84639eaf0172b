/*
 * A list item for navigation that carries a string link and a drawing icon as dependency
 * properties, neither with a default value, for its style to bind to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace beltetro.ellaLin.Controls
{
    public class NavButton : ListBoxItem
    {
        public static readonly DependencyProperty NavlinkProperty =
            DependencyProperty.Register(nameof(Navlink), typeof(string), typeof(NavButton));
        
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(DrawingImage), typeof(NavButton));

        public string Navlink
        {
            get { return (string)GetValue(NavlinkProperty); }
            set { SetValue(NavlinkProperty, value); }
        }

        public DrawingImage Icon
        {
            get { return (DrawingImage)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        static NavButton()
        {
            // Points the default style key at NavButton, so a style keyed by this type applies
            // instead of the ListBoxItem one.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NavButton), new FrameworkPropertyMetadata(typeof(NavButton)));
        }
    }
}
