using System.ComponentModel;
using System.Runtime.InteropServices;
using VpnManager.AmneziaWG.Core.Extensions;

namespace VpnManager.AmneziaWG.Core.Tunnel
{
    /// <summary>
    /// The tunnel service: one Windows service per tunnel, named after its configuration file, that
    /// runs this program with <c>/service "config file" "dll folder"</c>. There the program hands
    /// the configuration file to tunnel.dll, which brings the tunnel up over wintun.dll, writes its
    /// ring log and returns when the service is stopped.
    /// </summary>
    public static class Service
    {
        public const string ServicePrefix = "AmneziaWGTunnel$";
        public const string ServiceArgument = "/service";
        private const string TunnelDll = "tunnel.dll";

        /// <summary>
        /// Installs and starts the service of the tunnel in <paramref name="configFile"/>; a service of
        /// the same name left from before is removed first. An ephemeral service is marked for
        /// deletion at once, so Windows removes it when it stops.
        /// </summary>
        public static void Add(string configFile, bool ephemeral, string dllPath)
        {
            var tunnelName = Path.GetFileNameWithoutExtension(configFile);
            var binaryPath = $"\"{Environment.ProcessPath}\" {ServiceArgument} \"{configFile}\" \"{dllPath}\"";

            Remove(configFile, false);
            nint scManager = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.AllAccess).ThrowIfInvalid();
            try
            {
                nint service = Win32.CreateService(scManager, ServicePrefix + tunnelName, $"AmneziaWG Tunnel: {tunnelName}",
                    Win32.ServiceAccessRights.AllAccess, Win32.ServiceWin32OwnProcess, Win32.ServiceDemandStart,
                    Win32.ServiceErrorNormal, binaryPath, null, 0, "Nsi\0TcpIp\0", null, null).ThrowIfInvalid();
                try
                {
                    uint sidType = Win32.ServiceSidTypeUnrestricted;
                    Win32.ChangeServiceConfig2(service, Win32.ServiceConfigServiceSidInfo, ref sidType).ThrowIfFailed();
                    Win32.StartService(service, 0, null).ThrowIfFailed();

                    if (ephemeral)
                        Win32.DeleteService(service).ThrowIfFailed();
                }
                finally
                {
                    Win32.CloseServiceHandle(service);
                }
            }
            finally
            {
                Win32.CloseServiceHandle(scManager);
            }
        }

        /// <summary>
        /// Stops the service of the tunnel in <paramref name="configFile"/>, waiting up to 15 s, and
        /// deletes it unless it is ephemeral (marked for deletion when added). No service is no error.
        /// </summary>
        public static void Remove(string configFile, bool ephemeral)
        {
            var serviceName = ServicePrefix + Path.GetFileNameWithoutExtension(configFile);
            nint scManager = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.AllAccess).ThrowIfInvalid();
            try
            {
                nint service = Win32.OpenService(scManager, serviceName, Win32.ServiceAccessRights.AllAccess);
                if (service == 0)
                {
                    if (Marshal.GetLastPInvokeError() == Win32.ErrorServiceDoesNotExist)
                        return;
                    throw new Win32Exception();
                }

                try
                {
                    // Stopping a service that is already stopped fails; the state read below decides.
                    var status = new Win32.ServiceStatus();
                    Win32.ControlService(service, Win32.ServiceControl.Stop, status);
                    for (int i = 0; i < 60; i++)
                    {
                        Win32.QueryServiceStatus(service, status).ThrowIfFailed();
                        if (status.dwCurrentState == Win32.ServiceState.Stopped)
                            break;
                        Thread.Sleep(250);
                    }

                    if (status.dwCurrentState != Win32.ServiceState.Stopped)
                        throw new InvalidOperationException($"The service {serviceName} did not stop.");

                    // A service already marked for deletion goes once this handle is closed.
                    if (!ephemeral && !Win32.DeleteService(service) && Marshal.GetLastPInvokeError() != Win32.ErrorServiceMarkedForDelete)
                        throw new Win32Exception();
                }
                finally
                {
                    Win32.CloseServiceHandle(service);
                }
            }
            finally
            {
                Win32.CloseServiceHandle(scManager);
            }
        }

        /// <summary>
        /// Runs as the tunnel service until it is stopped, with tunnel.dll from
        /// <paramref name="dllPath"/>.
        /// </summary>
        public static void RunService(string configFile, string dllPath)
        {
            NativeLibrary.SetDllImportResolver(typeof(Service).Assembly, (name, _, _) =>
                name == TunnelDll ? NativeLibrary.Load(Path.Combine(dllPath, TunnelDll)) : 0);

            if (!WireGuardTunnelService(configFile))
                throw new InvalidOperationException($"The tunnel service of {configFile} failed.");
        }

        /// <summary>
        /// Registers with the service control manager as the running service, brings up the tunnel
        /// of the configuration file and returns once the service stops; false when it failed.
        /// </summary>
        [DllImport(TunnelDll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool WireGuardTunnelService(string configFile);
    }
}
