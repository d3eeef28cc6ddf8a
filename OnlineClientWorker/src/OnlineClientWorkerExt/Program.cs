using CymeNex.Common.Encryption;
using CymeNex.Common.Helpers;
using CymeNex.Common.Logs;
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace OnlineClientWorker
{
    /// <summary>
    /// OnlineClientWorkerExt: the work that the worker does in the logged-on user's context.
    /// No argument: kiosk_settings.enc decrypted, Base64-encoded, to kiosk_settings.ptf; -u: the user to env_user.ptf;
    /// -e: the user's folders to env_variable.ptf; -r: "yes" to user_reg.ptf when the user's shell is the kiosk shell; -s: sign out.
    /// </summary>
    public static class OnlineClientWorkerExtProgram
    {
        public static int Main(string[] args)
        {
            string arg = args.Length > 0 ? args[0] : string.Empty;
            try
            {
                string configFolder = Path.Combine(OnlineClientHelper.GetKioskFolderPath(), Constants.WatchdogRootFolder, Constants.WatchdogConfigFolder);
                Directory.CreateDirectory(configFolder);
                LogsManager.Log($"OnlineClientWorkerExt started with '{arg}'");

                switch (arg)
                {
                    case "":
                        string encrypted = File.ReadAllText(Path.Combine(OnlineClientHelper.GetKioskFolderPath(), Constants.Kiosk_Settings_Encrypted_File_Name));
                        string decrypted = SymmetricKeyEncryptionHelper.DecryptString(encrypted.Trim());
                        File.WriteAllText(Path.Combine(configFolder, Constants.Kiosk_Settings_Plain_Text_File_Name), Convert.ToBase64String(Encoding.UTF8.GetBytes(decrypted)));
                        break;
                    case Constants.User_File_Name_Arg:
                        File.WriteAllText(Path.Combine(configFolder, Constants.User_File_Name), Environment.UserDomainName + "\\" + Environment.UserName);
                        break;
                    case Constants.Env_Variable_File_Name_Arg:
                        File.WriteAllLines(Path.Combine(configFolder, Constants.Env_Variable_File_Name), new[]
                        {
                            Constants.AppDataVariable + "=" + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            Constants.LocalAppDataVariable + "=" + Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            Constants.TempVariable + "=" + Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar)
                        });
                        break;
                    case Constants.User_Reg_File_Name_Arg:
                        File.WriteAllText(Path.Combine(configFolder, Constants.User_Reg_File_Name), IsShellSetForCurrentUser() ? "yes" : "no");
                        break;
                    case Constants.Sign_Out_User_Arg:
                        SignOut();
                        break;
                    default:
                        LogsManager.Log($"OnlineClientWorkerExt: unknown argument '{arg}'");
                        return 1;
                }
                return 0;
            }
            catch (Exception ex)
            {
                LogsManager.Log(ex);
                return 1;
            }
        }

        private static bool IsShellSetForCurrentUser()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return false;
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Winlogon"))
            {
                string shell = key?.GetValue("Shell") as string;
                return !string.IsNullOrWhiteSpace(shell) && shell.EndsWith(Constants.ShellUIExe, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static void SignOut()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                LogsManager.Log("OnlineClientWorkerExt: signing out needs Windows");
                return;
            }
            const uint EWX_LOGOFF = 0, EWX_FORCEIFHUNG = 0x10;
            ExitWindowsEx(EWX_LOGOFF | EWX_FORCEIFHUNG, 0);
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(uint flags, uint reason);
    }
}
