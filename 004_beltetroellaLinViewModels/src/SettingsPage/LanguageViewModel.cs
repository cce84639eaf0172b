/*
 * Shows and changes the interface language, applying a choice through the language provider and
 * treating a LanguageChangedMessage as confirmation. _isWorking blocks further changes from the
 * moment one is requested until that message arrives, and SelectedLanguageCode reads and writes
 * through CurrentLanguage for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.ViewModels.SettingsPage;

public class LanguageViewModel : ObservableObject
{
    private bool _isWorking;
    private string _currentLanguage = string.Empty;

    public LanguageViewModel()
    {
        WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);

        // Double-quote characters around the stored value are trimmed, so a value saved as "en"
        // with its quotes reads back as en.
        CurrentLanguage = SettingsProvider.Instance.GetSetting(nameof(CurrentLanguage), string.Empty).Trim('"');
        ChangeLanguageCommand = new RelayCommand<string>(ChangeLanguageExecute);
    }

    public IRelayCommand ChangeLanguageCommand { get; }

    public string CurrentLanguage
    {
        get => _currentLanguage;
        set => SetProperty(ref _currentLanguage, value);
    }

    public string? SelectedLanguageCode
    {
        get => CurrentLanguage;
        set
        {
            ChangeLanguageExecute(value);
            OnPropertyChanged();
        }
    }

    private void ChangeLanguageExecute(string? languageCode)
    {
        if (_isWorking)
        {
            return;
        }

        _isWorking = true;

        // An empty or null code falls back to "en" before it is stored and applied.
        if (string.IsNullOrEmpty(languageCode))
        {
            languageCode = "en";
        }

        CurrentLanguage = languageCode;

        ProviderLocator.LanguageProvider.ApplyLanguage(languageCode);
    }

    private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
    {
        _isWorking = false;

        if (!message.LanguageCode.Equals(CurrentLanguage, System.StringComparison.OrdinalIgnoreCase))
        {
            CurrentLanguage = message.LanguageCode;
        }

        // Raised on every confirmation so that bound selectors re-read the code even when it
        // already matched.
        OnPropertyChanged(nameof(SelectedLanguageCode));
    }
}
