/*
 * A TextBlock that highlights the first case-insensitive occurrence of SearchText inside its Text.
 * Changes to either property rebuild the inline runs. The text is split into at most three runs:
 * before the match, the match with a background brush, and after it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace beltetro.ellaLin.Controls;

public class SearchHighlightTextBlock : TextBlock
{
    public static readonly DependencyProperty SearchTextProperty =
        DependencyProperty.Register(
            nameof(SearchText),
            typeof(string),
            typeof(SearchHighlightTextBlock),
            new FrameworkPropertyMetadata(string.Empty, OnSearchTextChanged));

    public string SearchText
    {
        get => (string)GetValue(SearchTextProperty);
        set => SetValue(SearchTextProperty, value);
    }

    /// <summary>
    /// Overriding Text's metadata hooks a change callback onto the inherited property, so new text
    /// also refreshes the highlighting.
    /// </summary>
    static SearchHighlightTextBlock()
    {
        TextProperty.OverrideMetadata(
            typeof(SearchHighlightTextBlock),
            new FrameworkPropertyMetadata(string.Empty, OnTextChanged));
    }

    private static void OnSearchTextChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is SearchHighlightTextBlock tb)
            tb.UpdateHighlighting();
    }

    private static void OnTextChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is SearchHighlightTextBlock tb)
            tb.UpdateHighlighting();
    }

    /// <summary>
    /// Guards against re-entry: clearing and adding inlines changes Text, which would call
    /// UpdateHighlighting again through OnTextChanged.
    /// </summary>
    private bool _isUpdating;

    private void UpdateHighlighting()
    {
        if (_isUpdating || Inlines is null)
            return;

        try
        {
            _isUpdating = true;
            // Read before the runs are cleared: clearing them empties Text.
            var text = Text;
            var search = SearchText;

            Inlines.Clear();

            if (string.IsNullOrEmpty(text))
                return;

            if (string.IsNullOrEmpty(search))
            {
                Inlines.Add(new Run(text));
                return;
            }

            // Only the first match is highlighted. For example, "Moscow-2" searched for "COW"
            // gives index 3 and the runs "Mos", "cow" and "-2".
            var index = text.IndexOf(search, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                Inlines.Add(new Run(text));
                return;
            }

            if (index > 0)
                Inlines.Add(new Run(text[..index]));

            // The highlighted run takes its characters from text, so it keeps the original casing
            // rather than the search string's casing.
            var highlighted = new Run(text.Substring(index, search.Length))
            {
                Background = new SolidColorBrush(
                    (System.Windows.Media.Color)ColorConverter.ConvertFromString("#80BDB600"))
            };
            Inlines.Add(highlighted);

            var afterStart = index + search.Length;
            // A match that ends the text adds no trailing run.
            if (afterStart < text.Length)
                Inlines.Add(new Run(text[afterStart..]));
        }
        finally
        {
            _isUpdating = false;
        }
    }
}
