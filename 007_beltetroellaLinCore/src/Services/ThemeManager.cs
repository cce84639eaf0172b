/*
 * Switches the application's WPF theme by replacing the merged resource dictionary loaded from
 * Assets/Themes/, resolving Auto from the per-user AppsUseLightTheme registry value. After the
 * swap it reloads the images dictionary and then broadcasts the change through the default
 * WeakReferenceMessenger, so listeners run after the new resources are merged.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Services;

public class ThemeManager
{
    private const string AssetsThemesPath = "Assets/Themes/";
    
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const int LightThemeValue = 1;

    public void ApplyTheme(Theme theme)
    {
        ServiceLocator.Logger.LogInformation($"Changing theme to {theme}");
        
        // The requested value is kept before Auto is resolved, so the saved setting and the
        // theme the message reports stay Auto instead of the resolved theme.
        var previousTheme = theme;

        if (theme == Theme.Auto)
        {
            // If the key or the value is missing, theme stays Auto and the check below falls back
            // to Light.
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);

            if (key?.GetValue("AppsUseLightTheme") is { } lightThemeEnabled)
            {
                // A value of 1 selects Light; any other number selects Dark.
                theme = (int)lightThemeEnabled == LightThemeValue ? Theme.Light : Theme.Dark;
            }
        }

        if (theme == Theme.Auto) theme = Theme.Light;
        
        var newThemeDictionary = new ResourceDictionary
        {
            Source = new Uri($"{AssetsThemesPath}{theme}.xaml", UriKind.Relative)
        };
        
        var dictionaries = Application.Current.Resources.MergedDictionaries;

        // The first dictionary whose source contains the themes folder is treated as the current
        // theme and removed before the new one is added, so two theme files are not merged
        // together.
        var existingThemeDictionary = dictionaries
            .FirstOrDefault(d => d.Source != null && d.Source.OriginalString.Contains(AssetsThemesPath));
        
        if (existingThemeDictionary != null)
        {
            dictionaries.Remove(existingThemeDictionary);
        }
        dictionaries.Add(newThemeDictionary);
        
        // Images.xaml is removed and added again so its resources are loaded after the new theme
        // dictionary is in place.
        UpdateImages();
        
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("CurrentTheme", (int)previousTheme));

        WeakReferenceMessenger.Default.Send(new ThemeChangedMessage(previousTheme, previousTheme));
        ServiceLocator.Logger.LogInformation($"Changed to {theme}");
    }

    private void UpdateImages()
    {
        var existingDict = Application.Current.Resources.MergedDictionaries
            .FirstOrDefault(d => d.Source != null && d.Source.OriginalString.Contains("Assets/Images/Images.xaml"));

        if (existingDict != null)
        {
            Application.Current.Resources.MergedDictionaries.Remove(existingDict);
        }

        Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("Assets/Images/Images.xaml", UriKind.Relative)
        });
    }
}
