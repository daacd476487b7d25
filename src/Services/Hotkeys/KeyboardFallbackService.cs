/*
 * Installs a desktop-wide low-level keyboard hook that turns Ctrl+F4 into a callback, but only
 * while a window supplied by the caller is in the foreground. Start installs the hook once and
 * Dispose removes it. In between, the OS calls HookCallback for every keyboard event. The target
 * handle is fetched again on each F4 key-down, so the caller can change which window counts after
 * construction. A matching keystroke is swallowed, and every other event is passed on unchanged.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Solraro.App.Services.Hotkeys
{
    public sealed class KeyboardFallbackService : IDisposable
    {
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int VK_F4 = 0x73;
        private const int VK_CONTROL = 0x11;

        private readonly Func<nint> _getTargetHandle;
        private readonly Action _onHotkey;
        /// <summary>
        /// Holds the delegate in a field so the garbage collector does not reclaim it while native
        /// code still holds its function pointer; passing HookCallback directly to SetWindowsHookEx
        /// would create a temporary delegate that could be collected.
        /// </summary>
        private readonly LowLevelKeyboardProc _proc;
        /// <summary>
        /// Zero means no hook is installed; Start and Dispose both use this as their guard.
        /// </summary>
        private nint _hookHandle = IntPtr.Zero;

        public KeyboardFallbackService(Func<nint> getTargetHandle, Action onHotkey)
        {
            _getTargetHandle = getTargetHandle;
            _onHotkey = onHotkey;
            _proc = HookCallback;
        }

        public void Start()
        {
            // A second Start call leaves the existing hook in place instead of installing a
            // duplicate.
            if (_hookHandle != IntPtr.Zero)
            {
                return;
            }

            using var process = Process.GetCurrentProcess();
            using var module = process.MainModule;
            // Without a main module there is no module handle to pass, so the service stays
            // inactive and reports nothing.
            if (module == null)
            {
                return;
            }

            // Thread id 0 with WH_KEYBOARD_LL makes the hook see keys for every window. If the
            // call fails it returns zero, the service stays not started, and Start may be called
            // again.
            _hookHandle = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(module.ModuleName), 0);
        }

        public void Dispose()
        {
            if (_hookHandle != IntPtr.Zero)
            {
                _ = UnhookWindowsHookEx(_hookHandle);
                _hookHandle = IntPtr.Zero;
            }
        }

        private nint HookCallback(int nCode, nint wParam, nint lParam)
        {
            // A negative nCode must go straight to CallNextHookEx without processing.
            if (nCode >= 0)
            {
                // WM_SYSKEYDOWN is also checked because F4 pressed while Alt is held arrives as a
                // system key; key-up messages always pass through.
                if (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN)
                {
                    // lParam points to a KBDLLHOOKSTRUCT, whose first field is the virtual-key
                    // code.
                    var vkCode = Marshal.ReadInt32(lParam);
                    if (vkCode == VK_F4 && IsCtrlDown() && IsTargetForeground())
                    {
                        _onHotkey.Invoke();
                        // A nonzero return stops the keystroke from reaching later hooks and the
                        // focused window, so the target never also sees the Ctrl+F4.
                        return 1;
                    }
                }
            }

            return CallNextHookEx(_hookHandle, nCode, wParam, lParam);
        }

        private bool IsTargetForeground()
        {
            var targetHandle = _getTargetHandle.Invoke();
            if (targetHandle == IntPtr.Zero)
            {
                return false;
            }

            var foregroundHandle = GetForegroundWindow();
            return foregroundHandle == targetHandle;
        }

        private static bool IsCtrlDown()
        {
            // The high bit of GetAsyncKeyState is set while the key is physically down; VK_CONTROL
            // matches either Ctrl key.
            return (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
        }

        private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(nint hhk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern nint GetModuleHandle(string lpModuleName);
    }
}
