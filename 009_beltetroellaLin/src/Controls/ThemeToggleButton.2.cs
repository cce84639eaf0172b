/*
 * Toggle button that shows an image chosen by the ImageKey string in a templated Image part named
 * ThemeImage. Setting ImageKey waits until the template has been applied. It then tries, in order,
 * an application resource of that key, the key as a URI, and finally a bundled system icon.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using Application = System.Windows.Application;

namespace beltetro.ellaLin.Controls;

public class ThemeToggleButton : System.Windows.Controls.Primitives.ToggleButton
{
    public static readonly DependencyProperty ImageKeyProperty =
        DependencyProperty.Register(
            nameof(ImageKey),
            typeof(string),
            typeof(ThemeToggleButton),
            new PropertyMetadata(string.Empty, OnImageKeyChanged));

    private const string ThemeImageName = "ThemeImage";
    private const string PackApplicationAssetsSystemPng = "pack://application:,,,/Assets/system.png";

    /// <summary>
    /// Completed by OnApplyTemplate; lets key changes made before the template exists wait instead
    /// of finding no image part.
    /// </summary>
    private readonly TaskCompletionSource<bool> _applyTemplateTask = new();

    private Image? _themeImage;

    public string ImageKey
    {
        get => (string)GetValue(ImageKeyProperty);
        set => SetValue(ImageKeyProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _themeImage = GetTemplateChild(ThemeImageName) as Image;
        // TrySetResult lets the template be applied again without throwing on the already
        // completed task.
        _applyTemplateTask.TrySetResult(true);
    }

    private static async void OnImageKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // An empty or whitespace key leaves the current image unchanged.
        if (d is not ThemeToggleButton button || string.IsNullOrWhiteSpace(button.ImageKey))
        {
            return;
        }

        // After the await the key is read again from the property, so the value used is the latest
        // one, not necessarily the one that triggered this call.
        await button._applyTemplateTask.Task;

        if (button._themeImage == null)
        {
            return;
        }

        // A resource key wins over a path; a key that names an ImageSource resource never reaches
        // the URI branch.
        if (Application.Current.TryFindResource(button.ImageKey) is ImageSource resourceSource)
        {
            button._themeImage.Source = resourceSource;
            return;
        }

        // A relative or absolute string is accepted here; an image that fails to load falls
        // through to the fallback below.
        if (Uri.TryCreate(button.ImageKey, UriKind.RelativeOrAbsolute, out Uri? imagePathUri))
        {
            try
            {
                button._themeImage.Source = new BitmapImage(imagePathUri);
                return;
            }
            catch (Exception)
            {
            }
        }

        // Fallback to the theme system icon when an invalid key/path is provided.
        if (Uri.TryCreate(PackApplicationAssetsSystemPng, UriKind.Absolute, out Uri? fallbackUri))
        {
            button._themeImage.Source = new BitmapImage(fallbackUri);
        }
    }
}
