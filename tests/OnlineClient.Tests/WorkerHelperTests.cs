/*
 * Tests for the worker's static helpers: launch arguments for allowed apps, placeholder expansion
 * in paths, splitting a path from its arguments, reading marker files, and starting a process or
 * leaving a job file for it. Each test builds its own input, calls one or two helpers and checks
 * the result. Tests that write files into the config, product or temp folders remove those files
 * at the end.
 */
using CymeNex.Common.Api.ApiResponses;
using CymeNex.Common.Helpers;
using OnlineClientWorker;
using System;
using System.IO;
using Xunit;

namespace OnlineClient.Tests
{
    public class WorkerHelperTests
    {
        [Theory]
        [InlineData("C:\\chrome.exe", true, "", "--kiosk \"https://a.b\"")]
        [InlineData("C:\\msedge.exe", true, "", "--kiosk \"https://a.b\" --edge-kiosk-type=fullscreen")]
        [InlineData("C:\\firefox.exe", false, "", "\"https://a.b\"")]
        [InlineData("C:\\chrome.exe", true, "--incognito", "--incognito \"https://a.b\"")]
        [InlineData("C:\\other.exe", false, "-x", "-x \"https://a.b\"")]
        public void BrowserArguments_FollowTheBrowserAndItsSettings(string locator, bool fullScreen, string autoLaunchArguments, string expected)
        {
            var app = new AllowedApp
            {
                AppLocator = locator,
                AutoLaunchArguments = autoLaunchArguments,
                BrowserSetting = new BrowserSetting { DefaultUrl = "https://a.b", FullScreen = fullScreen }
            };

            Assert.Equal(expected, Helper.GetAppArgumentForWin32App(app));
        }

        [Fact]
        public void AppArguments_WithoutBrowserSetting_AreTheGivenOnes()
        {
            // With no BrowserSetting the second argument comes back unchanged.
            Assert.Equal("-given", Helper.GetAppArgumentForWin32App(new AllowedApp { AppLocator = "C:\\app.exe" }, "-given"));
        }

        [Fact]
        public void ReplaceEnvironmentVariable_UsesMachineAndUserFolders()
        {
            // These calls set process-wide variables that stay set for any later test in the same
            // process.
            Environment.SetEnvironmentVariable("PROGRAMDATA", "/opt/data");
            Environment.SetEnvironmentVariable("SystemDrive", "C:");

            Assert.Equal("/opt/data/x.exe", Helper.ReplaceEnvironmentVariable("%PROGRAMDATA%/x.exe"));
            // %temp% expands to the temp path with its trailing slash cut, so appending "/x.exe"
            // leaves a single separator.
            Assert.Equal(Path.GetTempPath().TrimEnd('/') + "/x.exe", Helper.ReplaceEnvironmentVariable("%temp%/x.exe"));
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/x.exe", Helper.ReplaceEnvironmentVariable("%LOCALAPPDATA%/x.exe"));
            // %OSDRIVE% is expected to expand from SystemDrive, which is set to "C:" above.
            Assert.Equal("C:\\x.exe", Helper.ReplaceEnvironmentVariable("%OSDRIVE%\\x.exe"));
            Assert.Equal("/usr/x", Helper.ReplaceEnvironmentVariable("/usr/x"));
            // Text without a placeholder passes through unchanged, but input that is only
            // whitespace yields an empty string.
            Assert.Equal(string.Empty, Helper.ReplaceEnvironmentVariable(" "));
        }

        [Fact]
        public void SplitFileName_SeparatesArgumentsFromQuotedAndPlainPaths()
        {
            // The quoted path keeps its quotes and the text after it becomes the arguments. A
            // plain path with no space stays whole and leaves the arguments empty.
            string file = "\"C:\\a b\\app.exe\" --x", args = string.Empty;
            Helper.CheckSplitFileName(ref file, ref args);
            Assert.Equal(("\"C:\\a b\\app.exe\"", "--x"), (file, args));

            file = "C:\\app.exe";
            args = string.Empty;
            Helper.CheckSplitFileName(ref file, ref args);
            Assert.Equal(("C:\\app.exe", string.Empty), (file, args));
        }

        [Fact]
        public void MarkerFiles_TellLostModeAndIntentionalShellExit()
        {
            string lostMode = OnlineClientHelper.GetLostModeFilePath();
            string shellExit = Path.Combine(Helper.GetConfigFolderPath(), "kiosk_exit.ptf");
            // The helpers read the files as flags: "TRUE" and "1" give true, while "false" and "0"
            // give false. The finally block deletes both files even when an assertion fails, so no
            // later test sees them.
            try
            {
                File.WriteAllText(lostMode, "TRUE");
                File.WriteAllText(shellExit, "1");
                Assert.True(Helper.CheckLostModeIsEnabledOrNot());
                Assert.True(Helper.CheckIfShellHasIntentionalExit());

                File.WriteAllText(lostMode, "false");
                File.WriteAllText(shellExit, "0");
                Assert.False(Helper.CheckLostModeIsEnabledOrNot());
                Assert.False(Helper.CheckIfShellHasIntentionalExit());
            }
            finally
            {
                File.Delete(lostMode);
                File.Delete(shellExit);
            }
        }

        [Fact]
        public void ProcessJobs_StartTheProcessOrLeaveAJobForTheAgent()
        {
            // A random file name lets the test see that touch really ran; the process runs on its
            // own, so the test polls for up to 3000 ms.
            string marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Assert.True(Helper.StartProcessInternal("touch", marker));
            Assert.True(TestSupport.WaitUntil(() => File.Exists(marker), 3000));
            File.Delete(marker);

            // Instead of starting the program, this leaves a JSON job in the product folder's jobs
            // directory. The test picks the one job naming /opt/tool.exe from any others and
            // checks its Arguments field.
            Assert.True(Helper.CreateJobToRunProcess("/opt/tool.exe", "-a"));
            string jobsFolder = Path.Combine(OnlineClientHelper.GetProductFolderPath(), "jobs");
            string job = Assert.Single(Directory.GetFiles(jobsFolder), f => File.ReadAllText(f).Contains("/opt/tool.exe"));
            Assert.Contains("\"Arguments\":\"-a\"", File.ReadAllText(job));
            File.Delete(job);
        }
    }
}
