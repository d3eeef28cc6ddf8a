/*
 * Runs the installer or uninstaller named by an info file that is dropped into the AgentUpdate or
 * AgentUninstall folder. File watchers and a 30-second check timer both send the file path to
 * ExtractOnlineClientAgentUpdateInfoContent. That method runs the named program to completion
 * under _infoFileLock and then deletes the info file. Because of the lock and the deletion,
 * duplicate events or a timer tick for the same file start the program at most once per drop. A
 * separate 60-second timer starts the monitored services when they are found stopped.
 * IsToRunRecoveryofSFAgent reports whether a recovery info file is waiting while no agent process
 * runs.
 */
using CymeNex.Common.Logs;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace CymeNex.Common.Helpers
{
    /// <summary>
    /// What the maintenance service does: agent update, uninstallation, recovery and the agent's services.
    /// An info file is JSON: {"FilePath": the installer or uninstaller to run, "Arguments": its arguments}.
    /// </summary>
    public static partial class OnlineClientHelper
    {
        internal const string AgentUpdateInfoFileName = "UpdateInfo.txt";
        internal const string AgentUninstallInfoFileName = "UninstallInfo.txt";
        internal const string AgentRecoveryInfoFileName = "RecoveryInfo.txt";
        internal const string AgentProcessName = "OnlineClientService";
        /// <summary>
        /// Services that are not installed are skipped, because the lookup by name returns null for
        /// them.
        /// </summary>
        private static readonly string[] MonitoredServiceNames = { "OnlineClientService", "NorvaVan.RemoteDesktopRegistryService" };

        /// <summary>
        /// Both watchers and the timer share this lock, so at most one info-file program runs at a
        /// time across update and uninstall.
        /// </summary>
        private static readonly object _infoFileLock = new object();
        /// <summary>
        /// The watchers and timers are held in static fields so they stay referenced while active,
        /// and so the start methods can dispose the old instance before replacing it.
        /// </summary>
        private static FileSystemWatcher _agentUpdateWatcher;
        private static FileSystemWatcher _agentUninstallWatcher;
        private static Timer _agentUpdateWatcherTimer;
        private static Timer _servicesMonitorTimer;

        internal static string GetAgentUpdateFolderPath() => Path.Combine(GetProductFolderPath(), "AgentUpdate");

        internal static string GetAgentUninstallFolderPath() => Path.Combine(GetProductFolderPath(), "AgentUninstall");

        public static void StartFileSystemWatcherForAgentUpdate()
        {
            _agentUpdateWatcher = StartInfoFileWatcher(_agentUpdateWatcher, GetAgentUpdateFolderPath(), AgentUpdateInfoFileName);
        }

        public static void StartFileSystemWatcherForAgentUninstallation()
        {
            // The uninstall info file goes through the same handler as the update file: the
            // program it names is run, then the file is deleted.
            _agentUninstallWatcher = StartInfoFileWatcher(_agentUninstallWatcher, GetAgentUninstallFolderPath(), AgentUninstallInfoFileName);
        }

        private static FileSystemWatcher StartInfoFileWatcher(FileSystemWatcher oldWatcher, string folder, string infoFileName)
        {
            // The previous watcher is disposed first, so a restart never leaves two watchers
            // raising events for the same folder.
            oldWatcher?.Dispose();
            // The folder must exist before the watcher is built, because the FileSystemWatcher
            // constructor throws for a missing directory.
            Directory.CreateDirectory(folder);
            var watcher = new FileSystemWatcher(folder, infoFileName);
            // A single write can raise both Created and Changed. The second call waits on the
            // lock, then finds the file already deleted and returns.
            watcher.Created += (s, e) => ExtractOnlineClientAgentUpdateInfoContent(e.FullPath);
            watcher.Changed += (s, e) => ExtractOnlineClientAgentUpdateInfoContent(e.FullPath);
            // Watcher errors, such as a buffer overflow or a removed folder, are only logged here;
            // the update check timer is what recovers from them.
            watcher.Error += (s, e) => LogsManager.Log(e.GetException());
            watcher.EnableRaisingEvents = true;
            LogsManager.Log($"Watching {folder} for {infoFileName}");
            return watcher;
        }

        /// <summary>
        /// Restarts the agent update watcher when it or its folder was lost, and handles an info file already waiting.
        /// </summary>
        public static void StartTimerToCheckFileSystemWatcherForAgentUpdate(int intervalInSeconds = 30)
        {
            _agentUpdateWatcherTimer?.Dispose();
            _agentUpdateWatcherTimer = new Timer(_ =>
            {
                try
                {
                    string folder = GetAgentUpdateFolderPath();
                    string infoFile = Path.Combine(folder, AgentUpdateInfoFileName);
                    // The watcher is restarted when it was never started, when its folder is gone,
                    // or when an info file is sitting there. While a program is still running, its
                    // info file still exists, so each tick restarts the watcher and then waits on
                    // _infoFileLock until the file is deleted.
                    if (_agentUpdateWatcher == null || !Directory.Exists(folder) || File.Exists(infoFile))
                    {
                        LogsManager.Log("Agent update watcher lost its folder or an update, restarting it");
                        StartFileSystemWatcherForAgentUpdate();
                        // If no info file exists, this call returns at once, so the restart for a
                        // lost watcher or folder does nothing more.
                        ExtractOnlineClientAgentUpdateInfoContent(infoFile);
                    }
                }
                catch (Exception ex)
                {
                    LogsManager.Log(ex);
                }
            }, null, TimeSpan.FromSeconds(intervalInSeconds), TimeSpan.FromSeconds(intervalInSeconds));
        }

        /// <summary>
        /// Runs the program that the info file names with its arguments, waits for it, logs its exit code and removes the info file.
        /// </summary>
        public static void ExtractOnlineClientAgentUpdateInfoContent(string infoFilePath)
        {
            // The lock is held for the whole run, including WaitForExit, so other info files wait
            // for the current program to finish.
            lock (_infoFileLock)
            {
                if (!File.Exists(infoFilePath))
                {
                    return;
                }

                try
                {
                    JObject info = null;
                    // The retry filter is attempt < 10, so failures on attempts 0 to 9 each sleep
                    // 200 ms (about 2 s in total). A failure on the 11th read escapes to the outer
                    // catch, where it is logged and the file is deleted.
                    for (int attempt = 0; info == null; attempt++)
                    {
                        try
                        {
                            info = JObject.Parse(File.ReadAllText(infoFilePath));
                        }
                        catch (Exception) when (attempt < 10)
                        {
                            // The file may still be being written
                            Thread.Sleep(200);
                        }
                    }

                    // A file without FilePath yields null here; Process.Start then throws, and the
                    // outer catch logs it.
                    string filePath = (string)info["FilePath"];
                    string arguments = (string)info["Arguments"] ?? string.Empty;
                    LogsManager.Log($"Running {filePath} {arguments} from {infoFilePath}");
                    using (Process process = Process.Start(new ProcessStartInfo(filePath, arguments) { UseShellExecute = false }))
                    {
                        // There is no timeout: the calling thread, a watcher event thread or a
                        // timer thread, blocks until the program exits.
                        process.WaitForExit();
                        LogsManager.Log($"{Path.GetFileName(filePath)} exited with code {process.ExitCode}");
                    }
                }
                catch (Exception ex)
                {
                    LogsManager.Log(ex);
                }
                finally
                {
                    // The file is deleted even after a failure, so a bad info file is handled once
                    // rather than on every event or tick.
                    File.Delete(infoFilePath);
                }
            }
        }

        /// <summary>
        /// Recovery is due when the recovery info file waits and the agent is not running.
        /// </summary>
        public static bool IsToRunRecoveryofSFAgent()
        {
            bool infoFileWaits = File.Exists(Path.Combine(GetAgentRecoveryJobInfoFolderPath(), AgentRecoveryInfoFileName));
            // GetProcessesByName matches the process name without its extension.
            bool agentRunning = Process.GetProcessesByName(AgentProcessName).Length > 0;
            LogsManager.Log($"Recovery info file waits: {infoFileWaits}, agent running: {agentRunning}");
            return infoFileWaits && !agentRunning;
        }

        /// <summary>
        /// Starts the agent service and the remote-support service when they are installed and stopped.
        /// </summary>
        public static void StartTimerToMonitorAgentAndRemoteSupportService()
        {
            _servicesMonitorTimer?.Dispose();
            // The first check runs 60 s after this call and then every 60 s; calling the method
            // again replaces the timer.
            _servicesMonitorTimer = new Timer(_ =>
            {
                foreach (string serviceName in MonitoredServiceNames)
                {
                    try
                    {
                        // Names are compared with ==, which is case-sensitive.
                        ServiceController service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);
                        if (service != null && service.Status == ServiceControllerStatus.Stopped)
                        {
                            LogsManager.Log($"{serviceName} is stopped, starting it");
                            // Start only sends the start request and does not wait for the service
                            // to reach Running; the next tick checks the status again.
                            service.Start();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogsManager.Log($"Unable to check the service {serviceName}: {ex.Message}");
                    }
                }
            }, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
        }
    }
}
