/*
 * Declares user32 entry points and constants for single-instance activation: a registered window
 * message sent with PostMessage, plus calls that restore a window and bring it to the foreground.
 */
using System;
using System.Runtime.InteropServices;

namespace ObsaRix.Utils
{
    public static class NativeMethods
    {
        /// <summary>
        /// Posting to this handle value delivers the message to all top-level windows.
        /// </summary>
        public const int HWND_BROADCAST = 0xffff;

        /// <summary>
        /// Registered once in the static initializer; every process that registers the same string
        /// receives the same message id, so separate instances can signal each other.
        /// </summary>
        public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOWME_WPF_SINGLE_INSTANCE");

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Command value for ShowWindow that restores a minimized window.
        /// </summary>
        public const int SW_RESTORE = 9;
    }
}
