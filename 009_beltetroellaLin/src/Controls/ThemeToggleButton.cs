/*
 * Shows an image inside a toggle button's template, chosen by ImageKey. The key can be set before
 * the template exists, so OnApplyTemplate completes a one-shot task that the change callback
 * awaits before it touches the template's image element. The key is first looked up as an
 * application resource, then parsed as a URI. If neither yields an image, a bundled system image
 * is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace beltetro.ellaLin.Controls;

public class ThemeToggleButton : ToggleButton
{
    private const string ThemeImageName = "ThemeImage";
    private const string PackApplicationAssetsSystemPng = "pack://application:,,,/Assets/system.png";

    public static readonly DependencyProperty ImageKeyProperty
        = DependencyProperty.Register(nameof(ImageKey), typeof(string), typeof(ThemeToggleButton),
            new PropertyMetadata(string.Empty, OnImageKeyChanged));

    /// <summary>
    /// TrySetResult ignores later calls, so re-templating leaves the task complete while
    /// _themeImage is still refreshed.
    /// </summary>
    private readonly TaskCompletionSource<bool> _applyTemplateTask = new();
    private Image _themeImage;

    public ThemeToggleButton() { }

    public string ImageKey
    {
        get => (string)GetValue(ImageKeyProperty);
        set => SetValue(ImageKeyProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _themeImage = GetTemplateChild(ThemeImageName) as Image;
        _applyTemplateTask.TrySetResult(true);
    }

    /// <summary>
    /// This is async void because property callbacks return void. After the await, it resumes on
    /// the dispatcher's context, so Source is assigned on the UI thread. An empty or whitespace
    /// key, including the empty default, does nothing.
    /// </summary>
    private static async void OnImageKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ThemeToggleButton button || string.IsNullOrWhiteSpace(button.ImageKey))
        {
            return;
        }

        await button._applyTemplateTask.Task;

        // If the template has no Image named ThemeImage, the key is not applied.
        if (button._themeImage is not null)
        {
            // Try to resolve a resource (ImageSource) first
            if (Application.Current.TryFindResource(button.ImageKey) is ImageSource imageSource)
            {
                button._themeImage.Source = imageSource;
            }
            else
            {
                // Otherwise treat the key as a URI (Relative or Absolute)
                if (Uri.TryCreate(button.ImageKey, UriKind.RelativeOrAbsolute, out var uri))
                {
                    try
                    {
                        // Failures while constructing the BitmapImage fall through to the system
                        // image, as does a key that is not a valid URI.
                        button._themeImage.Source = new BitmapImage(uri);
                        return;
                    }
                    catch (Exception)
                    {
                        // Fall through to the system image below.
                    }
                }

                if (Uri.TryCreate(PackApplicationAssetsSystemPng, UriKind.Absolute, out var header))
                {
                    button._themeImage.Source = new BitmapImage(header);
                }
            }
        }
    }
}
