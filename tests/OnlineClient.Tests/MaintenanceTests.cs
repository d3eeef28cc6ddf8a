using CymeNex.Common.Helpers;
using CymeNex.Common.Logs;
using Newtonsoft.Json;
using System;
using System.IO;
using Xunit;

namespace OnlineClient.Tests
{
    public class MaintenanceTests
    {
        private readonly string _marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// An info file naming an installer script (run by sh) that leaves a marker with its arguments and exits with 3.
        /// </summary>
        private void DropInfoFile(string folder, string name)
        {
            File.WriteAllText(_marker + ".sh", $"echo \"$@\" > {_marker}\nexit 3\n");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), JsonConvert.SerializeObject(new { FilePath = "/bin/sh", Arguments = _marker + ".sh /quiet" }));
        }

        private bool InstallerRan() => TestSupport.WaitUntil(() => File.Exists(_marker) && File.ReadAllText(_marker).Trim() == "/quiet");

        private static long LogLength() => File.Exists(LogsManager.LogFilePath) ? new FileInfo(LogsManager.LogFilePath).Length : 0;

        /// <summary>
        /// What the shared log gained since it had the given length.
        /// </summary>
        private static string LogSince(long length)
        {
            using var stream = new FileStream(LogsManager.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(length, SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void AgentUpdate_RunsTheInstallerLogsItsExitCodeAndRemovesTheInfoFile()
        {
            long logLength = LogLength();
            OnlineClientHelper.StartFileSystemWatcherForAgentUpdate();
            string folder = OnlineClientHelper.GetAgentUpdateFolderPath();
            DropInfoFile(folder, OnlineClientHelper.AgentUpdateInfoFileName);

            Assert.True(InstallerRan());
            Assert.True(TestSupport.WaitUntil(() => !File.Exists(Path.Combine(folder, OnlineClientHelper.AgentUpdateInfoFileName))));
            string log = LogSince(logLength);
            Assert.Contains($"Running /bin/sh {_marker}.sh /quiet", log);
            Assert.Contains("sh exited with code 3", log);
        }

        [Fact]
        public void AgentUpdateTimer_RestartsTheWatcherAfterItsFolderWasLost_AndHandlesAWaitingFile()
        {
            OnlineClientHelper.StartFileSystemWatcherForAgentUpdate();
            OnlineClientHelper.StartTimerToCheckFileSystemWatcherForAgentUpdate(1);
            string folder = OnlineClientHelper.GetAgentUpdateFolderPath();
            Directory.Delete(folder, true);
            Assert.True(TestSupport.WaitUntil(() => Directory.Exists(folder)));

            DropInfoFile(folder, OnlineClientHelper.AgentUpdateInfoFileName);

            Assert.True(InstallerRan());
            OnlineClientHelper.StartTimerToCheckFileSystemWatcherForAgentUpdate();
        }

        [Fact]
        public void AgentUninstallation_RunsTheUninstaller()
        {
            OnlineClientHelper.StartFileSystemWatcherForAgentUninstallation();
            DropInfoFile(OnlineClientHelper.GetAgentUninstallFolderPath(), OnlineClientHelper.AgentUninstallInfoFileName);

            Assert.True(InstallerRan());
        }

        [Fact]
        public void Recovery_IsDueOnlyWhenItsInfoFileWaitsAndTheAgentIsNotRunning()
        {
            string folder = Directory.CreateDirectory(OnlineClientHelper.GetAgentRecoveryJobInfoFolderPath()).FullName;
            File.Delete(Path.Combine(folder, OnlineClientHelper.AgentRecoveryInfoFileName));
            Assert.False(OnlineClientHelper.IsToRunRecoveryofSFAgent());

            DropInfoFile(folder, OnlineClientHelper.AgentRecoveryInfoFileName);
            Assert.True(OnlineClientHelper.IsToRunRecoveryofSFAgent());

            OnlineClientHelper.ExtractOnlineClientAgentUpdateInfoContent(Path.Combine(folder, OnlineClientHelper.AgentRecoveryInfoFileName));
            Assert.True(InstallerRan());
            Assert.False(OnlineClientHelper.IsToRunRecoveryofSFAgent());
        }

        [Fact]
        public void InstallerThatCannotStart_IsLoggedAndItsInfoFileRemoved()
        {
            long logLength = LogLength();
            string folder = OnlineClientHelper.GetAgentRecoveryJobInfoFolderPath();
            Directory.CreateDirectory(folder);
            string infoFile = Path.Combine(folder, "broken.txt");
            File.WriteAllText(infoFile, "{\"FilePath\": \"/no/such/installer\"}");

            OnlineClientHelper.ExtractOnlineClientAgentUpdateInfoContent(infoFile);

            Assert.False(File.Exists(infoFile));
            Assert.Contains("Exception: System.ComponentModel.Win32Exception (2): An error occurred trying to start process '/no/such/installer'", LogSince(logLength));
        }
    }
}
