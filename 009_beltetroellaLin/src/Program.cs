/*
 * Runs the startup sequence of a Windows desktop app before handing control to WPF. It logs the
 * environment and lets the AmneziaWG client or the legacy watcher handling consume special
 * arguments. It then takes a single-instance lock, offers to close older-version processes,
 * repairs a broken per-user config and finally starts the App. The app runs only elevated: a
 * non-admin launch relaunches itself through a UAC prompt and exits, and only the elevated copy
 * deletes leftover executables. Each step catches its own failures and reports them through Log,
 * which falls back from the shared logger to a startup log file and then to the Windows event log;
 * anything escaping Main becomes a crash report.
 */
using VpnManager.AmneziaWG.Core;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Infrastructure.Utils;

using beltetro.ellaLin.Models.Constants;

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Xml;

namespace beltetro.ellaLin
{
    public class Program
    {
        /// <summary>
        /// Win32 flag value 4 (MOVEFILE_DELAY_UNTIL_REBOOT). Passed with a null destination, it
        /// asks Windows to delete the file at the next boot; it is used when a file is locked and
        /// cannot be deleted now.
        /// </summary>
        private const uint MOVEFILE_DELAY_UNTIL_REBOOT = 4U;

		/// <summary>
		/// Machine-wide watcher argument of older releases (the single-service watcher is gone).
		/// The watcher is installed now only by a user elevating the app, so a *new* process must
		/// never inherit this argument - it is treated as a legacy launch: the leftover watcher
		/// service is deleted and the process exits, whether started by the old
		/// <c>install_watcher_service.ps1</c> or by an old auto-updater copy.
		/// </summary>
		private static readonly string[] LegacyWatcherArgs = ["--watch", "--background"];

        /// <summary>
        /// Native call used only by CleanupOldExecutables for deferred deletion; it reports failure
        /// through its bool return value, not by throwing.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string lpExistingFileName, string? lpNewFileName, uint dwFlags);

        /// <summary>
        /// The STA apartment is required for the WPF App and for the WinForms message boxes shown
        /// from this thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Runs before the try block and before everything else, so the environment is recorded
            // even when later startup fails; it catches its own errors.
            LogEnvironmentInfo();

            try
            {
                // Makes relative file paths resolve against the executable's folder, which can
                // differ from the working directory when the app is started from a shortcut or by
                // the elevated relaunch.
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

                // If the AmneziaWG client recognises the arguments as its own command, it handles
                // them and this process ends without showing any UI.
                if (AmneziaWgClient.ArgsCheck(args))
                    return;

                // Checked before the instance lock, so a legacy launch never competes with a
                // running instance.
                if (IsLegacyWatcherLaunch(args))
                {
                    RemoveLegacyWatcherService();
                    return;
                }

                SingleInstanceAppLock appLock = new();

                // A duplicate launch ends here, before the old-version dialog, so only the
                // instance that wins the lock can prompt to close or kill other processes.
                if (!appLock.TryAcquireExclusiveLock(args)) return;

                // Runs before ValidateUserConfig and StartApplication, so answering No in its
                // dialog ends the process before any settings are touched.
                HandleV2Processes();

                ValidateUserConfig();

                StartApplication(args);
            }
            catch (Exception ex)
            {
                // Last-resort handler: the error goes to the log and to a crash file, and Main
                // returns normally instead of the process ending on an unhandled exception.
                Log($"Unhandled exception in Main: {ex}");
                SafeWriteCrashReport(ex);
            }
        }

        /// <summary>
        /// Looks only at the first argument, case-insensitively: "--WATCH" matches, but "x --watch"
        /// does not.
        /// </summary>
        private static bool IsLegacyWatcherLaunch(string[] args) =>
            args.Length > 0 && LegacyWatcherArgs.Contains(args[0], StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Handles a process started with an old <c>--watch</c>/<c>--background</c> argument. The
        /// single-service watcher no longer exists: the watcher process is installed (and removed)
        /// only by a user elevating the main application, so leftovers are deleted directly here -
        /// the process launched through <c>install_watcher_service.ps1</c> already holds admin
        /// rights for the <c>sc delete</c>, while an old auto-updater copy of the app is never
        /// elevated and must NOT trigger a UAC prompt on an ordinary login. Ends the process.
        /// </summary>
        private static void RemoveLegacyWatcherService()
        {
            const string legacyServiceName = "beltetro.name VPN Watcher";
            Log($"Started with the legacy watcher argument; deleting the leftover \"{legacyServiceName}\" service and exiting.");

            try
            {
                // sc.exe is taken by full path from the system directory rather than found through
                // PATH; without the shell no elevation prompt can appear, and no window is
                // created.
                ProcessStartInfo psi = new()
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "sc.exe"),
                    Arguments = $"delete \"{legacyServiceName}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                };

                using Process? process = Process.Start(psi);
                // Waits at most 5 seconds. The exit code is logged only if sc finished in time,
                // and a nonzero code changes nothing in the control flow.
                if (process is not null && process.WaitForExit(5000))
                    Log($"sc delete exited with code {process.ExitCode}.");
            }
            catch (Exception ex)
            {
                Log("Deleting the legacy watcher service failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only for an elevated token: under UAC, an administrator account running
        /// unelevated gets false. Any failure also gives false, which makes StartApplication
        /// request elevation.
        /// </summary>
        private static bool IsRunningAsAdmin()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception ex)
            {
                Log("Error checking admin privileges: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gate for the WPF app: only an elevated process cleans old executables and runs App;
        /// otherwise it relaunches elevated and returns.
        /// </summary>
        private static void StartApplication(string[] args)
        {
            try
            {
                if (!IsRunningAsAdmin())
                {
                    // RestartAsAdmin normally ends this process itself; the return covers the case
                    // where it could not, so App is never started unelevated.
                    RestartAsAdmin(args);
                    return;
                }

                // Done before App starts and while elevated, since old executables may sit under
                // Program Files.
                CleanupOldExecutables();

                // Создаем экземпляр нашего пользовательского приложения
                App app = new App();
                // Вызываем метод InitializeComponent для инициализации компонентов (выполняет разбор App.xaml).
				// В данный файл записываются StartupURI элементы в WPF приложении, ресурсы приложения, стили и т.д.
                app.InitializeComponent();
                // Blocks until the WPF application shuts down; an exception thrown out of it is
                // caught below, written to a crash file and shown to the user.
                app.Run(); // Запускаем приложение
            }
            catch (Exception ex)
            {
                SafeWriteCrashReport(ex);

                // DefaultDesktopOnly shows the box without an owner window, since no WPF window
                // may exist at this point.
                System.Windows.Forms.MessageBox.Show(
                    $"Failed to start the application.\n\nDetails: {ex.Message}", "beltetro.name VPN",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error,
                    System.Windows.Forms.MessageBoxDefaultButton.Button1,
                    System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly
                );
            }
        }


        /// <summary>
        /// Appends one block of runtime and process facts to program_startup.log in the versioned
        /// app-data folder. Log falls back to the same file, so early startup entries and these
        /// diagnostics end up together.
        /// </summary>
        private static void LogEnvironmentInfo()
        {
            try
            {
                StringBuilder sb = new();

                sb.AppendLine("========= STARTUP ENVIRONMENT =========");
                sb.AppendLine($"OS: {Environment.OSVersion}");
                sb.AppendLine($"OS 64-bit: {Environment.Is64BitOperatingSystem}");
                sb.AppendLine($"Process 64-bit: {Environment.Is64BitProcess}");
                sb.AppendLine($"Processor count: {Environment.ProcessorCount}");
                sb.AppendLine($".NET Runtime: {RuntimeInformation.FrameworkDescription}");
                sb.AppendLine($"CLR Version: {Environment.Version}");
				sb.AppendLine($"App Version: {Constants.AppVersion}");
				sb.AppendLine($"App Directory: {AppDomain.CurrentDomain.BaseDirectory}");
                sb.AppendLine($"Command Line: {Environment.CommandLine}");
                sb.AppendLine($"GC Mode: {(GCSettings.IsServerGC ? "Server" : "Workstation")}");
                sb.AppendLine($"GC LatencyMode: {GCSettings.LatencyMode}");
                sb.AppendLine("========================================");

				string folder = Constants.AppDataVersionFolder;
                // CreateDirectory does nothing when the folder exists; creating it here lets the
                // append below succeed on a first run.
                Directory.CreateDirectory(folder);

                File.AppendAllText(
                    Path.Combine(folder, "program_startup.log"),
                    sb.ToString() + Environment.NewLine
                );
            }
            catch
            {
				//Ignored
            }
        }

        /// <summary>
        /// Deletes the per-user config only when opening it throws ConfigurationErrorsException, so
        /// settings start from defaults. A missing file is normal, and any other exception is
        /// ignored.
        /// </summary>
        private static void ValidateUserConfig()
        {
            try
            {

                // PerUserRoamingAndLocal resolves to the user.config file in the user's local
                // settings folder; FilePath is checked below because the file may not exist yet.
                Configuration _config =
                    ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);

                // Если файла нет — это нормально, просто ничего не делаем
                if (string.IsNullOrEmpty(_config.FilePath) || !File.Exists(_config.FilePath))
                    return;

                // Loads the same file as plain XML; an XmlException thrown here falls to the last
                // catch and is ignored, so the file is kept.
                XmlDocument xml = new();

                // Загружаем как чистый XML
                xml.Load(_config.FilePath);
            }
            catch (ConfigurationErrorsException)
            {
                // Если XML сломан, а не просто не создан 
                try
                {
                    // Opened again because the instance from the try block is out of scope; if
                    // this call throws too, the file stays and the error is swallowed.
                    Configuration _config =
                        ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);

                    if (File.Exists(_config.FilePath))
                        File.Delete(_config.FilePath);
                    Log("Corrupted user.config detected and deleted. App will start with defaults.");
                }
                catch
                {
					//Ignored
                }
            }
            catch
            {
                // Ignored
            }
        }

        /// <summary>
        /// Finds processes of earlier releases, asks the user once whether to close them, and then
        /// either kills their process trees or ends this process. Two independent scans collect
        /// candidates, and their results may overlap.
        /// </summary>
        private static void HandleV2Processes()
        {
            // The first space-separated word of the brand string, used as the name prefix that old
            // releases share.
            string brandPrefix = "beltetro.name VPN".Split(' ')[0];
            // File name of the current executable without its extension; processes with this name
            // are never collected here, which leaves that decision to SingleInstanceAppLock.
            string mainExeName = Path.GetFileNameWithoutExtension(Constants.ApplicationExe);

            List<Process> oldProcesses = [];

            try
            {
                // Processes of the CURRENT name are deliberately NOT terminated on a name match alone: such a
                // process can belong to another side-by-side installation; whether an instance really blocks
                // this launch is decided by SingleInstanceAppLock.
                IEnumerable<Process> byPrefix = Process.GetProcessesByName("app")
                    .Where(p =>
                    {
                        // Reading MainWindowTitle can throw for a process that has exited or
                        // cannot be queried, and such processes are skipped. A process with no
                        // main window has an empty title and never matches.
                        try { return !string.IsNullOrEmpty(p.MainWindowTitle) && p.MainWindowTitle.Contains(brandPrefix, StringComparison.OrdinalIgnoreCase); }
                        catch { return false; }
                    });

                oldProcesses.AddRange(byPrefix);
            }
            catch
            {
            }

            try
            {
                // Second scan over every process; each per-process failure is caught, so one
                // inaccessible process does not stop the loop.
                foreach (Process process in Process.GetProcesses())
                {
                    try
                    {
                        if (process.Id == Environment.ProcessId)
                            continue;
                        if (process.ProcessName.Equals(mainExeName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Catch pre-rename processes, but only if their executable path carries the brand prefix.
                        if (process.ProcessName.StartsWith(brandPrefix, StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.StartsWith("beltetro.ellaLin", StringComparison.OrdinalIgnoreCase))
                        {
                            // MainModule throws for processes this one cannot open, and the catch
                            // skips them. A process is collected only if its executable path also
                            // contains the brand prefix.
                            string? processPath = process.MainModule?.FileName;
                            if (processPath != null && processPath.IndexOf(brandPrefix, StringComparison.OrdinalIgnoreCase) >= 0)
                                oldProcesses.Add(process);
                        }
                    }
                    catch
                    {
						//Ignore
                    }
                }
            }
            catch
            {
            }

            // dedupe by PID
            oldProcesses = [.. oldProcesses
                .GroupBy(p => p.Id)
                .Select(g => g.First())];


            // With no match there is no dialog, and startup continues.
            if (oldProcesses.Count == 0)
                return;

            // Yes is the default button, so pressing Enter closes the old processes.
            System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(
                "A previous version of beltetro.name VPN is currently running.\n\nThe previous version must be closed before the new version can start.\n\nDo you want to close the previous version and continue?",
                "beltetro.name VPN",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Warning,
                System.Windows.Forms.MessageBoxDefaultButton.Button1,
                System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly
            );

            if (result == System.Windows.Forms.DialogResult.Yes)
            {
                foreach (Process process in oldProcesses)
                {
                    try
                    {
                        // Kill(true) ends the whole process tree. A process that has already
                        // exited or cannot be killed is skipped silently, and startup continues
                        // either way.
                        if (!process.HasExited)
                            process.Kill(true);
                    }
                    catch
                    {
                    }

                    try
                    {
                        process.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                // Declining ends this process at once with exit code 0, before config validation
                // or the app.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Deletes top-level .exe files of earlier releases from the app folder and from the brand
        /// folders under both Program Files roots, killing any running process with the same name
        /// first. A file that cannot be deleted is scheduled for deletion at reboot.
        /// </summary>
        private static void CleanupOldExecutables()
        {
            try {

                // An empty module path stops the cleanup, because the running executable could
                // then not be excluded from deletion.
                string currentExe = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(currentExe))
                    return;
                string currentExeName = Path.GetFileName(currentExe);


                // The app's own folder is always scanned; the two Program Files folders are added
                // only when they exist. Distinct below drops entries whose path strings are equal
                // ignoring case.
                List<string> dirsToClean = [AppDomain.CurrentDomain.BaseDirectory];

                string programFiles = Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles);
                AddIfExists(dirsToClean, Path.Combine(
                    programFiles, "beltetro.name VPN"));

                string programFilesX86 = Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFilesX86);
                // Guarded because GetFolderPath returns an empty string when the folder is not
                // defined on the system.
                if (!string.IsNullOrEmpty(programFilesX86))
                    AddIfExists(dirsToClean, Path.Combine(
                        programFilesX86, "beltetro.name VPN"));

                // Also reap executables whose filename starts with the brand prefix or the previous executable name.
                string brandPrefix = "beltetro.name VPN".Split(' ')[0];
                // The older executable-name prefix; files matching either prefix are candidates.
                string normalizedPrefix = "beltetro.ellaLin";

                foreach (string dir in dirsToClean.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!Directory.Exists(dir))
                        continue;

                    IEnumerable<string> files;
                    try
                    {
                        // Only names starting with either prefix qualify, and the running
                        // executable's file name is excluded, so the current build is never
                        // deleted. A folder that cannot be listed is skipped.
                        files = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly)
                            .Where(f =>
                            {
                                string name = Path.GetFileName(f);

                                if (name.Equals(currentExeName, StringComparison.OrdinalIgnoreCase))
                                    return false;

                                return name.StartsWith(brandPrefix, StringComparison.OrdinalIgnoreCase)
                                       || name.StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase);
                            });
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (string file in files)
                    {
                        Log($"Found old-version executable: {file}. Attempting to remove.");

                        try
                        {
                            // Processes are looked up by the file name without its extension, and
                            // each one found is killed and given up to 5 seconds to exit, so that
                            // the file is no longer in use when it is deleted below.
                            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(file)))
                            {
                                try { if (!p.HasExited) { Log($"Killing old process: {p.ProcessName} (PID {p.Id}) from \"{file}\"."); p.Kill(true); p.WaitForExit(5000); } } catch { }
                                finally { try { p.Dispose(); } catch { } }
                            }
                        }
                        catch { }

                        try
                        {
                            // Deletion is attempted even if a kill failed; a locked or protected
                            // file falls through to deletion at reboot.
                            File.Delete(file);
                            Log($"Successfully removed old executable: {file}");
                        }
                        catch(Exception ex)
                        {
                            Log($"Could not delete old executable ({ex.Message}). Scheduling removal on next reboot.");
                            try
                            {
                                // Queues the file for deletion at the next boot. This call reports
                                // failure only through its return value, so the catch below sees
                                // only exceptions from the call itself.
                                MoveFileEx(file, null, MOVEFILE_DELAY_UNTIL_REBOOT);
                                Log($"Scheduled {file} for removal on next reboot.");
                            }
                            catch(Exception moveEx)
                            {
                                Log($"MoveFileEx also failed: {moveEx.Message}");
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log($"CleanupOldExecutables failed: {ex.Message}");
            }
        }

        private static void AddIfExists(List<string> dirs, string path)
        {
            if (Directory.Exists(path))
                dirs.Add(path);
        }

        /// <summary>
        /// Writes the exception with basic runtime facts to a timestamped file in a versioned
        /// crashes folder under local app data. If that fails, only the exception text goes to the
        /// app folder. File names have one-second resolution, so two reports in the same second
        /// overwrite each other. Never throws.
        /// </summary>
        private static void SafeWriteCrashReport(Exception ex)
        {
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "beltetro.ellaLin_3.0",
                    "crashes");

                Directory.CreateDirectory(folder);

                string file = Path.Combine(
                    folder,
                    $"Crash_{DateTime.Now:dd_MM_yyyy_HH_mm_ss}.log");

                StringBuilder sb = new();
                sb.AppendLine($"OS: {Environment.OSVersion}");
                sb.AppendLine($"64-bit: {Environment.Is64BitProcess}");
                sb.AppendLine($".NET: {Environment.Version}");
                sb.AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription}");
                sb.AppendLine($"App Version: {Constants.AppVersion}");
                sb.AppendLine();
                sb.AppendLine(ex.ToString());

                File.WriteAllText(file, sb.ToString());
            }
            catch
            {
                // fallback — пишем в папку приложения
                try
                {
                    File.WriteAllText(
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                            $"Crash_{DateTime.Now:dd_MM_yyyy_HH_mm_ss}.log"),
                        ex.ToString());
                }
                catch
                {
                    //Ignored
                }
            }
        }

        /// <summary>
        /// Relaunches this executable through the shell with the runas verb, which shows the UAC
        /// prompt, then exits this process. Arguments are joined with single spaces and no quoting,
        /// so an argument containing spaces reaches the new process as several. If the user
        /// declines the prompt, Process.Start throws, an error box is shown, and this process
        /// returns to its caller.
        /// </summary>
        private static void RestartAsAdmin(string[] args)
        {
            string exePath = Process.GetCurrentProcess().MainModule?.FileName;

            // Without a module path nothing is relaunched, and the method returns without a
            // message.
            if (string.IsNullOrEmpty(exePath))
                return;

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = string.Join(" ", args),
                    UseShellExecute = true,
                    Verb = "runas" // ← запросит UAC
                };

                Process.Start(psi);
                // Exits right after starting the elevated copy, without waiting for it.
                Environment.Exit(0); // закрываем текущий процесс
            }
            catch(Exception ex)
            {
                Log($"Failed to restart as admin: {ex.Message}");

                System.Windows.Forms.MessageBox.Show(
                    $"This application requires administrator privileges to run.", "beltetro.name VPN",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error,
                    System.Windows.Forms.MessageBoxDefaultButton.Button1,
                    System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly
                );
            }
        }

		/// <summary>
		/// Пишет сообщение в логгер, а если он недоступен — в файл запуска или в журнал событий.
		/// </summary>
        private static void Log(string message)
        {
            // Each entry carries the process ID, which tells apart the unelevated launch and its
            // elevated relaunch when both write to the same log.
            string pidPrefix = $"[PID:{Environment.ProcessId}] ";
            try
            {
                try
                {
                    // Uses the shared logger when the call succeeds; any exception from it falls
                    // through to the file fallback.
                    ServiceLocator.Logger.LogInformation($"Program: {pidPrefix}{message}");
                    return;
                }
                catch
                {
                }

                // Both folders are created so the append succeeds on a first run. If writing the
                // file fails, the outer catch tries the Application event log, whose entry omits
                // the PID prefix.
                if (!Directory.Exists(Constants.AppDataFolder)) Directory.CreateDirectory(Constants.AppDataFolder);
                if (!Directory.Exists(Constants.AppDataVersionFolder)) Directory.CreateDirectory(Constants.AppDataVersionFolder);
                string logFile = Path.Combine(Constants.AppDataVersionFolder, "program_startup.log");
                string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {pidPrefix}{message}{Environment.NewLine}";
                File.AppendAllText(logFile, logEntry);
            }
            catch
            {
                try
                {
                    EventLog.WriteEntry("Application", $"Program: {message}", EventLogEntryType.Information);
                }
                catch
                {
                }
            }
        }
    }
}
