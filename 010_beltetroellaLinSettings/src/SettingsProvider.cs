/*
 * Keeps one process-wide dictionary of settings behind a lazily created singleton. Initialize
 * registers it for SettingsChangedMessage and loads starting values; writes either update the
 * dictionary directly or send a ChangeSettingsMessage and wait for the reply.
 */
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;

namespace beltetro.ellaLin.Settings;

public class SettingsProvider
{
    private static readonly Lazy<SettingsProvider> InstanceValue = new(() => new SettingsProvider());

    public static SettingsProvider Instance => InstanceValue.Value;

    private readonly Dictionary<string, object> _settings = new();

    public void Initialize(Dictionary<string, object> initialSettings)
    {
        // A second call returns here, so its initialSettings are not merged.
        if (WeakReferenceMessenger.Default.IsRegistered<SettingsChangedMessage>(this))
        {
            return;
        }

        WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnChangedSettingsMessage);

        foreach (KeyValuePair<string, object> setting in initialSettings)
        {
            _settings[setting.Key] = setting.Value;
        }
    }

    public T GetSetting<T>(string key, T defaultValue = default)
    {
        if (_settings.TryGetValue(key, out var value) && value is T t)
        {
            return t;
        }

        // For a non-nullable value type the default is never null and is returned, e.g.
        // GetSetting<int> on a missing key gives 0, while GetSetting<string> without a default
        // throws.
        return defaultValue ?? throw new KeyNotFoundException($"Setting with key '{key}' not found or is not of type {typeof(T)}.");
    }

    public bool TryGetSetting<T>(string key, out T result)
    {
        try
        {
            if (_settings.TryGetValue(key, out var value) && value is T t)
            {
                result = t;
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

    public void SetSetting<T>(string key, T value, bool needSave = false)
    {
        if (_settings.ContainsKey(key) && (_settings[key] is not T))
        {
            throw new InvalidOperationException("Setting with key '" + key + "' already exists with a different type.");
        }

        if (needSave)
        {
            // The local entry is left unchanged here; it changes only when a
            // SettingsChangedMessage for this key arrives.
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(key, value));
        }
        else
        {
            _settings[key] = value;
        }
    }

    public bool SettingExists<T>(string key)
    {
        return _settings.ContainsKey(key) && (_settings[key] is T);
    }

    private void OnChangedSettingsMessage(object recipient, SettingsChangedMessage message)
    {
        // Stores the value as sent, also when WithError is set, without the type check SetSetting
        // does.
        _settings[message.Key] = message.Value;
    }
}
