/*
 * Constants, native structures and user32, kernel32 and dwmapi imports, plus two helpers built on
 * them: FindMainWindow walks the top-level windows to pick one process's main window, and
 * ToLogical maps a hook's physical point to the logical pixels a window uses. The imports are
 * meant to be used in pairs: RegisterHotKey with UnregisterHotKey, SetWindowsHookEx with
 * UnhookWindowsHookEx and CallNextHookEx, and DwmRegisterThumbnail with
 * DwmUpdateThumbnailProperties and DwmUnregisterThumbnail.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace PeldaNia
{
    // The Windows calls the game window needs to embed the Flash Player, take global hotkeys and
    // drive the zoomed full screen.
    internal static class Win32
    {
        /// <summary>
        /// WM_NCLBUTTONDOWN sent with HTCAPTION right after ReleaseCapture is the usual way to make
        /// a borderless window move as if its caption had been grabbed.
        /// </summary>
        public const int WM_COMMAND = 0x0111, WM_HOTKEY = 0x0312, WM_NCLBUTTONDOWN = 0x00A1, HTCAPTION = 2;
        /// <summary>
        /// The GWL indexes are negative offsets for GetWindowLong and SetWindowLong;
        /// WS_EX_APPWINDOW in the extended style gives a top-level window its own taskbar button.
        /// </summary>
        public const int GWL_STYLE = -16, GWL_EXSTYLE = -20, WS_EX_APPWINDOW = 0x00040000;
        /// <summary>
        /// Hook id for SetWindowsHookEx; with it the callback's lParam points to an MSLLHOOKSTRUCT.
        /// </summary>
        public const int WH_MOUSE_LL = 14;
        /// <summary>
        /// Flag for GetMenuString: the item is named by its zero-based position in the menu, not by
        /// its command id.
        /// </summary>
        public const uint MF_BYPOSITION = 0x0400;
        /// <summary>
        /// MOD_NOREPEAT keeps a held key from sending repeated WM_HOTKEY messages; MOD_CONTROL
        /// makes the hotkey Ctrl plus the key.
        /// </summary>
        public const uint MOD_CONTROL = 0x0002, MOD_NOREPEAT = 0x4000;
        public const uint VK_F5 = 0x74, VK_F8 = 0x77, VK_F11 = 0x7A, VK_F12 = 0x7B;
        /// <summary>
        /// With SWP_NOSIZE and SWP_NOMOVE, SetWindowPos changes only the z-order, for example to
        /// HWND_TOPMOST.
        /// </summary>
        public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        /// <summary>
        /// GetWindow command that returns a window's owner, or zero for a window with no owner.
        /// </summary>
        const uint GW_OWNER = 4;

        /// <summary>
        /// Matches the native RECT: Right and Bottom are edges, so the width is Right - Left, not a
        /// size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Field order and sizes must match the native structure; System.Drawing.Point is two ints,
        /// the same layout as POINT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MSLLHOOKSTRUCT
        {
            public Point pt;
            public uint mouseData, flags, time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// dwFlags chooses which of the fields DwmUpdateThumbnailProperties applies; the bool
        /// fields marshal as 4-byte BOOLs, as the native structure expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DWM_THUMBNAIL_PROPERTIES
        {
            public int dwFlags;
            public RECT rcDestination, rcSource;
            public byte opacity;
            public bool fVisible, fSourceClientAreaOnly;
        }

        /// <summary>
        /// Unmanaged code keeps only a function pointer to the delegate passed to SetWindowsHookEx,
        /// so the caller must hold a reference to it for as long as the hook is installed, or the
        /// garbage collector can reclaim it.
        /// </summary>
        public delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Returning false stops EnumWindows early.
        /// </summary>
        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        /// <summary>
        /// SendMessage waits until the target window has handled the message; PostMessage only
        /// queues it and returns at once.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern IntPtr SetFocus(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(Point p);
        [DllImport("user32.dll")] public static extern IntPtr GetParent(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr SetParent(IntPtr child, IntPtr newParent);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] public static extern bool MoveWindow(IntPtr hWnd, int x, int y, int w, int h, bool repaint);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int w, int h, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int SetWindowLong(IntPtr hWnd, int index, int value);
        [DllImport("user32.dll")] public static extern IntPtr GetMenu(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool SetMenu(IntPtr hWnd, IntPtr menu);
        [DllImport("user32.dll")] public static extern int GetMenuItemCount(IntPtr menu);
        /// <summary>
        /// Copies at most max - 1 characters plus a terminator into text and returns the number
        /// copied.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetMenuString(IntPtr menu, uint item, StringBuilder text, int max, uint flags);
        [DllImport("user32.dll")] public static extern IntPtr GetSubMenu(IntPtr menu, int pos);
        /// <summary>
        /// For an item that opens a submenu this returns 0xFFFFFFFF rather than a command id.
        /// </summary>
        [DllImport("user32.dll")] public static extern uint GetMenuItemID(IntPtr menu, int pos);
        /// <summary>
        /// When the hotkey fires, the window gets WM_HOTKEY with the id in wParam; registration
        /// fails if the key combination is already registered.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        /// <summary>
        /// A low-level hook is called on the installing thread, which therefore needs a message
        /// loop; the module handle usually comes from GetModuleHandle.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc proc, IntPtr module, uint threadId);
        [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool PhysicalToLogicalPoint(IntPtr hWnd, ref Point p);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int pid);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string name);
        /// <summary>
        /// The dwmapi functions return an HRESULT, with 0 meaning success.
        /// </summary>
        [DllImport("dwmapi.dll")] public static extern int DwmIsCompositionEnabled(out bool enabled);
        /// <summary>
        /// Shows a live picture of src inside dest until the thumbnail is unregistered.
        /// </summary>
        [DllImport("dwmapi.dll")] public static extern int DwmRegisterThumbnail(IntPtr dest, IntPtr src, out IntPtr thumb);
        [DllImport("dwmapi.dll")] public static extern int DwmUpdateThumbnailProperties(IntPtr thumb, ref DWM_THUMBNAIL_PROPERTIES props);
        [DllImport("dwmapi.dll")] public static extern int DwmUnregisterThumbnail(IntPtr thumb);

        // The player's main window: visible, top-level and without an owner, as the process's
        // MainWindowHandle would give only once the process has settled.
        public static IntPtr FindMainWindow(int pid)
        {
            // Stays zero when no window qualifies, and the caller then gets IntPtr.Zero.
            IntPtr found = IntPtr.Zero;
            // EnumWindows visits top-level windows only, in z-order, so the first match is the one
            // highest on screen.
            EnumWindows(delegate (IntPtr w, IntPtr l)
            {
                int owner;
                GetWindowThreadProcessId(w, out owner);
                // Skips windows of other processes, hidden windows and owned ones such as dialogs,
                // and goes on with the enumeration.
                if (owner != pid || !IsWindowVisible(w) || GetWindow(w, GW_OWNER) != IntPtr.Zero) return true;
                found = w;
                // Returning false ends the enumeration at the first match.
                return false;
            }, IntPtr.Zero);
            return found;
        }

        // The low-level mouse hook reports physical pixels; the forms work in logical ones when the
        // screen is scaled.
        public static Point ToLogical(IntPtr hWnd, Point physical)
        {
            Point p = physical;
            PhysicalToLogicalPoint(hWnd, ref p);
            return p;
        }
    }
}
