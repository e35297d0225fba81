/*
 * Wraps native Windows calls: splitting a command line into arguments the way shell32 does, and
 * the delegate shape for a window message hook. The unmanaged-code security attribute skips the
 * per-call permission check on these imports.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;

namespace Microsoft.Shell
{
    [SuppressUnmanagedCodeSecurity]
    static class NativeMethods
    {
        #region CommandLineToArgvW

        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        static extern IntPtr _LocalFree(IntPtr hMem);

        public static string[] CommandLineToArgvW(string cmdLine)
        {
            IntPtr argv = IntPtr.Zero;
            try
            {
                int numArgs = 0;

                // Returns one allocated block holding an array of numArgs pointers to Unicode
                // strings, which must be released with LocalFree.
                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                if (argv == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
                var result = new string[numArgs];

                for (int i = 0; i < numArgs; i++)
                {
                    // Each entry is pointer-sized, so the stride is 4 or 8 bytes depending on the
                    // process bitness.
                    IntPtr currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(currArg);
                }

                return result;
            }
            finally
            {
                // Runs on every path, including when an exception follows the allocation, so the
                // copied managed strings are all that outlive the block.
                _LocalFree(argv);
            }
        }

        #endregion

        #region HwndSource Hook

        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);

        #endregion

    }
}
