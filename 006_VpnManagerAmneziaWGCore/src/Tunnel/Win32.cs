using System.Runtime.InteropServices;

namespace VpnManager.AmneziaWG.Core.Tunnel
{
    /// <summary>
    /// The Windows service control manager calls that install, start, watch and remove the tunnel
    /// service (advapi32.dll).
    /// </summary>
    public static class Win32
    {
        public const uint ServiceWin32OwnProcess = 0x10;
        public const uint ServiceDemandStart = 3;
        public const uint ServiceErrorNormal = 1;
        public const uint ServiceConfigServiceSidInfo = 5;
        public const uint ServiceSidTypeUnrestricted = 1;
        public const int ErrorServiceDoesNotExist = 1060;
        public const int ErrorServiceMarkedForDelete = 1072;

        public enum ScmAccessRights : uint
        {
            AllAccess = 0xF003F
        }

        public enum ServiceAccessRights : uint
        {
            AllAccess = 0xF01FF
        }

        /// <summary>The states the client waits for; the service control manager reports others too.</summary>
        public enum ServiceState : uint
        {
            Stopped = 1,
            Running = 4
        }

        public enum ServiceControl : uint
        {
            Stop = 1
        }

        /// <summary>
        /// SERVICE_STATUS; a class, so the calls fill the instance that they are handed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class ServiceStatus
        {
            public uint dwServiceType;
            public ServiceState dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint OpenSCManager(string? machineName, string? databaseName, ScmAccessRights desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint OpenService(nint scManager, string serviceName, ServiceAccessRights desiredAccess);

        /// <param name="dependencies">Names each ended by a NUL; the list ends with one more NUL.</param>
        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint CreateService(nint scManager, string serviceName, string displayName,
            ServiceAccessRights desiredAccess, uint serviceType, uint startType, uint errorControl,
            string binaryPathName, string? loadOrderGroup, nint tagId, string? dependencies,
            string? serviceStartName, string? password);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ChangeServiceConfig2(nint service, uint infoLevel, ref uint info);

        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool StartService(nint service, int argCount, string[]? args);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ControlService(nint service, ServiceControl control, [Out] ServiceStatus status);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool QueryServiceStatus(nint service, [Out] ServiceStatus status);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteService(nint service);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseServiceHandle(nint handle);
    }
}
