/*
 * Holds shared names and lookup lists for the worker: settings, log and config file names; shell
 * and system executable names; switches and file names passed to the shell; environment-variable
 * tokens; and allow and deny lists. The const members are inlined at each use. The string arrays
 * are static and writable, so any change to an entry is seen by every reader. The blacklist holds
 * bare names without extensions, while the app allow lists mostly carry .exe. Comparisons against
 * each list therefore need the matching form of a process name. The path allow list holds
 * unexpanded %windir% and %PROGRAMDATA% tokens.
 */
using System;

namespace OnlineClientWorker
{
    /// <summary>
    /// Not declared static, so it can be instantiated, but every member is const or static and is
    /// reached through the class name.
    /// </summary>
    class Constants
    {
        public const string Kiosk_Settings_Encrypted_File_Name = "kiosk_settings.enc";
        public const string Kiosk_Settings_Plain_Text_File_Name = "kiosk_settings.ptf";
        /// <summary>
        /// Names the same variable as ProgramFilesX86Variable below in different case; Windows
        /// environment variable names are case-insensitive, so both expand to the same folder.
        /// </summary>
        public const string Win32EXEProgramFilesPathVariable = "%ProgramFiles(x86)%";
        public const string OnlineClientWorkerAppName = "OnlineClientWorker";
        public const string SFProductName = "Ixvator";
        public const string WatchdogRootFolder = "watchdog";
        public const string WatchdogLogFolder = "logs";
        public const string WatchdogLogFile = "worker.txt";
        public const string WatchdogConfigFolder = "config";
        public const string WatchdogConfigFile = "usersettings.json";
        /// <summary>
        /// Carries no extension, unlike the other file name constants here.
        /// </summary>
        public const string Worker_Settings_Json_File_Name = "worker_settings";
        public const string MicrosoftName = "Microsoft";
        public const string ExeFileExtension = ".exe";
        /// <summary>
        /// Both forms are kept because Process.ProcessName reports names without the extension,
        /// while paths and image names include it.
        /// </summary>
        public const string ShellUIExe = "OnlineClientShell.exe";
        public const string ShellUIExeWithoutExtension = "OnlineClientShell";
        /// <summary>
        /// Spelled with a capital T; Windows file lookups ignore case, but ordinal string
        /// comparisons do not.
        /// </summary>
        public const string TaskManagerExeName = "Taskmgr.exe";
        public const string ExplorerExeName = "explorer.exe";
        public const string ExplorerExeNameWithoutExtension = "explorer";
        public const string PowershellExeName = "powershell.exe";
        public const string PowershellExeNameWithoutExtension = "powershell";
        public const string ChromeExeName = "chrome.exe";
        public const string EdgeExeName = "msedge.exe";
        public const string FirefoxExeName = "firefox.exe";
        public const int RetainedLogFileCountLimit = 10;
        /// <summary>
        /// 2048000 bytes is 2000 KiB (2048000 / 1024 = 2000), just under 2 MiB (2097152 bytes).
        /// </summary>
        public const int LogFileSizeLimitBytes = 2048000;

        /// <summary>
        /// Parameters for Shell IPC Execute
        /// </summary>
        public const string User_File_Name = "env_user.ptf";
        /// <summary>
        /// Each switch sits next to its file name by position: -u with env_user.ptf, -r with
        /// user_reg.ptf, -e with env_variable.ptf; -s has no file constant beside it.
        /// </summary>
        public const string User_File_Name_Arg = "-u";
        public const string Sign_Out_User_Arg = "-s";
        public const string User_Reg_File_Name = "user_reg.ptf";
        public const string User_Reg_File_Name_Arg = "-r";
        public const string Env_Variable_File_Name = "env_variable.ptf";
        public const string Env_Variable_File_Name_Arg = "-e";

        /// <summary>
        /// Parameters for Shell Exit
        /// </summary>
        public const string ShellExitFileName = "kiosk_exit.ptf";


        /// <summary>
        /// Environment variable constants
        /// </summary>
        public const string ProgramFilesX86Variable = "%PROGRAMFILES(X86)%";
        /// <summary>
        /// These tokens are in the %NAME% form that Environment.ExpandEnvironmentVariables
        /// replaces; names that are not defined are left unchanged.
        /// </summary>
        public const string ProgramFilesVariable = "%PROGRAMFILES%";
        public const string AppDataVariable = "%APPDATA%";
        public const string LocalAppDataVariable = "%LOCALAPPDATA%";
        public const string CommonFilesx86Variable = "%COMMONPROGRAMFILES(x86)%";
        public const string CommonFilesVariable = "%COMMONPROGRAMFILES%";
        /// <summary>
        /// Two tokens for one folder role; on current Windows, ALLUSERSPROFILE and PROGRAMDATA
        /// normally expand to the same directory.
        /// </summary>
        public const string ProgramDataVariable1 = "%ALLUSERSPROFILE%";
        public const string ProgramDataVariable2 = "%PROGRAMDATA%";
        public const string WindirVariable = "%WINDIR%";
        public const string TempVariable = "%TEMP%";
        public const string PublicVariable = "%PUBLIC%";
        public const string OSDriveVariable = "%OSDRIVE%";

        /// <summary>
        /// Whitelisted applications of the agent
        /// </summary>
        public static string[] WhitelistSFAppsExe = new string[] {
            "OnlineClient.exe", "OnlineClientExt.exe", "OnlineClientScreen.exe", "OnlineClientService.exe", "OnlineClientWinUpdatesLauncher.exe",
            "NorvaVan.Dialog.UI.exe", "PsExec.exe", "Ixvator MDM Agent.exe", "OnlineClientShell.exe", "OnlineClientWorker.exe",
            "OnlineClientWorkerExt.exe", "OnlineClientMaintenanceService.exe", "rpc.exe",  "handle.exe", "handle64.exe",  "handle64a.exe", "OnlineClientTpSysUpdateLauncher.exe", "OnlineClientTpUserUpdateLauncher.exe",
            "OnlineClientKioskWindow.exe", "NorvaVan.RemoteControl.exe", "NorvaVan.PushNotification.exe", "NorvaVan.UserConsentDialog.exe", "NorvaVan.RCUserAgent.exe",
            "NorvaVan.RemoteSupportDesktopAgent.exe", "NorvaVan.RemoteDesktopRegistryService.exe", "NorvaVan.RemoteDesktopInputSimulator.exe", "NorvaVan.RemoteDesktop.exe", "NorvaVan.RDAppsLauncher.exe",
            "UnsupportedExtLauncher.exe", "NorvaVan.RegistryReadAppService.exe", "NorvaVan.FileDockUWP.exe", "NorvaVan.FileDockSystray.exe", "NorvaVan.DesktopAppsLauncher.exe",
            "NorvaVan.WingmanService.exe", "WingmanUI.exe", "OneIDAuthenticator.exe", "Authenticator.exe", "OnlineClientKioskWindow.exe"
        };

        /// <summary>
        /// Whitelisted system applications for the Windows and other third-party services.
        /// </summary>
        public static string[] WhitelistSysAppsExe = new string[] {
            "AdminService.exe", "sihost.exe", "msedgewebview2.exe"
        };

        /// <summary>
        /// Whitelisted other system applications, the name needs to be added to the process name.
        /// </summary>
        public static string[] WhitelistSysAppsName = new string[] {
            "System Idle Process","System", "Registry", "Memory Compression", "SecurityHealthService.exe", "SgrmBroker.exe",
            "MpCopyAccelerator.exe", "svchost.exe", "csrss.exe"
        };

        /// <summary>
        /// URLs of applications installed in system path are allowed
        /// </summary>
        public static string[] WhitelistSystemPath = new string[] {
            "%windir%\\System32", "%windir%\\SysWOW64", "%windir%\\WinSxS", "%PROGRAMDATA%\\Microsoft",
            "%windir%\\SystemApps", "%PROGRAMDATA%\\sfdeployer"
        };

        /// <summary>
        /// Blacklisted processes, Apps named after these Exe names are not allowed to run
        /// </summary>
        public static string[] BlacklistSysAppsExe = new string[] {
            "Taskmgr", "powershell", "powershell_ise", "cmd", "regedit", "msedge", "mmc", "explorer"
        };
    }
}
