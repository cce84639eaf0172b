using System.Windows;
using System.Windows.Markup;

namespace beltetro.ellaLin.Core.Providers;

/// <summary>
///     Manages application language resources and localization dictionaries.
/// </summary>
public class LanguageProvider
{
    private const string ResourceDirectory = "Assets/Texts/";
    private ResourceDictionary _currentDictionary;
    
    /// <summary>
    /// Starts as en-US, and only this class can change it.
    /// </summary>
    public XmlLanguage CurrentCulture { get; private set; } = XmlLanguage.GetLanguage("en-US");
}
