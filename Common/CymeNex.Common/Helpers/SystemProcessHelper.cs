/*
 * Starts a program in the interactive console user's session from a process that has the rights to
 * query user tokens. On Windows it takes the active console session's user token, duplicates it as
 * a primary token, builds that user's environment, and calls CreateProcessAsUserW on the
 * interactive desktop. The result is a Process found by the new process ID. Win32 failures there
 * are raised as Win32Exception, then logged, and null is returned; the finally block frees each
 * handle and the environment block. On other systems the program is started directly as the
 * current user, and exceptions from that path reach the caller.
 */
using CymeNex.Common.Logs;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CymeNex.Common.Helpers
{
    public static class SystemProcessHelper
    {
        /// <summary>
        /// Starts a program in the active console user's session (the caller is a service running as SYSTEM).
        /// Where the OS has no such sessions, the program is started directly.
        /// </summary>
        public static Process CreateProcessAsUser(string file, string args, string workingDirectory, bool visible)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var startInfo = new ProcessStartInfo(file, args ?? string.Empty)
                {
                    UseShellExecute = false,
                    WorkingDirectory = workingDirectory ?? string.Empty
                };
                // This branch is outside the try block, so a failed start throws to the caller
                // instead of returning null.
                return Process.Start(startInfo);
            }

            IntPtr userToken = IntPtr.Zero, primaryToken = IntPtr.Zero, environment = IntPtr.Zero;
            try
            {
                // If no session is attached to the console, this ID is not a valid session,
                // WTSQueryUserToken fails, and the method returns null.
                uint sessionId = WTSGetActiveConsoleSessionId();
                if (!WTSQueryUserToken(sessionId, out userToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "WTSQueryUserToken failed for session " + sessionId);
                }
                // The copy is a separate primary token (TokenPrimary) with the most access allowed
                // (MAXIMUM_ALLOWED); this copy, not the queried token, starts the process.
                if (!DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx failed");
                }
                // The return value is ignored. If this call fails, environment stays zero, and
                // CreateProcessAsUserW then gives the new process the caller's own environment.
                CreateEnvironmentBlock(out environment, primaryToken, false);

                // cb must equal the struct's marshaled size. lpDesktop selects the interactive
                // desktop, and STARTF_USESHOWWINDOW makes Windows honor wShowWindow.
                var startupInfo = new STARTUPINFO
                {
                    cb = Marshal.SizeOf(typeof(STARTUPINFO)),
                    lpDesktop = @"winsta0\default",
                    dwFlags = STARTF_USESHOWWINDOW,
                    wShowWindow = (short)(visible ? SW_SHOW : SW_HIDE)
                };
                // Only the file is quoted, so a path containing spaces still parses; args are
                // appended as they are, and callers must quote their own arguments.
                string commandLine = "\"" + file + "\" " + (args ?? string.Empty);
                // For example, visible false gives 0x400 | 0x08000000 = 0x08000400: a Unicode
                // environment and no console window.
                uint flags = CREATE_UNICODE_ENVIRONMENT | (visible ? CREATE_NEW_CONSOLE : CREATE_NO_WINDOW);
                // applicationName is null, so Windows takes the program from the first (quoted)
                // token of the command line.
                if (!CreateProcessAsUserW(primaryToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, flags, environment,
                    string.IsNullOrWhiteSpace(workingDirectory) ? null : workingDirectory, ref startupInfo, out PROCESS_INFORMATION processInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser failed");
                }
                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
                // Both native handles are already closed here. If the process has already exited,
                // GetProcessById throws, and the method logs it and returns null.
                return Process.GetProcessById(processInfo.dwProcessId);
            }
            catch (Exception ex)
            {
                LogsManager.Log(ex);
                return null;
            }
            finally
            {
                // Only resources that were actually obtained are freed, so an early failure leaves
                // the zero handles alone.
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
            }
        }

        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const int SecurityImpersonation = 2, TokenPrimary = 1;
        private const int STARTF_USESHOWWINDOW = 0x1, SW_HIDE = 0, SW_SHOW = 5;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x400, CREATE_NEW_CONSOLE = 0x10, CREATE_NO_WINDOW = 0x08000000;

        /// <summary>
        /// Field order and the Unicode charset must match the native STARTUPINFOW layout that
        /// CreateProcessAsUserW reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error return this call's error code for the
        /// Win32Exception.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUserW(IntPtr token, string applicationName, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment,
            string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
