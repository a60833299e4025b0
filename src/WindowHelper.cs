/*
 * Enumerates the desktop's top-level windows through user32 calls and collects each visible,
 * titled window's handle, title text and owning process id into a list. EnumWindows runs the
 * callback once per window before it returns, so the list is complete when it is returned. The
 * callback filters and records each window.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ConsentFormAutoCloser
{
    public static class WindowHelper
    {
        public class WindowItem
        {
            public IntPtr Handle;
            public string Title;
            public uint ProcessId;
        }

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Lists the desktop's visible top-level windows that have a title.
        /// </summary>
        public static List<WindowItem> GetDesktopWindows()
        {
            List<WindowItem> windows = new List<WindowItem>();
            EnumWindows(delegate(IntPtr hWnd, IntPtr lParam)
            {
                // Invisible or untitled windows are skipped by returning true, which moves on to
                // the next window; returning false would end the enumeration early.
                if (!IsWindowVisible(hWnd)) return true;
                int length = GetWindowTextLength(hWnd);
                if (length == 0) return true;
                // Capacity is length plus one so GetWindowText has room for the terminating null,
                // and passing sb.Capacity as the limit keeps the copy within that buffer.
                StringBuilder sb = new StringBuilder(length + 1);
                GetWindowText(hWnd, sb, sb.Capacity);
                uint pid;
                // Only the process id is kept; the thread id the call returns is discarded.
                GetWindowThreadProcessId(hWnd, out pid);
                windows.Add(new WindowItem { Handle = hWnd, Title = sb.ToString(), ProcessId = pid });
                return true;
            }, IntPtr.Zero);
            return windows;
        }
    }
}
