using System;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace ObsaRix
{
    /// <summary>
    /// 录制组合键用的全局键盘钩子（WH_KEYBOARD_LL）：Start 后每个按下的键以虚拟键码和键名交给回调，
    /// 并被拦下，录制期间 Win、Alt 等组合不会在系统里生效。Stop 或 Dispose 卸下钩子。
    /// 必须在有消息循环的线程（窗口的 UI 线程）上 Start。
    /// </summary>
    internal sealed class AutoMacroKeyboardCapture : IDisposable
    {
        private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc callback, IntPtr module, uint threadId);
        [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);

        private readonly Action<int, string> _onKeyDown;
        // Kept in a field so the garbage collector does not free the delegate Windows calls.
        private readonly LowLevelKeyboardProc _callback;
        private IntPtr _hook;

        public AutoMacroKeyboardCapture(Action<int, string> onKeyDown)
        {
            _onKeyDown = onKeyDown;
            _callback = HookCallback;
        }

        public void Start()
        {
            if (_hook != IntPtr.Zero) return;
            _hook = SetWindowsHookEx(13, _callback, GetModuleHandle(null), 0);
        }

        public void Stop()
        {
            if (_hook == IntPtr.Zero) return;
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }

        public void Dispose() => Stop();

        private IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code < 0) return CallNextHookEx(_hook, code, wParam, lParam);
            int message = wParam.ToInt32();
            // WM_KEYDOWN and WM_SYSKEYDOWN; the first field of KBDLLHOOKSTRUCT is the virtual key.
            if (message == 0x0100 || message == 0x0104)
            {
                int virtualKey = Marshal.ReadInt32(lParam);
                _onKeyDown(virtualKey, KeyInterop.KeyFromVirtualKey(virtualKey).ToString());
            }
            return new IntPtr(1);
        }
    }
}
