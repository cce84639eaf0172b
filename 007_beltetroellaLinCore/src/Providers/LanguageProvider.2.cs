/*
 * Replaces the merged WPF resource dictionary of interface texts. The code "en" picks TextsEN.xaml
 * and every other code picks TextsRU.xaml. The previous dictionary is removed first, so only one
 * text dictionary stays merged. Both messages then announce the new code, one of them under the
 * CurrentLanguage settings key.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Providers;

public class LanguageProvider
{
    private const string ResourceDirectory = "Assets/Texts/";
    private ResourceDictionary? _currentDictionary;

    public XmlLanguage CurrentCulture { get; private set; } = XmlLanguage.GetLanguage("en-US");

    public void ApplyLanguage(string languageCode)
    {
        ServiceLocator.Logger.LogInformation($"Changing language to {languageCode}");
        
        string languageFile = languageCode == "en" ? "TextsEN.xaml" : "TextsRU.xaml";
        var uri = new Uri(ResourceDirectory + languageFile, UriKind.Relative);
        var newDictionary = new ResourceDictionary { Source = uri };

        // The first call has nothing to remove, and dictionaries merged by other code are left
        // alone.
        if (_currentDictionary != null)
            Application.Current.Resources.MergedDictionaries.Remove(_currentDictionary);
        
        Application.Current.Resources.MergedDictionaries.Add(newDictionary);
        _currentDictionary = newDictionary;
        
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("CurrentLanguage", languageCode));
        WeakReferenceMessenger.Default.Send(new LanguageChangedMessage(languageCode));
        
        ServiceLocator.Logger.LogInformation($"Changed language to {languageCode}");
    }
}
