/*
 * Bindable text, with an optional icon, whose content comes from caller-supplied delegates rather
 * than a stored value. Both delegates run once in the constructor. After that, the text is
 * re-evaluated on each language-change message and the icon on each theme-change message, so the
 * delegates must read current settings or resources every time. SetProperty raises a notification
 * only when the new result differs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;

namespace beltetro.ellaLin.Models;

public class ObservableString<T>: ObservableObject
{
   private readonly Func<string?> _getValue;
   private readonly Func<IconData?>? _getIcon;
   private IconData? _icon;
   private string _value = string.Empty;
   
   public ObservableString(Func<string?> getValue, Func<IconData?>? getIcon = null)
   {
      _getValue = getValue;
      _getIcon = getIcon;
      RefreshValue();
      RefreshIcon();
      
      // register for localization changes
      WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
      
      // register for color theme changes
      WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, OnThemeChanged);
   }

   public string Value
   {
      get => _value;
      private set => SetProperty(ref _value, value);
   }
   
   public IconData? Icon
   {
      get => _icon;
      private set => SetProperty(ref _icon, value);
   }
   
   /// <summary>
   /// Arbitrary caller payload typed by T, set once at creation.
   /// </summary>
   public T? AdditionalData { get; init; }
   
   public override string ToString() => Value;

   private void RefreshValue()
   {
      // A null delegate result becomes an empty string.
      Value = _getValue?.Invoke() ?? string.Empty;
   }

   private void RefreshIcon()
   {
      Icon = _getIcon?.Invoke();
   }

   private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
   {
      RefreshValue();
   }
   
   private void OnThemeChanged(object recipient, ThemeChangedMessage message)
   {
      RefreshIcon();
   }
}
