/*
 * Declares Content, AngleMargin, IsUpside, Background and BorderBrush as dependency properties for
 * the tooltip's markup to bind to; the constructor only loads that markup, and no other logic runs
 * in code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace beltetro.ellaLin.Controls
{
    public partial class CustomTooltip : UserControl
    {
        /// <summary>
        /// Registered on CustomTooltip, so it is separate from ContentControl.Content and setting
        /// it does not replace the control's markup content.
        /// </summary>
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register("Content",
                                        typeof(string),
                                        typeof(CustomTooltip),
                                        new PropertyMetadata(string.Empty));

        /// <summary>
        /// Held as a string with default "0"; no conversion happens in code.
        /// </summary>
        public static readonly DependencyProperty AngleMarginProperty =
            DependencyProperty.Register("AngleMargin",
                                        typeof(string),
                                        typeof(CustomTooltip),
                                        new PropertyMetadata("0"));
        public static readonly DependencyProperty IsUpsideProperty =
            DependencyProperty.Register("IsUpside",
                                        typeof(bool),
                                        typeof(CustomTooltip),
                                        new PropertyMetadata(false));

        /// <summary>
        /// Hides Control.Background with a separate property that defaults to null; code reading
        /// Background through a Control reference gets the inherited value, not this one.
        /// </summary>
        public new static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register("Background",
                                        typeof(Brush),
                                        typeof(CustomTooltip),
                                        new PropertyMetadata(null));

        /// <summary>
        /// Hides BorderBrush in the same way as Background, also defaulting to null.
        /// </summary>
        public new static readonly DependencyProperty BorderBrushProperty =
            DependencyProperty.Register("BorderBrush",
                                        typeof(Brush),
                                        typeof(CustomTooltip),
                                        new PropertyMetadata(null));

        public string Content
        {
            get { return (string)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        public string AngleMargin
        {
            get { return (string)GetValue(AngleMarginProperty); }
            set { SetValue(AngleMarginProperty, value); }
        }

        public bool IsUpside
        {
            get { return (bool)GetValue(IsUpsideProperty); }
            set { SetValue(IsUpsideProperty, value); }
        }

        public new Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        public new Brush BorderBrush
        {
            get { return (Brush)GetValue(BorderBrushProperty); }
            set { SetValue(BorderBrushProperty, value); }
        }

        public CustomTooltip()
        {
            InitializeComponent();
        }
    }
}
