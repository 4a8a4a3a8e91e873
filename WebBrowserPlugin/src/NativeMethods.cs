/*
 * Wraps the Win32 calls that the plug-in uses to find, order, restore and foreground top-level
 * windows, and to copy a screen rectangle into an image file. WindowHelper builds on these
 * imports: EnumWindows walks every top-level window, and GetClassName and GetWindowThreadProcessId
 * filter those windows by class and owning process. A volatile stop flag lets a host thread ask
 * for a stop that other threads then read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace WebBrowserPlugin
{
    public static class NativeMethods
    {
        public enum GetWindowCmds : uint
        {
            GW_HWNDNEXT = 2,
        }

        public enum GWL
        {
            GWL_STYLE = -16,
        }

        [Flags]
        public enum WND_STYLE : uint
        {
            WS_VISIBLE = 0x10000000,
        }

        [Flags]
        public enum SetWindowPosFlags : uint
        {
            SWP_NOMOVE = 0x0002,
            SWP_NOOWNERZORDER = 0x0200,
        }

        /// <summary>Set by the host when the running robot is asked to stop.</summary>
        public static volatile bool StopRequested;

        /// <summary>Whether the host asked the running robot to stop; every wait loop polls it.</summary>
        public static bool IsStop()
        {
            // The field is volatile, so a polling thread sees the host's write without any lock.
            return StopRequested;
        }

        /// <summary>
        /// Captures the screen rectangle, right and bottom included, into the file in the format
        /// its extension names. Returns 0, or -1 on failure.
        /// </summary>
        public static int CreateImage(string filename, int iLeft, int iTop, int iRight, int iBottom)
        {
            try
            {
                // Both edges are included: left 10 and right 19 give a width of 10. When right is
                // less than left, the width is zero or less, the Bitmap constructor throws, and
                // the method returns -1.
                int width = iRight - iLeft + 1;
                int height = iBottom - iTop + 1;
                using (var bitmap = new Bitmap(width, height))
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                        graphics.CopyFromScreen(iLeft, iTop, 0, 0, new Size(width, height));
                    bitmap.Save(filename, ImageFiles.FormatOf(filename));
                }
                return 0;
            }
            catch (Exception)
            {
                // A bad rectangle, a failed screen copy or an unwritable path all come back as -1
                // rather than as an exception.
                return -1;
            }
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetTopWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, GetWindowCmds uCmd);

        /// <summary>
        /// The Unicode entry point matches the StringBuilder buffer, whose capacity the caller
        /// passes as nMaxCount.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, ref int lpdwProcessId);

        [DllImport("kernel32.dll", EntryPoint = "OutputDebugStringW", CharSet = CharSet.Unicode)]
        public static extern void OutputDebugString(string lpOutputString);

        /// <summary>
        /// hWndInsertAfter is an int, so special values such as -1 (HWND_TOPMOST) can be passed
        /// directly.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosFlags uFlags);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        public static extern int GetWindowLong(IntPtr hWnd, GWL nIndex);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Returning false from the callback ends the enumeration early.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    }

    static class WindowHelper
    {
        private const int SW_RESTORE = 9;

        /// <summary>
        /// Adds the top-level windows of the named process that have the window class; the list
        /// is created when it is null.
        /// </summary>
        public static void FindProcessWindow(string processName, string className, ref List<IntPtr> windowHandles)
        {
            // A list passed in keeps its entries and gains the new ones.
            var found = windowHandles ?? new List<IntPtr>();
            // The callback runs synchronously inside EnumWindows, so the lambda only needs to live
            // for this call.
            NativeMethods.EnumWindows((hWnd, lParam) =>
            {
                // Window class names are at most 256 characters. A longer name would be cut short
                // here and so would never match.
                var cls = new StringBuilder(256);
                NativeMethods.GetClassName(hWnd, cls, cls.Capacity);
                // The class name must match exactly, including case. The process name below
                // ignores case.
                if (cls.ToString() == className)
                {
                    int pid = 0;
                    NativeMethods.GetWindowThreadProcessId(hWnd, ref pid);
                    try
                    {
                        // ProcessName has no ".exe" suffix, so "chrome" matches a process named
                        // "Chrome". GetProcessById throws ArgumentException when no process has
                        // that id.
                        if (string.Equals(Process.GetProcessById(pid).ProcessName, processName, StringComparison.OrdinalIgnoreCase))
                            found.Add(hWnd);
                    }
                    catch (ArgumentException)
                    {
                        // The process ended while its windows were listed.
                    }
                }
                // Returning true keeps the enumeration going through every top-level window.
                return true;
            }, IntPtr.Zero);
            // Assigning back lets the caller see a list that was created here when null was passed
            // in.
            windowHandles = found;
        }

        /// <summary>Restores the window when it is minimized and brings it to the front.</summary>
        public static void SetForegroundWindow(IntPtr hWnd)
        {
            // The window is restored first, so it comes to the front at its normal size rather
            // than staying minimized.
            if (NativeMethods.IsIconic(hWnd))
                NativeMethods.ShowWindow(hWnd, SW_RESTORE);
            NativeMethods.SetForegroundWindow(hWnd);
        }
    }
}
