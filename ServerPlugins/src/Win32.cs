/*
 * Declares the user32, kernel32 and oleacc functions, structs and constants that the plug-in code
 * calls through P/Invoke, with structs laid out sequentially to match their native forms. Callers
 * pair the functions with the enums here (GetAncestor with GetAncestorFlags, GetWindow with GW,
 * GetWindowLong with GWL or GWLType), passing the enum cast to its integer type.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ServerPlugins
{
    static class User32
    {
        /// <summary>
        /// Sequential layout keeps x then y as two 32-bit fields, like the native POINT, so it can
        /// be passed by value to WindowFromPhysicalPoint.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;

            public POINT(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE
        {
            public int cx;
            public int cy;
        }

        /// <summary>
        /// Holds edges as Windows gives them. Width and Height are plain differences, so an empty
        /// or inverted rectangle gives zero or negative sizes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            public int Width { get { return right - left; } }
            public int Height { get { return bottom - top; } }

            /// <summary>
            /// Half-open test: left and top are inside, right and bottom are not. With left 0 and
            /// right 10, x 9 is inside and x 10 is not.
            /// </summary>
            public bool Contains(int x, int y)
            {
                return x >= left && x < right && y >= top && y < bottom;
            }
        }

        /// <summary>
        /// Mirrors the native MSG. The IntPtr fields take the pointer size of the process, so the
        /// layout follows 32- or 64-bit builds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct tagMSG
        {
            public IntPtr hwnd;
            public int message;
            public IntPtr wParam;
            public IntPtr lParam;
            public int time;
            public POINT pt;
        }

        /// <summary>
        /// GetGUIThreadInfo requires cbSize to be set to the struct's size, for example with
        /// Marshal.SizeOf, before the call, or the call fails.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GUITHREADINFO
        {
            public int cbSize;
            public int flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            public RECT rcCaret;
        }

        /// <summary>
        /// Return true to keep enumerating and false to stop. The delegate passed to
        /// EnumChildWindows must stay referenced for the whole call.
        /// </summary>
        public delegate bool EnumWindowsCallBack(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Returns a positive value for a message, 0 when WM_QUIT is retrieved and -1 on error, so
        /// a loop should stop on anything not above zero.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMessageW")]
        public static extern int GetMessage(out tagMSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        public static extern bool TranslateMessage(ref tagMSG lpMsg);

        [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
        public static extern IntPtr DispatchMessage(ref tagMSG lpMsg);

        /// <summary>
        /// Posts to a thread's queue without waiting. WM_QUIT posted this way makes GetMessage on
        /// that thread return 0; the thread id can come from Kernel32.GetCurrentThreadId.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")]
        public static extern bool PostThreadMessage(int idThread, int Msg, int wParam, int lParam);

        /// <summary>
        /// Gives the cursor position in physical pixels, not scaled for DPI, which matches the
        /// coordinates WindowFromPhysicalPoint expects.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetPhysicalCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPhysicalPoint(POINT Point);

        public static IntPtr WindowFromPhysicalPoint(int x, int y)
        {
            return WindowFromPhysicalPoint(new POINT(x, y));
        }

        /// <summary>
        /// nMaxCount counts the terminating null, and the StringBuilder's capacity must be at least
        /// that. The return is the number of characters copied, or 0 on failure.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hWnd, int gaFlags);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll")]
        public static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO lpgui);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        /// <summary>
        /// GetWindowLongW reads a 32-bit window value. GWL_EXSTYLE bits are then tested with a
        /// bitwise and against WS_EX values, for example value &amp; 0x20 for TRANSPARENT.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int GetDlgCtrlID(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("user32.dll", EntryPoint = "FindWindowExW", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string lpszClass, string lpszWindow);

        /// <summary>
        /// Visits all descendants, not only direct children, calling the callback once per window
        /// until it returns false.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsCallBack lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern short GetKeyState(int nVirtKey);

        /// <summary>
        /// The same string gives the same message id system-wide, in the range 0xC000 to 0xFFFF; 0
        /// means failure.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string lpString);

        /// <summary>
        /// lParam is passed by reference, so the receiving window gets a pointer to the int and can
        /// write through it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        public static extern int SendMessage(int hWnd, int Msg, int wParam, ref int lParam);

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int nIndex);
    }

    static class Kernel32
    {
        [DllImport("kernel32.dll")]
        public static extern int GetCurrentThreadId();
    }

    static class Oleacc
    {
        /// <summary>
        /// Turns an LRESULT returned by a window's object request into a COM interface of the riid
        /// type, stored in ppvObject. The return is an HRESULT, 0 on success.
        /// </summary>
        [DllImport("oleacc.dll")]
        public static extern int ObjectFromLresult(int lResult, ref Guid riid, int wParam, [MarshalAs(UnmanagedType.Interface)] ref object ppvObject);
    }

    enum WindowsMessages
    {
        WM_QUIT = 0x12,
        WM_LBUTTONDOWN = 0x201,
        WM_LBUTTONUP = 0x202,
        WM_LBUTTONDBLCLK = 0x203,
    }

    enum GetAncestorFlags
    {
        GetParent = 1,
        GetRoot = 2,
        GetRootOwner = 3,
    }

    /// <summary>Find modes of ieport.dll's AAElementFromPointStub; DesktopObject passes the child mode as 3.</summary>
    enum NAVRELATION
    {
        NAVCHILD = 3,
    }

    enum GWL
    {
        GWL_EXSTYLE = -20,
    }

    enum GWLType
    {
        GWL_STYLE = -16,
    }

    enum WS_EX
    {
        TRANSPARENT = 0x20,
    }

    /// <summary>
    /// GetWindow commands: HWNDNEXT steps to the next sibling in z-order, CHILD gets the topmost
    /// child, and ENABLEDPOPUP gets an enabled popup owned by the window.
    /// </summary>
    enum GW
    {
        HWNDNEXT = 2,
        CHILD = 5,
        ENABLEDPOPUP = 6,
    }

    /// <summary>MSAA ROLE_SYSTEM_* values; records name roles by these names.</summary>
    enum AccRoles : int
    {
        /// <summary>
        /// Values match the roles MSAA reports, so an int role casts straight to this enum. A role
        /// outside this list still casts, but has no name.
        /// </summary>
        ROLE_SYSTEM_TITLEBAR = 0x1,
        ROLE_SYSTEM_MENUBAR = 0x2,
        ROLE_SYSTEM_SCROLLBAR = 0x3,
        ROLE_SYSTEM_GRIP = 0x4,
        ROLE_SYSTEM_SOUND = 0x5,
        ROLE_SYSTEM_CURSOR = 0x6,
        ROLE_SYSTEM_CARET = 0x7,
        ROLE_SYSTEM_ALERT = 0x8,
        ROLE_SYSTEM_WINDOW = 0x9,
        ROLE_SYSTEM_CLIENT = 0xa,
        ROLE_SYSTEM_MENUPOPUP = 0xb,
        ROLE_SYSTEM_MENUITEM = 0xc,
        ROLE_SYSTEM_TOOLTIP = 0xd,
        ROLE_SYSTEM_APPLICATION = 0xe,
        ROLE_SYSTEM_DOCUMENT = 0xf,
        ROLE_SYSTEM_PANE = 0x10,
        ROLE_SYSTEM_CHART = 0x11,
        ROLE_SYSTEM_DIALOG = 0x12,
        ROLE_SYSTEM_BORDER = 0x13,
        ROLE_SYSTEM_GROUPING = 0x14,
        ROLE_SYSTEM_SEPARATOR = 0x15,
        ROLE_SYSTEM_TOOLBAR = 0x16,
        ROLE_SYSTEM_STATUSBAR = 0x17,
        ROLE_SYSTEM_TABLE = 0x18,
        ROLE_SYSTEM_COLUMNHEADER = 0x19,
        ROLE_SYSTEM_ROWHEADER = 0x1a,
        ROLE_SYSTEM_COLUMN = 0x1b,
        ROLE_SYSTEM_ROW = 0x1c,
        ROLE_SYSTEM_CELL = 0x1d,
        ROLE_SYSTEM_LINK = 0x1e,
        ROLE_SYSTEM_HELPBALLOON = 0x1f,
        ROLE_SYSTEM_CHARACTER = 0x20,
        ROLE_SYSTEM_LIST = 0x21,
        ROLE_SYSTEM_LISTITEM = 0x22,
        ROLE_SYSTEM_OUTLINE = 0x23,
        ROLE_SYSTEM_OUTLINEITEM = 0x24,
        ROLE_SYSTEM_PAGETAB = 0x25,
        ROLE_SYSTEM_PROPERTYPAGE = 0x26,
        ROLE_SYSTEM_INDICATOR = 0x27,
        ROLE_SYSTEM_GRAPHIC = 0x28,
        ROLE_SYSTEM_STATICTEXT = 0x29,
        ROLE_SYSTEM_TEXT = 0x2a,
        ROLE_SYSTEM_PUSHBUTTON = 0x2b,
        ROLE_SYSTEM_CHECKBUTTON = 0x2c,
        ROLE_SYSTEM_RADIOBUTTON = 0x2d,
        ROLE_SYSTEM_COMBOBOX = 0x2e,
        ROLE_SYSTEM_DROPLIST = 0x2f,
        ROLE_SYSTEM_PROGRESSBAR = 0x30,
        ROLE_SYSTEM_DIAL = 0x31,
        ROLE_SYSTEM_HOTKEYFIELD = 0x32,
        ROLE_SYSTEM_SLIDER = 0x33,
        ROLE_SYSTEM_SPINBUTTON = 0x34,
        ROLE_SYSTEM_DIAGRAM = 0x35,
        ROLE_SYSTEM_ANIMATION = 0x36,
        ROLE_SYSTEM_EQUATION = 0x37,
        ROLE_SYSTEM_BUTTONDROPDOWN = 0x38,
        ROLE_SYSTEM_BUTTONMENU = 0x39,
        ROLE_SYSTEM_BUTTONDROPDOWNGRID = 0x3a,
        ROLE_SYSTEM_WHITESPACE = 0x3b,
        ROLE_SYSTEM_PAGETABLIST = 0x3c,
        ROLE_SYSTEM_CLOCK = 0x3d,
        ROLE_SYSTEM_SPLITBUTTON = 0x3e,
        ROLE_SYSTEM_IPADDRESS = 0x3f,
        ROLE_SYSTEM_OUTLINEBUTTON = 0x40,
    }
}
