/*
 * Mirrors the Win32 COPYDATASTRUCT layout for passing a block between processes.
 */
using System;

namespace OneAuthClient.Helper
{
    public struct CopyDataStruct
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }
}
