/*
 * A TextBlock that rebuilds its Inlines whenever Text or SearchText changes. It splits the text
 * into at most three runs: the part before the first case-insensitive match, the match itself with
 * a background brush, and the rest. The static constructor overrides the inherited Text metadata
 * so that changes to Text reach the same update as SearchText changes. A flag blocks re-entry,
 * because clearing and adding Inlines changes Text, and that would call OnTextChanged again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace beltetro.ellaLin.Controls
{
    /// <summary>
    /// TextBlock с подсветкой совпадений с текстом поиска.
    /// </summary>
    public class SearchHighlightTextBlock : TextBlock
    {
        public static readonly DependencyProperty SearchTextProperty = DependencyProperty.Register(
            nameof(SearchText), typeof(string), typeof(SearchHighlightTextBlock),
            new FrameworkPropertyMetadata(string.Empty, OnSearchTextChanged));

        public string SearchText
        {
            get => (string)GetValue(SearchTextProperty);
            set => SetValue(SearchTextProperty, value);
        }

        static SearchHighlightTextBlock()
        {
            TextProperty.OverrideMetadata(typeof(SearchHighlightTextBlock),
                new FrameworkPropertyMetadata(string.Empty, OnTextChanged));
        }

        private static void OnSearchTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SearchHighlightTextBlock textBlock)
            {
                textBlock.UpdateHighlighting();
            }
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SearchHighlightTextBlock textBlock)
            {
                textBlock.UpdateHighlighting();
            }
        }

        private void UpdateHighlighting()
        {
            // The flag stops the nested OnTextChanged calls caused by Inlines.Clear and
            // Inlines.Add below from rebuilding again mid-update.
            if (_isUpdating || Inlines == null)
                return;

            try
            {
                _isUpdating = true;
                // Read before the runs are cleared: clearing them empties Text.
                var text = Text;
                var searchText = SearchText;

                Inlines.Clear();

                if (string.IsNullOrEmpty(text))
                    return;

                if (string.IsNullOrEmpty(searchText))
                {
                    Inlines.Add(new Run(text));
                    return;
                }

                // Поиск первого совпадения в тексте
                var index = text.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
                // Only the first occurrence is highlighted. For example, the text "Germany" with
                // the search "man" gives index 3 and the runs "Ger", "man" and "y"; with no match
                // the whole text stays in one plain run.
                if (index < 0)
                {
                    Inlines.Add(new Run(text));
                    return;
                }

                // Текст до совпадения
                if (index > 0)
                {
                    Inlines.Add(new Run(text.Substring(0, index)));
                }

                // Выделенный текст
                var highlightRun = new Run(text.Substring(index, searchText.Length))
                {
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#80BDB600")) //Orchid S => #80BDB600
                };
                // The highlighted run is cut from the original text, so it keeps the text's casing
                // rather than the search text's, and a new brush is created on every rebuild.
                Inlines.Add(highlightRun);

                // Текст после совпадения
                var endIndex = index + searchText.Length;
                // The trailing run is skipped when the match ends exactly at the end of the text.
                if (endIndex < text.Length)
                {
                    Inlines.Add(new Run(text.Substring(endIndex)));
                }
            }
            finally
            {
                // Runs on every early return as well, so later Text or SearchText changes are not
                // ignored.
                _isUpdating = false;
            }
        }

        private bool _isUpdating;
    }
}
