/*
 * Declares user32 window functions and uses them to tell whether the foreground window fills the
 * screen. The check takes the foreground handle and rules out none, the desktop and the shell. It
 * then reads the window rectangle and compares it with the screen size from GetSystemMetrics.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// Window API calls from user32.dll.
    /// </summary>
    public static class Interop
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        internal static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        internal static extern IntPtr GetShellWindow();

        [DllImport("user32.dll")]
        internal static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        internal static extern int GetSystemMetrics(int index);

        /// <summary>
        /// Sequential layout keeps the four ints in the order GetWindowRect fills them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }

    public static class FullScreenDetect
    {
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;

        /// <summary>
        /// True when the foreground window, other than the desktop and the shell, covers the whole
        /// screen.
        /// </summary>
        public static bool IsFrontAppInFullScreenMode()
        {
            IntPtr hWnd = Interop.GetForegroundWindow();
            if (hWnd == IntPtr.Zero || hWnd == Interop.GetDesktopWindow() || hWnd == Interop.GetShellWindow())
                return false;

            Interop.RECT rect;
            if (!Interop.GetWindowRect(hWnd, out rect))
                return false;

            // Edges at or beyond the screen bounds both pass. On a 1920x1080 screen, a window at
            // 0,0 of 1920x1080 passes, and so does one from -8,-8 to 1928,1088. Only the primary
            // screen's size is compared.
            return rect.Left <= 0 && rect.Top <= 0
                && rect.Right >= Interop.GetSystemMetrics(SM_CXSCREEN)
                && rect.Bottom >= Interop.GetSystemMetrics(SM_CYSCREEN);
        }
    }
}
