/*
 * Declares the bindable properties of a tooltip control laid out in XAML: a string Content that
 * defaults to empty, AngleMargin held as text that defaults to "0", an IsUpside flag, and its own
 * Background and BorderBrush. The constructor only loads the markup, and the class itself reads
 * none of these values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace beltetro.ellaLin.Controls
{
    /// <summary>
    /// Interaction logic for CustomTooltip.xaml
    /// </summary>
    public partial class CustomTooltip : UserControl
    {
        #region ContentProperty

        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register(nameof(Content), typeof(string), typeof(CustomTooltip),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Stored as plain text, so the property system applies no conversion or validation when it
        /// is set.
        /// </summary>
        public static readonly DependencyProperty AngleMarginProperty =
            DependencyProperty.Register(nameof(AngleMargin), typeof(string), typeof(CustomTooltip),
                new PropertyMetadata("0"));

        public static readonly DependencyProperty IsUpsideProperty =
            DependencyProperty.Register(nameof(IsUpside), typeof(bool), typeof(CustomTooltip),
                new PropertyMetadata(false));


        /// <summary>
        /// Because it is declared with new, this registers a property separate from
        /// Control.BackgroundProperty, and anything reading the inherited Background does not see
        /// values set through it. BorderBrush below works the same way; both default to null.
        /// </summary>
        public new static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register(nameof(Background), typeof(Brush), typeof(CustomTooltip),
                new PropertyMetadata(null));

        public new static readonly DependencyProperty BorderBrushProperty =
            DependencyProperty.Register(nameof(BorderBrush), typeof(Brush), typeof(CustomTooltip),
                new PropertyMetadata(null));

        public string Content
        {
            get => (string)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }


        public string AngleMargin
        {
            get => (string)GetValue(AngleMarginProperty);
            set => SetValue(AngleMarginProperty, value);
        }

        public bool IsUpside
        {
            get => (bool)GetValue(IsUpsideProperty);
            set => SetValue(IsUpsideProperty, value);
        }

        public new Brush Background
        {
            get => (Brush)GetValue(BackgroundProperty);
            set => SetValue(BackgroundProperty, value);
        }

        public new Brush BorderBrush
        {
            get => (Brush)GetValue(BorderBrushProperty);
            set => SetValue(BorderBrushProperty, value);
        }

        #endregion

        public CustomTooltip()
        {
            InitializeComponent();
        }
    }
}
