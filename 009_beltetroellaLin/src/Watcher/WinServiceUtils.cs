/*
 * Registers, configures and starts the application's own executable as a Windows service through
 * advapi32 calls, and looks the service up through ServiceController. RegisterService builds the
 * exe path and hands it to Register. Register opens the Service Control Manager, then either
 * creates the service or rewrites the existing one's configuration, and returns an open service
 * handle. Start takes that handle and starts the service, treating an already running service as
 * success. Every step logs through Log, which falls back from the app logger to a file and then to
 * the Event Log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Constants;

namespace beltetro.ellaLin.Watcher;

public  static class  WinServiceUtils
{
    // SCM access
    private const uint SC_MANAGER_CREATE_SERVICE = 0x0002;
    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;

    // Service control access
    private const uint SERVICE_START = 0x0010;
    private const uint SERVICE_STOP = 0x0020;
    private const uint SERVICE_QUERY_STATUS = 0x0004;
    private const uint SERVICE_CHANGE_CONFIG = 0x0002;
    private const uint SERVICE_ALL_ACCESS = 0xF01FF;
    /// <summary>
    /// The combined value is 0x10 | 0x20 | 0x04 | 0x02 = 0x36. Register uses it only when creating
    /// the service reports that it already exists.
    /// </summary>
    private const uint MINIMAL_ACCESS = SERVICE_START | SERVICE_STOP | SERVICE_QUERY_STATUS | SERVICE_CHANGE_CONFIG; // Minimal access needed
    private const uint REQUIRED_ACCESS = SERVICE_STOP | SERVICE_QUERY_STATUS;

    // Service types
    private const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
    
    // Service start types
    private const uint SERVICE_DEMAND_START = 0x00000003;
    
    // Service error control
    private const uint SERVICE_ERROR_NORMAL = 0x00000001;

    // Error codes
    private const int ERROR_ACCESS_DENIED = 5;
    private const int ERROR_SERVICE_EXISTS = 1073;
    private const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
    private const int ERROR_INVALID_HANDLE = 6;

    /// <summary>
    /// SetLastError = true on each import lets Marshal.GetLastWin32Error read the failure code
    /// right after a call returns zero or false.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern  IntPtr
        OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern  IntPtr OpenService(IntPtr hSCManager, string lpServiceName,
        uint dwDesiredAccess);
    
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(IntPtr hService);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr hSCObject);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName,string lpDisplayName,
        uint dwDesiredAccess, uint dwServiceType, uint dwStartType,uint dwErrorControl, string lpBinaryPathName, 
        string lpLoadOrderGroup,IntPtr lpdwTagId, string lpDependencies,string lpServiceStartName, string lpPassword);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ChangeServiceConfig(IntPtr hService, uint dwServiceType, uint dwStartType, 
        uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies,     
        string lpServiceStartName, string lpPassword, string lpDisplayName);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool StartService(IntPtr hService, uint dwNumServiceArgs,
        string[] lpServiceArgVectors);

    /// <summary>
    /// Returns an open service handle that the caller holds. Only the Service Control Manager
    /// handle is closed here, in the finally block, both on return and on throw.
    /// </summary>
    private static IntPtr Register(string serviceName, string exePath, string arguments)
    {
        Log(
            $"Registering service: {serviceName} with path: {exePath} and arguments: {arguments}");

        IntPtr scmHandle = IntPtr.Zero;
        IntPtr serviceHandle = IntPtr.Zero;
        
        try
        {
            // Full access is tried first. If that fails, a second open asks only for connect and
            // create-service rights.
            scmHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scmHandle == IntPtr.Zero)
            {
                int scmError = Marshal.GetLastWin32Error();
                Log($"Failed to open SCM with full access (error {scmError}), trying with minimal access...");

                // Try with minimal access
                scmHandle = OpenSCManager(null, null, SC_MANAGER_CONNECT | SC_MANAGER_CREATE_SERVICE);
            }

            if (scmHandle == IntPtr.Zero)
            {
                int scmError = Marshal.GetLastWin32Error();
                Log($"Failed to open Service Control Manager. Error: {scmError}");
                throw new System.ComponentModel.Win32Exception(scmError);
            }

            Log("Successfully opened Service Control Manager.");

            // Try to open existing service first
            serviceHandle = OpenService(scmHandle, serviceName, SERVICE_ALL_ACCESS);
            // A zero handle is treated as "not found" whatever the error code; the code is only
            // logged.
            if (serviceHandle == IntPtr.Zero)
            {
                int serviceError = Marshal.GetLastWin32Error();
                Log($"Service not found (error {serviceError}). Attempting to create service.");

                // Create the service
                string fullCommand = $"\"{exePath}\" {arguments}";
                // The exe path is quoted so that spaces stay inside one argument, e.g. "C:\App
                // Dir\app.exe" --background. The service runs in its own process and is started on
                // demand.
                serviceHandle = CreateService(
                    scmHandle,
                    serviceName,
                    serviceName, // Display name
                    SERVICE_ALL_ACCESS,
                    SERVICE_WIN32_OWN_PROCESS,
                    SERVICE_DEMAND_START,
                    SERVICE_ERROR_NORMAL,
                    fullCommand,
                    null, // No load order group
                    IntPtr.Zero, // No tag
                    null, // No dependencies
                    null, // LocalSystem account
                    null); // No password

                if (serviceHandle == IntPtr.Zero)
                {
                    int createError = Marshal.GetLastWin32Error();
                    Log($"Failed to create service. Error: {createError} - {new System.ComponentModel.Win32Exception(createError).Message}");
                    
                    // Provide more specific error information
                    if (createError == ERROR_ACCESS_DENIED)
                    {
                        // An access-denied failure is only logged, so serviceHandle stays zero and
                        // Register returns IntPtr.Zero. Start then rejects that handle.
                        Log("Access denied - ensure the application is running with administrator privileges");
                    }
                    else if (createError == ERROR_SERVICE_EXISTS)
                    {
                        Log("Service already exists, trying to open with minimal permissions");
                        // A service that exists but could not be opened with all access is
                        // reopened with MINIMAL_ACCESS, which still covers start, stop, status
                        // query and config change.
                        serviceHandle = OpenService(scmHandle, serviceName, MINIMAL_ACCESS);
                        if (serviceHandle == IntPtr.Zero)
                        {
                            Log("Failed to open existing service even with minimal permissions");
                            throw new System.ComponentModel.Win32Exception(createError);
                        }
                    }
                    else
                    {
                        throw new System.ComponentModel.Win32Exception(createError);
                    }
                }
                else
                {
                    Log("Service created successfully.");
                }
            }
            else
            {
                Log("Service found. Attempting to update configuration.");
                
                // Try to update existing service configuration
                string fullCommand = $"\"{exePath}\" {arguments}";
                
                // The existing service is rewritten on each call to demand start with the current
                // exe path. A failure here is only logged, and the handle is still returned.
                if (!ChangeServiceConfig(
                    serviceHandle,
                    SERVICE_WIN32_OWN_PROCESS,
                    SERVICE_DEMAND_START,
                    SERVICE_ERROR_NORMAL,
                    fullCommand,
                    null, // No load order group
                    IntPtr.Zero, // No tag
                    null, // No dependencies
                    null, // LocalSystem account
                    null, // No password
                    serviceName)) // Display name
                {
                    int configError = Marshal.GetLastWin32Error();
                    Log($"Failed to update service configuration. Error: {configError} - {new System.ComponentModel.Win32Exception(configError).Message}");
                }
                else
                {
                    Log("Service configuration updated successfully.");
                }
            }

            return serviceHandle;
        }
        finally
        {
            if (scmHandle != IntPtr.Zero)
            {
                CloseServiceHandle(scmHandle);
            }
        }
    }

    /// <summary>
    /// Reading Status makes the controller query the service, so a missing service surfaces in this
    /// method. Any failure returns null, and a returned controller is the caller's to dispose.
    /// </summary>
    public static ServiceController? GetServiceController()
    {
        Log("Attempting to retrieve ServiceController.");
        try
        {
            var controller = new ServiceController(Constants.BackgroundServiceName);
            // Force the controller to get the status, which might trigger exceptions if not found
            var currentStatus = controller.Status;
            Log($"ServiceController retrieved successfully. Status: {currentStatus}");
            return controller;
        }
        catch (InvalidOperationException notFoundEx) // More specific for "service not found"
        {
            Log($"ServiceController not found: {notFoundEx.Message}");
            return null;
        }
        catch (Exception ex)
        {
            Log($"Error retrieving ServiceController: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The exe is expected in the application's base directory. A missing file throws
    /// FileNotFoundException before any service call. Otherwise the service is registered to run
    /// the exe with --background.
    /// </summary>
    public static IntPtr RegisterService()
    {
        var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.ApplicationExe);
        Log("Registering service with exe path: " + exePath);
        
        if (!File.Exists(exePath))
        {
            Log("Executable not found at: " + exePath);
            throw new FileNotFoundException("Application executable not found: " + exePath);
        }
            
        return Register(Constants.BackgroundServiceName, exePath, "--background");
    }

    public static bool Start(IntPtr serviceHandle)
    {
        Log("Attempting to start service.");
        
        IntPtr scmHandle = IntPtr.Zero;
        try
        {
            // Open SCM with connect access
            scmHandle = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            // Failing to open the SCM throws Win32Exception before the service handle is even
            // checked.
            if (scmHandle == IntPtr.Zero)
            {
                int scmError = Marshal.GetLastWin32Error();
                Log($"Failed to open Service Control Manager for starting service. Error: {scmError}");
                throw new System.ComponentModel.Win32Exception(scmError);
            }

            if (serviceHandle == IntPtr.Zero)
            {
                Log("Invalid service handle.");
                throw new InvalidOperationException("Service handle is invalid.");
            }

            // No start arguments are passed, so the service runs with the command line that
            // Register stored.
            bool success = StartService(serviceHandle, 0, null);
            if (!success)
            {
                int startError = Marshal.GetLastWin32Error();
                
                // Error 1056 means the service is already running, which counts as success. Every
                // other failure is logged and then thrown as Win32Exception.
                if (startError == ERROR_SERVICE_ALREADY_RUNNING)
                {
                    Log("Service is already running.");
                    return true;
                }
                
                Log(
                    $"StartService failed with error code: {startError} - {new System.ComponentModel.Win32Exception(startError).Message}");
                
                // Provide more specific error information for common issues
                if (startError == ERROR_ACCESS_DENIED)
                {
                    Log("Access denied when starting service - ensure admin privileges");
                }
                
                throw new System.ComponentModel.Win32Exception(startError);
            }

            Log("Service started successfully.");
            return success;
        }
        finally
        {
            if (scmHandle != IntPtr.Zero)
            {
                CloseServiceHandle(scmHandle);
            }
        }
    }

    /// <summary>
    /// Only Running and StartPending count as active. Stopped, StopPending, Paused and the other
    /// pending states return false. Each call is logged.
    /// </summary>
    public static bool IsActive(this ServiceControllerStatus status)
    {
        bool isActive = status == ServiceControllerStatus.Running ||
                        status == ServiceControllerStatus.StartPending;
        Log($"Service status {status} is active: {isActive}");
        return isActive;
    }

    /// <summary>
    /// Never throws: each failure falls through to the next sink, and a failure of the last one is
    /// swallowed.
    /// </summary>
    private static void Log(string message)
    {
        // Add process info to help debug which instance is writing logs
        string processInfo = $"[PID:{Environment.ProcessId}] ";
        
        try
        {
            // Try to use ServiceLocator logger first
            ServiceLocator.Logger.LogInformation($"WinServiceUtils: {processInfo}{message}");
        }
        catch
        {
            // Fallback to direct AppDataVersionFolder logging if ServiceLocator not available
            try
            {
                // The parent folder is created before the version folder. The line is then
                // appended to winservice_utils.log with a local timestamp and the process id.
                if (!Directory.Exists(Constants.AppDataFolder))
                {
                    Directory.CreateDirectory(Constants.AppDataFolder);
                }

                if (!Directory.Exists(Constants.AppDataVersionFolder))
                {
                    Directory.CreateDirectory(Constants.AppDataVersionFolder);
                }

                string logFilePath =
                    Path.Combine(Constants.AppDataVersionFolder, "winservice_utils.log");
                string logEntry =
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {processInfo}{message}{Environment.NewLine}";
                File.AppendAllText(logFilePath, logEntry);
            }
            catch
            {
                // Final fallback to Event Log
                try
                {
                    // The Event Log entry uses Application as its source and leaves out the
                    // process id prefix.
                    EventLog.WriteEntry("Application", $"WinServiceUtils: {message}",
                        EventLogEntryType.Information);
                }
                catch
                {
                }
            }
        }
    }
}
