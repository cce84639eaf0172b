/*
 * Extends TextBox with a placeholder and a clear button, each found by name in the template. Each
 * text change shows the placeholder only when the text is empty, and the clear button only when it
 * is not. Clicking the clear button empties Text, which runs the same visibility update through
 * OnTextChanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls;

public class WaterMarkTextBox : TextBox
{
    private const string CrossButtonName = "CrossButton";
    private const string PlaceholderTextName = "PlaceHolder";

    public static readonly DependencyProperty HasErrorProperty
        = DependencyProperty.Register(nameof(HasError), typeof(bool), typeof(WaterMarkTextBox),
            new PropertyMetadata(false));

    public static readonly DependencyProperty WaterMarkProperty
        = DependencyProperty.Register(nameof(WaterMark), typeof(string), typeof(WaterMarkTextBox),
            new PropertyMetadata(null));

    private readonly TaskCompletionSource<bool> _applyTemplateTask = new();
    private Button _crossButton;
    private TextBlock _placeholderTextBlock;

    public string WaterMark
    {
        get => (string)GetValue(WaterMarkProperty);
        set => SetValue(WaterMarkProperty, value);
    }

    public bool HasError
    {
        get => (bool)GetValue(HasErrorProperty);
        set => SetValue(HasErrorProperty, value);
    }

    /// <summary>
    /// A template part that is missing stays null and is skipped later. Visibility is not set here,
    /// so the parts keep their template values until the first text change.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _crossButton = GetTemplateChild(CrossButtonName) as Button;
        _placeholderTextBlock = GetTemplateChild(PlaceholderTextName) as TextBlock;

        if (_crossButton != null)
        {
            // Each template application subscribes the newly found button.
            _crossButton.Click += OnCrossButtonClick;
        }

        _applyTemplateTask.TrySetResult(true);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);

        // Null and empty text both count as empty.
        var isEmpty = string.IsNullOrEmpty(Text);
        if (_placeholderTextBlock != null)
        {
            _placeholderTextBlock.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_crossButton != null)
        {
            _crossButton.Visibility = isEmpty ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void OnCrossButtonClick(object sender, RoutedEventArgs e)
    {
        Text = string.Empty;
    }
}
