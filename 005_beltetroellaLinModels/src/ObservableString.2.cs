/*
 * Bindable string whose text and optional icon come from supplied delegates and are recomputed on
 * broadcast messages. A LanguageChangedMessage runs the value delegate again, and a
 * ThemeChangedMessage runs the icon delegate again. SetProperty raises PropertyChanged only when
 * the new result differs. AdditionalData carries any payload of type T alongside the text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using System;

namespace beltetro.ellaLin.Models;

public class ObservableString<T> : ObservableObject
{
    private readonly Func<string> _getValue;
    private readonly Func<IconData?> _getIcon;

    private string _value = string.Empty;
    private IconData? _icon;

    public ObservableString(
        Func<string> getValue,
        Func<IconData?> getIcon = null)
    {
        _getValue = getValue;
        _getIcon = getIcon;

        // Both are computed once here, so Value and Icon are filled before any message arrives; a
        // null getValue yields an empty string and a null getIcon a null icon.
        RefreshValue();
        RefreshIcon();

        WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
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

    public T AdditionalData { get; init; }

    public override string ToString()
        => Value;

    private void RefreshValue()
        => Value = _getValue?.Invoke() ?? string.Empty;

    private void RefreshIcon()
        => Icon = _getIcon?.Invoke();

    private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
        => RefreshValue();

    private void OnThemeChanged(object recipient, ThemeChangedMessage message)
        => RefreshIcon();
}
