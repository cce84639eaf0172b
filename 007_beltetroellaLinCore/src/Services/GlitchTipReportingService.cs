using System;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using Sentry;

namespace beltetro.ellaLin.Core.Services;

public class GlitchTipReportingService : IGlitchTipReportingService, IDisposable
{
    private const string Dsn = "https://DSN_PUBLIC_KEY_PLACEHOLDER@crash-reports.example/4";

    private IDisposable? _sdk;
    private bool _initialized;
    private bool _disposed;

    public void Initialize()
    {
        // A second call returns here, so the SDK is not started again and no second handler is
        // registered.
        if (_initialized) return;

        _sdk = SentrySdk.Init(options =>
        {
            options.Dsn = Dsn;
            options.Release = Constants.AppVersion.ToString();
            options.Environment = "production";
            options.IsGlobalModeEnabled = true;
            options.AttachStacktrace = true;
            options.SendDefaultPii = false;
            // Sessions are not tracked, and a traces rate of 0.01 samples 1% of traces.
            options.AutoSessionTracking = false;
            options.TracesSampleRate = 0.01;
        });

        // The handler runs for every failure message sent after this point until Dispose
        // unregisters it.
        WeakReferenceMessenger.Default.Register<ApiRequestFailedMessage>(this, OnApiRequestFailed);

        _initialized = true;
    }

    private static void OnApiRequestFailed(object recipient, ApiRequestFailedMessage msg)
    {
        // Caller cooperatively aborted — telemetry would be noise.
        if (msg.Cancelled)
            return;

        // Short searchable values go into tags; the URL, OS error code and TLS text go into
        // extras.
        SentrySdk.CaptureException(msg.Exception, scope =>
        {
            scope.SetTag("api.endpoint", string.IsNullOrEmpty(msg.EndpointPath) ? "unknown" : msg.EndpointPath);
            scope.SetTag("api.method", msg.Method);
            scope.SetTag("error.category", msg.Category.ToString());
            scope.SetTag("error.stage", msg.Stage);
            scope.SetExtra("url", msg.Url);

            if (msg.OsErrorCode is { } code)
            {
                scope.SetExtra("os_error_code", code);
                if (!string.IsNullOrEmpty(msg.SocketErrorCode))
                    scope.SetTag("socket.error", msg.SocketErrorCode);
            }

            if (!string.IsNullOrEmpty(msg.TlsErrorMessage))
                scope.SetExtra("tls_error", msg.TlsErrorMessage);

            AttachAppContext(scope);

            // "{{ default }}" keeps the normal grouping and adds endpoint, category and stage, so
            // the same exception at different endpoints or stages forms separate issues.
            scope.SetFingerprint(new[]
            {
                "{{ default }}",
                string.IsNullOrEmpty(msg.EndpointPath) ? "unknown" : msg.EndpointPath,
                msg.Category.ToString(),
                msg.Stage
            });
        });
    }

    private static void AttachAppContext(Scope scope)
    {
        try
        {
            if (SettingsProvider.Instance.TryGetSetting<string>("SelectedCode", out var code) &&
                !string.IsNullOrEmpty(code))
            {
                // The code is sent as an uppercase hex SHA-256 of its UTF-8 bytes, used both as a
                // tag and as the user id.
                var codeId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code)));
                scope.SetTag("user.code", codeId);
                scope.User = new() { Id = codeId };
            }

            // Falls back to OpenVPN when no protocol is stored.
            var protocol = (VpnProtocol)SettingsProvider.Instance.GetSetting("Protocol", (byte)VpnProtocol.OpenVPN);
            scope.SetTag("vpn.protocol", protocol.ToString());

            var obfuscation = ProviderLocator.ObfuscationProvider.GetObfuscations(protocol);
            scope.SetTag("vpn.obfuscation", string.IsNullOrEmpty(obfuscation) ? "none" : obfuscation);

            var info = ServiceLocator.IpService.IpInfo;
            if (info is not null)
            {
                if (!string.IsNullOrEmpty(info.CountryCode))
                    scope.SetTag("geo.country_code", info.CountryCode);
                if (!string.IsNullOrEmpty(info.CountryName))
                    scope.SetTag("geo.country", info.CountryName);
                if (!string.IsNullOrEmpty(info.IpAddress))
                    scope.SetExtra("geo.ip", info.IpAddress);
            }
        }
        catch
        {
            // Don't let enrichment failures eat the original event.
        }
    }

    public void Dispose()
    {
        if (_disposed) return;

        _disposed = true;

        // Unregistered first so no new events are captured during the flush.
        WeakReferenceMessenger.Default.Unregister<ApiRequestFailedMessage>(this);

        if (_initialized)
        {
            // Blocks for up to 2 s; flush errors are ignored so disposal continues.
            try { SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult(); }
            catch { /* best-effort flush */ }
        }

        _sdk?.Dispose();
        GC.SuppressFinalize(this);
    }
}
