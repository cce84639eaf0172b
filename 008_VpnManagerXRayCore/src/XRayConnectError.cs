/*
 * Turns a connection failure into a fixed error code and a pipe-separated payload. Classify
 * inspects the exception type and message, and BuildPayload joins the prefix, the code and the raw
 * message for the main process to parse.
 */
namespace VpnManager.XRay.Core;

using System;

/// <summary>
/// Stable error codes describing why a connection attempt failed, so the main process can
/// translate them into localized diagnosis sentences.
/// </summary>
public static class XRayConnectError
{
    public const string ConfigInvalid = "CONFIG_INVALID";
    public const string FilesMissing = "FILES_MISSING";
    public const string AdapterFailed = "ADAPTER_FAILED";
    public const string EngineFailed = "ENGINE_FAILED";
    public const string ServerUnreachable = "SERVER_UNREACHABLE";
    public const string TunnelFailed = "TUNNEL_FAILED";
    public const string RoutingFailed = "ROUTING_FAILED";
    public const string Unknown = "UNKNOWN";

    public const string Prefix = "FAILED TO CONNECT";

    public static string Classify(Exception? ex)
    {
        // A null exception gives an empty message, so it falls through every check to Unknown. The
        // checks run in order and the first match wins, using case-sensitive substring tests.
        var message = ex?.Message ?? string.Empty;

        if (ex is System.IO.FileNotFoundException
            || message.Contains("Binary not found")
            || message.Contains("Config not found")
            || message.Contains("Missing VLESS")
            || message.Contains("Missing LEAF")
            || message.Contains("template file"))
        {
            return FilesMissing;
        }

        if (message.Contains("server IP is required")
            || message.Contains("Unsupported VLESS payload")
            || message.Contains("server address is missing"))
        {
            return ConfigInvalid;
        }

        if (message.Contains("WinTun interface was not created")
            || message.Contains("Multiple WinTun")
            || message.Contains("Multiple fallback WinTun")
            || message.Contains("WintunCreateAdapter")
            || message.Contains("WintunOpenAdapter")
            || message.Contains("Persistent adapter"))
        {
            return AdapterFailed;
        }

        // Example: "outbound tunnel did not become ready" maps here, but "SOCKS proxy did not
        // become ready" falls to the next block and maps to ENGINE_FAILED.
        if (message.Contains("outbound tunnel did not become ready"))
        {
            return ServerUnreachable;
        }

        if (message.Contains("SOCKS proxy did not become ready")
            || message.Contains("xray exited")
            || message.Contains("Failed to start XRay")
            || message.Contains("XRay proxy process"))
        {
            return EngineFailed;
        }

        if (message.Contains("leaf exited"))
        {
            return TunnelFailed;
        }

        if (message.Contains("Failed to create route"))
        {
            return RoutingFailed;
        }

        return Unknown;
    }

    /// <summary>
    /// Example: code ENGINE_FAILED with message "xray exited" gives "FAILED TO
    /// CONNECT|ENGINE_FAILED|xray exited". A null message leaves the last field empty.
    /// </summary>
    public static string BuildPayload(string code, string? debugMessage)
        => $"{Prefix}|{code}|{debugMessage}";

    public static string BuildPayload(Exception? ex)
        => BuildPayload(Classify(ex), ex?.Message);
}
