/*
 * Keeps settings in one process-wide dictionary behind a lazily created instance. Initialize
 * subscribes it to SettingsChangedMessage on the default weak-reference messenger and copies the
 * initial entries, so messages sent before that call are not applied.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Messaging;

namespace beltetro.ellaLin.Settings;

public class SettingsProvider
{
    private static readonly Lazy<SettingsProvider> InstanceValue = new(() => new SettingsProvider());

    public static SettingsProvider Instance => InstanceValue.Value;

    private readonly Dictionary<string, object> _settings = new();

    public void Initialize(Dictionary<string, object> initialSettings)
    {
        WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnChangedSettingsMessage);
        foreach (var initialSetting in initialSettings)
        {
            _settings[initialSetting.Key] = initialSetting.Value;
        }
    }

    public T GetSetting<T>(string key, T defaultValue = default)
    {
        if (_settings.TryGetValue(key, out var value) && value is T tValue)
        {
            return tValue;
        }

        // Only a null default falls through to the exception; value-type defaults are never null,
        // so GetSetting<int>("k") on a missing key returns 0.
        if (defaultValue != null)
        {
            return defaultValue;
        }

        throw new KeyNotFoundException($"Setting with key '{key}' not found or is not of type {typeof(T)}.");
    }

    public bool TryGetSetting<T>(string key, out T result)
    {
        try
        {
            if (_settings.TryGetValue(key, out var value) && value is T tValue)
            {
                result = tValue;
                return true;
            }

            result = default;
            return false;
        }
        catch (KeyNotFoundException)
        {
            result = default;
            return false;
        }
    }

    public void SetSetting<T>(string key, T value)
    {
        // The first stored value fixes a key's type: after SetSetting("k", 1), SetSetting("k",
        // "a") throws.
        if (_settings.ContainsKey(key) && _settings[key] is not T)
        {
            throw new InvalidOperationException("Setting with key '" + key + "' already exists with a different type.");
        }

        _settings[key] = value;
    }

    public bool IsSettingExists<T>(string key)
    {
        return _settings.ContainsKey(key) && _settings[key] is T;
    }

    private void OnChangedSettingsMessage(object recipient, SettingsChangedMessage message)
    {
        // Unlike SetSetting, this overwrites without a type check, so a message can change a key's
        // stored type.
        _settings[message.Key] = message.Value;
    }
}
