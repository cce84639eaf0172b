/*
 * Holds the theme choice for the settings page: the three selectable items, the current theme and
 * a command to change it. Initialize restores the saved theme through ThemeManager and builds the
 * items, whose labels and icons are looked up in application resources with English fallbacks. A
 * change sets CurrentTheme and asks ThemeManager to apply it. Further requests are ignored until a
 * ThemeChangedMessage arrives to confirm the theme and refresh SelectedTheme.
 */
using System.Collections.ObjectModel;
using System.Linq;
using beltetro.ellaLin.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using Application = System.Windows.Application;

namespace beltetro.ellaLin.ViewModels.SettingsPage;

public class ThemeViewModel : ObservableObject
{
    private Theme _currentTheme;
    private bool _isWorking;

    public void Initialize()
    {
        // The guard keeps repeated Initialize calls from registering the handler twice.
        if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
            WeakReferenceMessenger.Default.Register<ThemeViewModel, ThemeChangedMessage>(this, OnThemeChanged);

        ChangeThemeCommand = new RelayCommand<Theme>(ChangeThemeExecute);

        // The setting is stored as an int and cast back. When nothing is saved it defaults to
        // Auto.
        var theme = (Theme)SettingsProvider.Instance.GetSetting("CurrentTheme", (int)Theme.Auto);
        ServiceLocator.ThemeManager.ApplyTheme(theme);
        CurrentTheme = theme;
        ThemeItems.Add(new ObservableString<Theme>(() => Application.Current.TryFindResource("ProtocolAuto")?.ToString() ?? "Auto"){AdditionalData = Theme.Auto});
        ThemeItems.Add(new ObservableString<Theme>(() => Application.Current.TryFindResource("LightThemeString")?.ToString() ?? "Light", () => new IconData { Source = Application.Current.TryFindResource("LightThemeIcon"), Width = 18, Height = 18}){AdditionalData = Theme.NormalTheme});
        ThemeItems.Add(new ObservableString<Theme>(() => Application.Current.TryFindResource("DarkThemeString")?.ToString() ?? "Dark", () => new IconData { Source = Application.Current.TryFindResource("DarkThemeIcon"), Width = 15, Height = 15}){AdditionalData = Theme.DarkTheme});
    }

    public IRelayCommand ChangeThemeCommand { get; private set; } = null!;

    // Represents the list of theme options for settings
    public ObservableCollection<ObservableString<Theme>> ThemeItems { get; } = new();

    // Currently selected theme object
    public ObservableString<Theme>? SelectedTheme
    {
        // Derived rather than stored: the item whose AdditionalData matches CurrentTheme, or null
        // if none does.
        get => ThemeItems.FirstOrDefault(i => i.AdditionalData == CurrentTheme);
        set
        {
            if (value is null) return;
            // The change goes through the same gate as the command, so a selection made while a
            // change is pending is ignored. Raising PropertyChanged then pulls the list back to
            // the item that matches CurrentTheme.
            ChangeThemeExecute(value.AdditionalData);
            OnPropertyChanged(nameof(SelectedTheme));
        }
    }

    // Represents the currently applied application theme
    public Theme CurrentTheme
    {
        get => _currentTheme;
        set => SetProperty(ref _currentTheme, value);
    }

    private void ChangeThemeExecute(Theme theme)
    {
        // _isWorking blocks overlapping requests, and choosing the current theme does nothing.
        if (_isWorking || theme == CurrentTheme) return;

        // Cleared only in OnThemeChanged, so if no ThemeChangedMessage arrives, later changes stay
        // blocked.
        _isWorking = true;

        CurrentTheme = theme;

        // Notify ThemeManager to apply the requested theme
        ServiceLocator.ThemeManager.ApplyTheme(theme);
    }

    private void OnThemeChanged(object recipient, ThemeChangedMessage message)
    {
        _isWorking = false;
        // The theme in the message overrides the requested one, so CurrentTheme ends up matching
        // what was actually applied.
        CurrentTheme = message.NormalTheme;
        // Update the selection in the list to match the applied theme
        OnPropertyChanged(nameof(SelectedTheme));
    }
}
