using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Settings;
using MihaZupan;
using Microsoft.Win32;
using System.Net;

namespace beltetro.ellaLin.Core.Providers;

public class ProxyProvider
{
    /// <summary>
    /// Создает прокси объект указанного типа (HTTP или SOCKS5) с учетными данными.
    /// </summary>
    /// <param name="proxyType">Тип прокси сервера (HTTP или SOCKS5).</param>
    /// <param name="proxyHost">Хост прокси сервера.</param>
    /// <param name="proxyPort">Порт прокси сервера.</param>
    /// <param name="authenticationEnabled">Включена ли аутентификация.</param>
    /// <param name="userName">Имя пользователя для аутентификации.</param>
    /// <param name="password">Пароль для аутентификации.</param>
    /// <returns>Экземпляр прокси объекта указанного типа или null в случае ошибки.</returns>
    public IWebProxy? CreateProxy(ProxyType proxyType, string proxyHost, ushort proxyPort,
                                   bool authenticationEnabled, string userName = "", string password = "")
    {
        // A blank host means no proxy at all, not an error.
        if (string.IsNullOrWhiteSpace(proxyHost))
        {
            return null;
        }

        ICredentials? credentials = null;

        if (authenticationEnabled)
        {
            // When authentication is on but either credential is blank, no proxy is returned
            // instead of one without credentials.
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            {
                return null;
            }

            credentials = new NetworkCredential(userName, password);
        }

        IWebProxy? proxy = proxyType switch
        {
            ProxyType.Http => new WebProxy(proxyHost, proxyPort),
            ProxyType.Socks5 => new HttpToSocks5Proxy(proxyHost, proxyPort),
            _ => null
        };

        if (proxy is not null && credentials is not null)
        {
            proxy.Credentials = credentials;
        }

        return proxy;
    }

    /// <summary>
    /// Создает прокси объект указанного типа (HTTP или SOCKS5) с учетными данными.
    /// </summary>
    /// <param name="proxyHost">Хост прокси сервера.</param>
    /// <param name="proxyPort">Порт прокси сервера.</param>
    /// <param name="authenticationEnabled">Включена ли аутентификация.</param>
    /// <param name="userName">Имя пользователя для аутентификации.</param>
    /// <param name="password">Пароль для аутентификации.</param>
    /// <returns>Экземпляр прокси объекта указанного типа или null в случае ошибки.</returns>
    public IWebProxy? CreateProxy(string proxyHost, ushort proxyPort,
                               bool authenticationEnabled, string userName = "", string password = "")
    {
        // The type comes from settings, not from a parameter. Apart from that, this overload
        // follows the same rules as the one above.
        ProxyType proxyType = GetProxyType();

        if (string.IsNullOrWhiteSpace(proxyHost))
        {
            return null;
        }

        ICredentials? credentials = null;

        if (authenticationEnabled)
        {
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            {
                return null;
            }

            credentials = new NetworkCredential(userName, password);
        }

        IWebProxy? proxy = proxyType switch
        {
            ProxyType.Http => new WebProxy(proxyHost, proxyPort),
            ProxyType.Socks5 => new HttpToSocks5Proxy(proxyHost, proxyPort),
            _ => null
        };

        if (proxy is not null && credentials is not null)
        {
            proxy.Credentials = credentials;
        }

        return proxy;
    }

    /// <summary>
    /// Создает прокси объект из настроек приложения.
    /// Параметры прокси берутся из SettingsProvider.
    /// </summary>
    /// <returns>Экземпляр прокси объекта или null в случае ошибки или если прокси отключен.</returns>
    public IWebProxy? CreateProxy()
    {
        string? proxyHost = SettingsProvider.Instance.GetSetting<string>("ProxyHost");
        bool authenticationEnabled = SettingsProvider.Instance.GetSetting<bool>("ProxyAuthenticationEnabled", false);
        string? userName = SettingsProvider.Instance.GetSetting<string>("ProxyAuthenticationUsername");
        string? password = SettingsProvider.Instance.GetSetting<string>("ProxyAuthenticationPassword");

        // The port is stored as a string. A missing value, a non-numeric value, or one outside
        // 0..65535 makes the whole proxy null.
        if (!ushort.TryParse(SettingsProvider.Instance.GetSetting<string>("ProxyPort"), out ushort proxyPort))
            return null;

        return CreateProxy(proxyHost, proxyPort, authenticationEnabled, userName, password);
    }

    /// <summary>
    /// Создает прокси объект из системных настроек Windows.
    /// Читает параметры прокси из реестра Windows (HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings).
    /// </summary>
    /// <returns>Экземпляр прокси объекта или null, если системный прокси отключен или в случае ошибки.</returns>
    public IWebProxy? CreateSystemProxy()
    {
        try
        {
            using var internetSettings =
                Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings");

            if (internetSettings == null)
                return null;

            // Проверяем, включен ли прокси
            object? proxyEnableValue = internetSettings.GetValue("ProxyEnable");
            // The registry may hand back a DWORD as int or, on some writers, a byte; any other
            // type or a missing value counts as disabled.
            int proxyEnable = proxyEnableValue switch
            {
                int intValue => intValue,
                byte byteValue => byteValue,
                _ => 0
            };

            if (proxyEnable == 0)
                return null;

            // Получаем адрес прокси
            string? proxyServer = internetSettings.GetValue("ProxyServer") as string;
            if (string.IsNullOrWhiteSpace(proxyServer))
                return null;

            // Парсим прокси сервер (может быть в формате "host:port" или "http=host:port;https=host:port")
            string? proxyHost = null;

            // Проверяем формат с метками протоколов (http=host:port;https=host:port)
            if (proxyServer.Contains("=", StringComparison.Ordinal))
            {
                string[] proxyEntries = proxyServer.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (string entry in proxyEntries)
                {
                    string[] parts = entry.Split('=', 2);
                    if (parts.Length == 2)
                    {
                        string protocol = parts[0].Trim().ToLowerInvariant();
                        string? hostPart = parts[1].Trim();

                        // Предпочитаем HTTPS, но можем использовать HTTP
                        if (protocol == "https")
                        {
                            proxyHost = hostPart;
                            break;
                        }
                        if (protocol == "http" && proxyHost == null)
                        {
                            proxyHost = hostPart;
                        }
                    }
                }
            }
            else
            {
                // Формат без меток - просто host:port
                proxyHost = proxyServer.Trim();
            }

            if (string.IsNullOrWhiteSpace(proxyHost))
                return null;

            // Создаем прокси объект
            var webProxy = new WebProxy(new Uri(proxyHost.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? proxyHost
                : $"http://{proxyHost}"));

            // Настраиваем исключения
            string? proxyOverride = internetSettings.GetValue("ProxyOverride") as string;
            if (!string.IsNullOrWhiteSpace(proxyOverride))
            {
                string[] bypassList = proxyOverride.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                webProxy.BypassList = bypassList;
                // The "<local>" token in ProxyOverride means bypass for intranet names, and it
                // maps onto BypassProxyOnLocal. It is also left in BypassList, where WebProxy
                // reads it as a regular-expression pattern.
                webProxy.BypassProxyOnLocal = Array.Exists(bypassList, s => string.Equals(s, "<local>", StringComparison.OrdinalIgnoreCase));
            }

            return webProxy;
        }
        catch
        {
            // В случае ошибки возвращаем null
            return null;
        }
    }

    private ProxyType GetProxyType()
    {
        // The setting is stored as a byte and defaults to Http when it is absent.
        return (ProxyType)SettingsProvider.Instance.GetSetting("ProxyType", (byte)ProxyType.Http);
    }
}
