/*
 * Code-behind for a search box user control that mirrors its inner TextBox into a SearchText
 * property that binds two-way, and re-raises the box's TextChanged event to outside listeners.
 * Typing flows from the box into SearchText, while a value set through a binding flows back into
 * the box through the property callback. The clear button empties the box, and that empty text
 * takes the same path.
 */
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Assets.Styles
{
    /// <summary>
    /// Логика взаимодействия для WatermarkSearchServers.xaml
    /// </summary>
    public partial class WatermarkSearchServers : UserControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                nameof(SearchText),
                typeof(string),
                typeof(WatermarkSearchServers),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,   // <-- ключ
                    OnTextChanged));

        public string SearchText
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public event TextChangedEventHandler? TextChanged;

        private void InnerTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchText = InnerTextBox.Text;
            // прокидываем событие наружу
            TextChanged?.Invoke(this, e);
        }

        /// <summary>
        /// A property callback runs only when the value changes, so writing back the text the box
        /// just produced ends the round trip.
        /// </summary>
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WatermarkSearchServers control)
                control.InnerTextBox.Text = e.NewValue?.ToString() ?? string.Empty;
        }

        public WatermarkSearchServers()
        {
            InitializeComponent();
        }

        private void CrossBtn_OnClick(object sender, RoutedEventArgs e)
        {
            InnerTextBox.Text = string.Empty;
        }
    }
}
