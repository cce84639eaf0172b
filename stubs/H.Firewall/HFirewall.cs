// Stands in for HFirewall of the H.Firewall package, which NuGet here does not serve. Written from
// its callers: a dynamic session of the Windows Filtering Platform, whose provider, sublayer and
// filters the engine deletes when the session closes.
using System;
using System.Runtime.InteropServices;
using H.Wfp;
using H.Wfp.Interop;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace H.Firewall;

[System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
public sealed class HFirewall : IDisposable
{
    /// <summary>Invalid until Start; closing it removes everything added through it.</summary>
    public SafeWfpSessionHandle WfpSession { get; private set; } = new();

    public unsafe void Start()
    {
        var session = new FWPM_SESSION0 { flags = PInvoke.FWPM_SESSION_FLAG_DYNAMIC };
        HANDLE engine;
        PInvoke.FwpmEngineOpen0(default, PInvoke.RPC_C_AUTHN_WINNT, null, &session, &engine)
            .ThrowIfFailed(nameof(PInvoke.FwpmEngineOpen0));
        WfpSession = new SafeWfpSessionHandle(engine, true);
    }

    /// <summary>Commits what the action adds all at once, or nothing when it throws.</summary>
    public void RunTransaction(Action<SafeHandle> action)
    {
        PInvoke.FwpmTransactionBegin0(WfpSession, 0).ThrowIfFailed(nameof(PInvoke.FwpmTransactionBegin0));
        try
        {
            action(WfpSession);
            PInvoke.FwpmTransactionCommit0(WfpSession).ThrowIfFailed(nameof(PInvoke.FwpmTransactionCommit0));
        }
        catch
        {
            PInvoke.FwpmTransactionAbort0(WfpSession);
            throw;
        }
    }

    public void Dispose()
    {
        WfpSession.Dispose();
    }
}
