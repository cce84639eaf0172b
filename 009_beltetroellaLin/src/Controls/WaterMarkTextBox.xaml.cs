/*
 * Text box that shows a placeholder while empty and a clear button while it has text, both found
 * by name in its control template. OnApplyTemplate picks up the two parts and wires the button.
 * Each text change then flips their visibility, and the button clears the text, which flips it
 * back.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls;

public class WaterMarkTextBox : TextBox
{
    private const string CrossButtonName = "CrossButton";
    private const string PlaceholderTextName = "PlaceHolder";

    private readonly TaskCompletionSource<bool> _applyTemplateTask = new();

    private Button? _crossButton;
    private TextBlock? _placeholderTextBlock;

    public static readonly DependencyProperty WaterMarkProperty =
        DependencyProperty.Register(
            nameof(WaterMark),
            typeof(string),
            typeof(WaterMarkTextBox),
            new PropertyMetadata(null));

    public string WaterMark
    {
        get => (string)GetValue(WaterMarkProperty);
        set => SetValue(WaterMarkProperty, value);
    }

    public static readonly DependencyProperty HasErrorProperty =
        DependencyProperty.Register(
            nameof(HasError),
            typeof(bool),
            typeof(WaterMarkTextBox),
            new PropertyMetadata(false));

    public bool HasError
    {
        get => (bool)GetValue(HasErrorProperty);
        set => SetValue(HasErrorProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        this._crossButton = GetTemplateChild(CrossButtonName) as Button;
        this._placeholderTextBlock = GetTemplateChild(PlaceholderTextName) as TextBlock;

        // Either template part may be missing; each is then skipped here and in OnTextChanged.
        if (this._crossButton != null)
        {
            this._crossButton.Click += this.OnCrossButtonClick;
        }

        _applyTemplateTask.TrySetResult(true);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        // Null and empty both count as empty; whitespace such as " " counts as text, hiding the
        // placeholder and showing the cross button.
        bool isTextEmpty = string.IsNullOrEmpty(this.Text);

        // Before the template is applied both fields are null and nothing is toggled.
        if (this._placeholderTextBlock != null)
        {
            this._placeholderTextBlock.Visibility = isTextEmpty ? Visibility.Visible : Visibility.Collapsed;
        }

        if (this._crossButton != null)
        {
            this._crossButton.Visibility = isTextEmpty ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void OnCrossButtonClick(object sender, RoutedEventArgs e)
    {
        // Setting Text raises OnTextChanged, which shows the placeholder again and hides the
        // button.
        this.Text = string.Empty;
    }
}
