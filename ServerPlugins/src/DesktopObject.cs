/*
 * Picks the desktop element under a screen point, or the focused window when the point is (-1,-1),
 * and turns it into recording data: a window selector, a layered window and control selector,
 * coordinates, content, list items and an application path. The constructor does all the probing.
 * It finds the smallest visible window under the point and asks the native accessibility helpers
 * for the element there. It then keeps either an accessible object or a window handle, climbing
 * toward the drag start point when one is given. The override properties read only the fields the
 * constructor filled, calling the window-path and control-path builders and the window search
 * helpers when they are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Forms;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;


namespace ServerPlugins
{
    /// <summary>
    /// Describes one picked desktop target. When _accObject is null after construction, the target
    /// is the window in _currentHandle; otherwise it is that accessible element. Content, Items,
    /// Selector and BoundingRectangleOfScreen branch on this.
    /// </summary>
    class DesktopObject : RecordObject, IDisposable
    {
        private const string CLASS_NAME = "DesktopObject";

        private SystemAccessibleObject _accObject = null;       // 存储AA对象信息
        /// <summary>
        /// Screen box of _accObject, read once in the constructor; it is Rectangle.Empty when
        /// reading Location threw.
        /// </summary>
        private System.Drawing.Rectangle _accLocation;
        private IntPtr _currentHandle;      // 存储技术探针拾像获取的HWND
        private IntPtr _mainWindowHandle;   // 存储最外层元素的HWND
        private string _processName;
        /// <summary>
        /// _X and _Y are the screen point of the pick; (-1, -1) makes the constructor use the
        /// keyboard-focus window of the foreground thread instead of a point.
        /// </summary>
        private int _X;
        private int _Y;
        // 拖拽操作的起始坐标，与X、Y一起决定区域操作的区域
        private int _iStartX;
        private int _iStartY;
        private Rect _regionRect;              // 存储区域操作的区域信息

        /// <summary>
        /// Best-match window and its rectangle, shared by the constructor and EnumBestChildProc
        /// across all instances; the point-based path in the constructor seeds both before it
        /// enumerates.
        /// </summary>
        static IntPtr _hWndBest = IntPtr.Zero;
        static User32.RECT _rectBest = new User32.RECT();

        private bool _isDisposed = false;
        private const string dllPathGlobalHook = "GlobalHook.dll";
        #region # - 导出函数
        /// <summary>
        /// Exports of GlobalHook.dll, called with Unicode strings and the Cdecl convention;
        /// ApplicationPath uses ExeFileFromExplorer and ExeFileFromDesktop.
        /// </summary>
        [DllImport("GlobalHook.dll", EntryPoint = "GetWindowExeName", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int GetWindowExeName(IntPtr hWnd, StringBuilder lpszName, int maxSize);
        [DllImport("GlobalHook.dll", EntryPoint = "ExeFileFromExplorer", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool ExeFileFromExplorer(IntPtr hTop, int x, int y, StringBuilder exeFile, int maxSize);
        [DllImport("GlobalHook.dll", EntryPoint = "ExeFileFromDesktop", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool ExeFileFromDesktop(IntPtr hTop, int x, int y, StringBuilder target, int maxSize);
        [DllImport("GlobalHook.dll", EntryPoint = "GetLicense", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool GetLicense(string lis, StringBuilder res, int maxSize);

        /// <summary>
        /// Accessibility stubs in ieport.dll; each returns an int status and passes its results
        /// through out parameters, naming an element by an IAccessible plus a child id object.
        /// </summary>
        [DllImport("ieport.dll", EntryPoint = "AAElementFromPointStub")]
        public static extern int AAElementFromPointStub(IntPtr hWnd, int x, int y, int findMode,
                                                       [MarshalAs(UnmanagedType.Interface)] out Accessibility.IAccessible ppAcc, out object pChild,
                                                       out int pLeft, out int pTop, out int pWidth, out int pHeight);
        [DllImport("ieport.dll", EntryPoint = "AAElementGetIdStub")]
        static extern int AAElementGetIdStub(IntPtr hWnd,
                                            [MarshalAs(UnmanagedType.Interface)] Accessibility.IAccessible pParent,
                                            [MarshalAs(UnmanagedType.Interface)] Accessibility.IAccessible pAcc, object vChild, int calcIndex,
                                            out object pRole, [MarshalAs(UnmanagedType.BStr)] out string pAutoId,
                                            [MarshalAs(UnmanagedType.BStr)] out string pName, [MarshalAs(UnmanagedType.BStr)] out string pText, out int pIndex);
        [DllImport("ieport.dll", EntryPoint = "AAElementFindByIdStub")]
        static extern int AAElementFindByIdStub(IntPtr hWnd, Accessibility.IAccessible pParent, object vRole, [MarshalAs(UnmanagedType.BStr)] string sAutoId, [MarshalAs(UnmanagedType.BStr)] string sName, [MarshalAs(UnmanagedType.BStr)] string sText, int index,
                                                [MarshalAs(UnmanagedType.Interface)] out Accessibility.IAccessible ppAcc, out object pChild);

        [DllImport("ieport.dll", EntryPoint = "AAElementAreEqualStub")]
        static extern int AAElementAreEqualStub(IntPtr hWnd, [MarshalAs(UnmanagedType.Interface)] Accessibility.IAccessible pAcc1,
                                            object vChild1, [MarshalAs(UnmanagedType.Interface)] Accessibility.IAccessible pAcc2, object vChild2, out int pBEQ);

        [DllImport("ieport.dll", EntryPoint = "AAElementGetAllItemsStub")]
        static extern int AAElementGetAllItemsStub(IntPtr hWnd, [MarshalAs(UnmanagedType.Interface)] Accessibility.IAccessible pAcc, object vChild,
                                                    [MarshalAs(UnmanagedType.BStr)] out string items);
        [DllImport("ieport.dll", EntryPoint = "AAElementSelectItemsStub")]
        static extern int AAElementSelectItemsStub(IntPtr hWnd, [MarshalAs(UnmanagedType.Interface)] Accessibility.IAccessible pAcc, object vChild,
                                                    [MarshalAs(UnmanagedType.BStr)] string items, int iMode);

        private static User32.EnumWindowsCallBack callBackEnumChildWindows = new User32.EnumWindowsCallBack(EnumBestChildProc);
        /// <summary>
        /// Callback for EnumChildWindows, with lParam pointing to the probe POINT in unmanaged
        /// memory. A visible window that contains the point and is no wider and no taller than the
        /// current best replaces it, so the smallest enclosing window wins; on equal size, the one
        /// enumerated later wins. Example: with a best of 800x600, a 200x30 child under the point
        /// replaces it, but a 900x20 one does not because it is wider. Returning true keeps the
        /// enumeration going.
        /// </summary>
        static bool EnumBestChildProc(IntPtr hChild, IntPtr lParam)
        {
            if (User32.IsWindowVisible(hChild))
            {
                User32.POINT pt = (User32.POINT)Marshal.PtrToStructure(lParam, typeof(User32.POINT));
                User32.RECT r = new User32.RECT();
                User32.GetWindowRect(hChild, ref r);
                if (r.Contains(pt.x, pt.y) && r.Width <= _rectBest.Width && r.Height <= _rectBest.Height)
                {
                    _hWndBest = hChild;
                    _rectBest = r;
                }
            }
            return true;
        }
        /// <summary>
        /// Builds the accessibility path from iAcc upward, innermost first. The walk ends at an
        /// ancestor in another window, at one with role ROLE_SYSTEM_WINDOW, or when reading
        /// Parent throws.
        /// </summary>
        private static List<ControlDescription> GetControlAttrList(IntPtr hWnd, SystemAccessibleObject iAcc)
        {
            // items is innermost first: one entry per ancestor that identified an element, then a
            // final entry for the outermost identified element.
            List<ControlDescription> items = new List<ControlDescription>();

            // alive_parents holds iAcc and each ancestor that produced an entry; its last element
            // is the one the next ancestor must identify. An ancestor that yields no entry is
            // therefore skipped, and the following ancestor identifies the same element.
            List<SystemAccessibleObject> alive_parents = new List<SystemAccessibleObject>();
            alive_parents.Add(iAcc);
            {
                SystemAccessibleObject parent;
                for (SystemAccessibleObject cur = iAcc; cur != null; cur = parent)
                {
                    parent = null;
                    try
                    {
                        parent = cur.Parent;
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    if (parent == null || cur.Window != parent.Window || parent.RoleIndex == (uint)AccRoles.ROLE_SYSTEM_WINDOW)
                        break;
                    object role;
                    string autoId, name, text;
                    int index = 0;
                    // Identifies the last kept element relative to this ancestor with calcIndex 0;
                    // a non-empty automation id is enough to record it.
                    AAElementGetIdWrapper(hWnd, parent.IAccessible, alive_parents.Last().IAccessible, alive_parents.Last().ChildID, 0,
                        out role, out autoId, out name, out text, out index);
                    if (!string.IsNullOrEmpty(autoId))
                    {
                        ControlDescription tmp = new ControlDescription();
                        tmp.role = role;
                        tmp.autoId = autoId;
                        tmp.name = name;
                        tmp.text = text;
                        tmp.index = index;
                        items.Add(tmp);
                        alive_parents.Add(parent);
                    }
                    else if (!string.IsNullOrEmpty(parent.Name))
                    {
                        AAElementGetIdWrapper(hWnd, parent.IAccessible, alive_parents.Last().IAccessible, alive_parents.Last().ChildID, 1,
                                out role, out autoId, out name, out text, out index);
                        if (index >= 0)
                        {
                            ControlDescription tmp = new ControlDescription();
                            tmp.role = role;
                            tmp.autoId = autoId;
                            tmp.name = name;
                            tmp.text = text;
                            tmp.index = index;
                            items.Add(tmp);
                            alive_parents.Add(parent);
                        }
                    }
                }
            }
            if (alive_parents.Count > 0)
            {
                object role;
                string autoId, name, text;
                int index = 0;
                // The outermost kept element is identified with no parent; a negative index here
                // discards the whole path, and Selector then writes no ctrl part.
                AAElementGetIdWrapper(hWnd, null, alive_parents.Last().IAccessible, alive_parents.Last().ChildID, 1,
                        out role, out autoId, out name, out text, out index);
                if (index < 0)
                {
                    return new List<ControlDescription>();
                }
                ControlDescription tmp = new ControlDescription();
                tmp.role = role;
                tmp.autoId = autoId;
                tmp.name = name;
                tmp.text = text;
                tmp.index = index;
                items.Add(tmp);
            }
            return items;
        }
        /// <summary>
        /// Counts windows in hl whose client accessible object has exactly aaname as its name and
        /// returns false at the second match, so zero or one match gives true. A window whose
        /// accessible object cannot be read is passed over.
        /// </summary>
        private static bool IsUniqueAAName(List<IntPtr> hl, string aaname)
        {
            int nfound = 0;
            foreach (IntPtr h in hl)
            {
                try
                {
                    using (SystemAccessibleObject obj = SystemAccessibleObject.FromWindow(h, AccessibleObjectID.OBJID_CLIENT))
                    {
                        if (obj != null)
                        {
                            if (aaname == obj.Name)
                            {
                                if (++nfound > 1)
                                    return false;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Same count as IsUniqueAAName, compared against the UI Automation AutomationId of each
        /// window.
        /// </summary>
        private static bool IsUniqueCtrlName(List<IntPtr> hl, string ctrlname)
        {
            int nfound = 0;
            foreach (IntPtr h in hl)
            {
                try
                {
                    AutomationElement obj = AutomationElement.FromHandle(h);
                    if (ctrlname == obj.Current.AutomationId)
                    {
                        if (++nfound > 1)
                            return false;
                    }
                }
                catch (Exception)
                {
                }
            }
            return true;
        }
        /// <summary>
        /// Builds the window path from hWnd up to hWndMain, innermost first. Each step describes
        /// the last located window relative to the next GetParent ancestor. Its index is its
        /// position among that ancestor's direct children with the same class and title or, when it
        /// is not one of them, among those candidates followed by deeper matching descendants. A
        /// step whose index stays negative adds nothing, so that window is retried against the next
        /// ancestor up. Extra entries for outer windows follow the loop.
        /// </summary>
        private static List<WindowDescription> GetWindowAttrList(IntPtr hWndMain, IntPtr hWnd)
        {
            List<WindowDescription> items = new List<WindowDescription>();

            List<IntPtr> alive_parents = new List<IntPtr>();
            alive_parents.Add(hWnd);
            {
                IntPtr parent;
                for (IntPtr cur = hWnd; cur != IntPtr.Zero && cur != hWndMain; cur = parent)
                {
                    parent = User32.GetParent(cur);
                    if (parent != IntPtr.Zero)
                    {
                        // Only the picked window keeps its ctrlid; ancestors get 0, so Selector
                        // leaves ctrlid out for them.
                        WindowDescription window_item = new WindowDescription(alive_parents.Last(), alive_parents.Last() == hWndMain);
                        if (alive_parents.Last() != hWnd)
                            window_item.ctrlid = 0;
                        List<IntPtr> direct_descendants = FindChildren(parent, window_item.cls, window_item.title);
                        int index = direct_descendants.IndexOf(alive_parents.Last());
                        if (index < 0)
                        {
                            direct_descendants.AddRange(FindDescendants(parent, window_item.cls, window_item.title));
                            index = direct_descendants.IndexOf(alive_parents.Last());
                        }
                        // An aaname or ctrlname shared by two candidates cannot tell them apart,
                        // so it is cleared and Selector omits it, leaving the index to pick the
                        // window.
                        if (!string.IsNullOrEmpty(window_item.aaname) && !IsUniqueAAName(direct_descendants, window_item.aaname))
                        {
                            window_item.aaname = "";
                        }
                        if (!string.IsNullOrEmpty(window_item.ctrlname) && !IsUniqueCtrlName(direct_descendants, window_item.ctrlname))
                        {
                            window_item.ctrlname = "";
                        }
                        // The index is assigned even when negative; only a non-negative one adds
                        // the entry and advances alive_parents.
                        if ((window_item.index = index) >= 0)
                        {
                            items.Add(window_item);
                            alive_parents.Add(parent);
                        }
                    }
                }
            }
            if (alive_parents.Count > 0)
            {
                // The outer entries are the last located window and, when the walk stopped short
                // of hWndMain, hWndMain itself.
                List<IntPtr> extra_parents = new List<IntPtr>();
                extra_parents.Add(alive_parents.Last());
                if (alive_parents.Last() != hWndMain)
                {
                    Console.WriteLine("....not main");
                    extra_parents.Add(hWndMain);
                }
                AutomationElement mainElement = AutomationElement.FromHandle(hWndMain), parent_item;
                TreeWalker controlWalker = TreeWalker.ContentViewWalker;
                // The main window's UI Automation ancestors are climbed only when its parent there
                // is not the desktop root and it is not a direct child of the desktop window.
                // Their native handles are appended, stopping before the first one that is a
                // desktop child.
                if ((parent_item = controlWalker.GetParent(mainElement)) != null && parent_item != AutomationElement.RootElement)
                {
                    List<IntPtr> direct_descendants = FindChildren(User32.GetDesktopWindow(), "*", null);
                    if (direct_descendants.IndexOf(hWndMain) < 0)
                    {
                        while ((parent_item = controlWalker.GetParent(mainElement)) != null && parent_item != AutomationElement.RootElement)
                        {
                            if (direct_descendants.IndexOf((IntPtr)parent_item.Current.NativeWindowHandle) >= 0)
                                break;
                            extra_parents.Add((IntPtr)parent_item.Current.NativeWindowHandle);
                            mainElement = parent_item;
                        }
                    }
                }
                foreach (IntPtr hWnd2 in extra_parents)
                {
                    // Outer entries get no uniqueness check and always drop aaname.
                    WindowDescription window_item = new WindowDescription(hWnd2, true);
                    window_item.aaname = "";
                    items.Add(window_item);
                }
            }
            return items;
        }
        #endregion

        #region 构造函数、Dispose函数、析构函数
        /// <summary>
        /// Lists the direct children of hWnd, plus its enabled popup, that match a class and title
        /// pattern in which * stands for any run of characters and ? for any one character. For
        /// example, className Afx* becomes ^Afx.* . The regexes are anchored only at the start, so
        /// a pattern Edit also matches EditEx wherever a regex is used. An empty Name, or a Name of
        /// *, accepts any title. Class and title are read into 256-character buffers.
        /// </summary>
        public static List<IntPtr> FindChildren(IntPtr hWnd, string className, string Name)
        {
            List<IntPtr> items = new List<IntPtr>();
            string cls = "^" + Regex.Escape(className).Replace("\\*", ".*").Replace("\\?", ".");
            string title = string.IsNullOrEmpty(Name) ? null : "^" + Regex.Escape(Name).Replace("\\*", ".*").Replace("\\?", ".");

            // The enabled popup owned by hWnd is checked first and, if it matches, listed ahead of
            // the children. With no such popup GetWindow gives hWnd itself, which is not its own
            // child.
            IntPtr child = User32.GetWindow(hWnd, (int)GW.ENABLEDPOPUP);
            if (child != IntPtr.Zero && child != hWnd)
            {
                StringBuilder lpszClassName = new StringBuilder(256);
                User32.GetClassName(child, lpszClassName, 256);
                if (Regex.IsMatch(lpszClassName.ToString(), cls))
                {
                    StringBuilder lpszWindowName = new StringBuilder(256);
                    User32.GetWindowText(child, lpszWindowName, 256);
                    if (string.IsNullOrEmpty(title) || Regex.IsMatch(lpszWindowName.ToString(), title) || Name == "*")
                    {
                        items.Add(child);
                    }
                }
            }
            // Without * or ? in either string, FindWindowEx matches class and title exactly, each
            // call resuming after prev; a null WindowName matches any title.
            if ((className + Name).IndexOfAny(new char[] { '*', '?' }) == -1)
            {
                string WindowName = Name != null && Name.Length > 0 ? Name : null;
                IntPtr prev = IntPtr.Zero;
                while (true)
                {
                    IntPtr hChild = User32.FindWindowEx(hWnd, prev, className, WindowName);
                    if (hChild == IntPtr.Zero)
                        break;
                    items.Add(hChild);
                    prev = hChild;
                }
            }
            else
            {
                // This walks the direct children in z-order, topmost first.
                for (IntPtr next = User32.GetWindow(hWnd, (int)GW.CHILD); next != IntPtr.Zero; next = User32.GetWindow(next, (int)GW.HWNDNEXT))
                {
                    StringBuilder lpszClassName = new StringBuilder(256);
                    User32.GetClassName(next, lpszClassName, 256);
                    if (Regex.IsMatch(lpszClassName.ToString(), cls))
                    {
                        StringBuilder lpszWindowName = new StringBuilder(256);
                        User32.GetWindowText(next, lpszWindowName, 256);
                        if (string.IsNullOrEmpty(title) || Regex.IsMatch(lpszWindowName.ToString(), title) || Name == "*")
                        {
                            items.Add(next);
                        }
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Breadth-first walk over every window below hWnd, enabled popups included; for each
        /// window reached it adds that window's matching children through FindChildren. The direct
        /// children of hWnd itself are not listed here, only deeper levels, so GetWindowAttrList
        /// appends this result after FindChildren.
        /// </summary>
        public static List<IntPtr> FindDescendants(IntPtr hWnd, string className, string Name)
        {
            List<IntPtr> items = new List<IntPtr>();
            Queue<IntPtr> pending = new Queue<IntPtr>();

            pending.Enqueue(hWnd);
            while (pending.Any())
            {
                IntPtr parent = pending.Dequeue();
                // With no enabled popup, GetWindow gives the window itself, which is not queued again.
                IntPtr child = User32.GetWindow(parent, (int)GW.ENABLEDPOPUP);

                if (child != IntPtr.Zero && child != parent)
                {
                    items.AddRange(FindChildren(child, className, Name));
                    pending.Enqueue(child);
                }
                for (IntPtr next = User32.GetWindow(parent, (int)GW.CHILD); next != IntPtr.Zero; next = User32.GetWindow(next, (int)GW.HWNDNEXT))
                {
                    items.AddRange(FindChildren(next, className, Name));
                    pending.Enqueue(next);
                }
            }
            return items;
        }
        /// <summary>
        /// Probes the screen at (x, y). A non-zero start point that lies more than 3 pixels from
        /// (x, y) on either axis turns the pick into a drag region, and the same start point
        /// decides how far the target climbs toward its ancestors. Example: start (100,100) and end
        /// (102,150) give dy 50, so _regionRect spans (100,100)-(102,150), 2 wide and 50 high; end
        /// (102,102) leaves it empty.
        /// </summary>
        public DesktopObject(int x, int y, int iStartX = 0, int iStartY = 0)
        {
            # region # - 获取参数
            _X = x;
            _Y = y;
            _iStartX = iStartX;
            _iStartY = iStartY;
            _regionRect = System.Windows.Rect.Empty;
            if (_iStartX != 0 || _iStartY != 0)
            {
                if (Math.Abs(_X - _iStartX) > 3 || Math.Abs(_Y - _iStartY) > 3)       // 操作误差3个像素，避免左键弹起被认定为拖拽
                {
                    _regionRect = new Rect(new System.Windows.Point(Math.Min(_X, _iStartX), Math.Min(_Y, _iStartY)),
                                              new System.Windows.Point(Math.Max(_X, _iStartX), Math.Max(_Y, _iStartY)));
                }
            }

            User32.POINT pt = new User32.POINT(x, y);
            #endregion

            #region # - 获取目标元素基本信息
            // 计算探针中心向外发散查找的元素
            bool isEqual = true;
            // (-1,-1) selects the keyboard-focus window of the foreground window's GUI thread, or
            // the foreground window itself when no window has focus.
            if (x == -1 && y == -1)
            {
                var foreWnd = User32.GetForegroundWindow();
                int pid;
                User32.GUITHREADINFO guiInfo = new User32.GUITHREADINFO();
                guiInfo.cbSize = Marshal.SizeOf(guiInfo);
                User32.GetGUIThreadInfo(User32.GetWindowThreadProcessId(foreWnd, out pid), ref guiInfo);
                var target = guiInfo.hwndFocus;
                if (target == IntPtr.Zero)
                    target = foreWnd;
                _hWndBest = target;
            }
            else
            {
                // WindowFromPhysicalPoint gives a first candidate and seeds _rectBest with its
                // rectangle, so the enumeration below accepts only windows no larger than it.
                System.IntPtr outer = User32.WindowFromPhysicalPoint(pt.x, pt.y);
                _hWndBest = outer;
                User32.GetWindowRect(_hWndBest, ref _rectBest);

                // 枚举其父窗口的子窗口(响应技术探针下方 有控件层次相交情况的获取)
                System.IntPtr phwnd = Marshal.AllocHGlobal(Marshal.SizeOf(pt));
                try
                {
                    Marshal.StructureToPtr(pt, phwnd, true);
                    // EnumChildWindows visits every descendant of the top-level window, not only
                    // direct children, so a smaller overlapping window under the point can replace
                    // the one WindowFromPhysicalPoint returned.
                    User32.EnumChildWindows(User32.GetAncestor(outer, (int)GetAncestorFlags.GetRoot),
                                   new User32.EnumWindowsCallBack(EnumBestChildProc),
                                   phwnd);
                }
                finally
                {
                    Marshal.FreeHGlobal(phwnd);
                }
            }

            // If the chosen window's style has the 0x08000000 bit set, it is replaced by the
            // window owning the accessible object at the point.
            if ((User32.GetWindowLong(_hWndBest, (int)GWLType.GWL_STYLE) & 0x08000000L) == 0x08000000L)
            {
                _hWndBest = SystemAccessibleObject.FromPoint(pt.x, pt.y).Window;
            }
            _currentHandle = _hWndBest;

            // 获取当前探针探拾获取到的最外层窗口
            _mainWindowHandle = User32.GetAncestor(_currentHandle, (int)GetAncestorFlags.GetRootOwner);
            // 获取的最外层窗口不可见
            if (!User32.IsWindowVisible(_mainWindowHandle))
            {
                Console.WriteLine("Main window invisible,switch root.");
                _mainWindowHandle = User32.GetAncestor(_currentHandle, (int)GetAncestorFlags.GetRoot);
            }

            // winObj and clientObj are the frame and client-area accessible objects of the picked
            // window; the element the native helper finds at the point is compared against both.
            SystemAccessibleObject winObj = SystemAccessibleObject.FromWindow(_currentHandle, AccessibleObjectID.OBJID_WINDOW);
            SystemAccessibleObject clientObj = SystemAccessibleObject.FromWindow(_currentHandle, AccessibleObjectID.OBJID_CLIENT);
            Accessibility.IAccessible ppAcc = null;
            object pChild = null;
            int pLeft = 0, pTop = 0, pWidth = 0, pHeight = 0;
            AAElementFromPointWrapper(_currentHandle, pt.x, pt.y, (int)NAVRELATION.NAVCHILD, out ppAcc, out pChild, out pLeft, out pTop, out pWidth, out pHeight);
            SystemAccessibleObject curAcc = null;

            // ppAcc 发散查找得到的候选 AA元素
            // winObj 当前窗口的窗口AA元素
            // clientObj 当前窗口的客户区AA元素
            if (ppAcc != null)
            {
                try
                {
                    // A null child id becomes 0. An element equal to neither winObj nor clientObj
                    // lies inside the window and is kept as an accessible object.
                    curAcc = new SystemAccessibleObject(ppAcc, (int)(pChild ?? 0));
                    if (!curAcc.QuickEquals(winObj) && !curAcc.QuickEquals(clientObj))  // 探针拾取点处的AA元素既不是窗口元素，也不是客户区元素
                        isEqual = false;
                }
                catch (Exception)
                {
                    // When wrapping or comparing threw, the native comparison against the client
                    // object decides instead, and a result of 0 means they differ; with no
                    // clientObj, isEqual stays true.
                    if (clientObj != null)
                    {
                        int result = 0;
                        AAElementAreEqualWrapper(_currentHandle, ppAcc, pChild, clientObj.IAccessible, clientObj.ChildID, out result);
                        if (result == 0)
                            isEqual = false;
                    }
                }
            }

            if (!isEqual)
            {
                bool found = false;
                SystemAccessibleObject curParent = null;

                // Climbs from the element at the point toward the root and stops at the first
                // element whose box contains (iStartX, iStartY), at one with no parent, or where
                // Parent or Location throws. found becomes true only after at least one step up,
                // so it marks that _accObject is an ancestor and not the element first hit.
                for (; curAcc != null; curAcc = curParent)
                {
                    curParent = null;
                    try
                    {
                        curParent = curAcc.Parent;
                        if (curParent == null)
                            break;

                        if (curAcc.Location.Contains(iStartX, iStartY))
                            break;
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    found = true;
                }
                _accObject = curAcc;
                // 落点对象即为当前窗口的客户区时，不作为AA对象处理
                if (found && _accObject != null)
                {
                    try
                    {
                        // A fresh client object is compared; an ancestor equal to it, or a
                        // comparison that throws, drops the element and leaves the window handle
                        // as the target.
                        if (SystemAccessibleObject.FromWindow(_currentHandle, AccessibleObjectID.OBJID_CLIENT).QuickEquals(_accObject))
                        {
                            _accObject = null;
                        }
                    }
                    catch (Exception)
                    {
                        _accObject = null;
                    }
                }

                if (_accObject != null)
                {
                    try
                    {
                        // BoundingRectangleOfScreen reads this cached box instead of querying the
                        // element again.
                        _accLocation = _accObject.Location;
                    }
                    catch (Exception)
                    {
                        _accLocation = Rectangle.Empty;
                    }
                }
            }
            else        // 探针获取到正常的元素
            {
                // Climbs window parents from the picked window and stops at the first window whose
                // rectangle contains the start point, at _mainWindowHandle, or at a window with no
                // parent; the window where it stops becomes _currentHandle.
                _accObject = null;
                IntPtr cur = _currentHandle;
                IntPtr parent;
                for (; cur != IntPtr.Zero && cur != _mainWindowHandle; cur = parent)
                {
                    parent = User32.GetParent(cur);
                    if (parent == IntPtr.Zero)
                        break;
                    User32.RECT r = new User32.RECT();
                    User32.GetWindowRect(cur, ref r);
                    if (r.Contains(iStartX, iStartY))
                        break;
                }
                _currentHandle = cur;
            }
            #endregion

            #region # - 获取当前探针触发的主窗口所属进程名
            // The process name comes from the process owning the main window;
            // Process.GetProcessById throws ArgumentException when no process has that id.
            int pId = 0;
            User32.GetWindowThreadProcessId(_mainWindowHandle, out pId);
            _processName = Process.GetProcessById(pId).ProcessName;
            #endregion
        }

        /// <summary>
        /// Dispose pattern: an explicit Dispose releases _accObject and suppresses the finalizer,
        /// the finalizer path only marks the object disposed, and calls after the first do nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    if (_accObject != null)
                    {
                        _accObject.Dispose();
                    }
                    _accObject = null;
                }
                _isDisposed = true;
            }
        }
        ~DesktopObject()
        {
            Dispose(false);
        }

        #endregion

        #region # override -  CALL 函数
        /// <summary>
        /// When the server's DPI scale is not 100 percent, a desktop DPI notice is put into the
        /// message before the base record is built.
        /// </summary>
        public override bool BuildClickRecord(ref RecordMessage msg)
        {
            if (AppInBlackList())
            {
                return false;
            }
            if (DeputyServer.Instance._nCurrentDPIScale != 100)
            {
                msg.result["NotifyString"] = "desktop,DPINotCorrect";
            }
            return base.BuildClickRecord(ref msg);
        }

        public override bool BuildRightClickRecord(ref RecordMessage msg)
        {
            if (AppInBlackList())
            {
                return false;
            }

            return base.BuildRightClickRecord(ref msg);
        }
        private bool AppInBlackList()
        {
            return false;
        }
        #endregion

        #region # - 属性杆子
        /// <summary>
        /// One-level selector for the outermost window only: its UI Automation class name, its
        /// title when not empty, and the process name, under the key wnd.
        /// </summary>
        protected override JObject WindowSelector
        {
            get
            {
                JArray list = new JArray();
                JObject item = new JObject();

                AutomationElement mainElement = AutomationElement.FromHandle(_mainWindowHandle);
                string cls = mainElement.Current.ClassName;
                string title = mainElement.Current.Name;

                item["cls"] = cls;
                if (!string.IsNullOrEmpty(title))
                    item["title"] = title;
                item["app"] = _processName;
                list.Add(item);

                JObject obj = new JObject();
                obj["wnd"] = list;
                return obj;
            }
        }
        /// <summary>
        /// An integer role is shown by its AccRoles name when the enum defines it, else as its
        /// number; any other role is cast to string, so a null role gives null and a non-string
        /// throws InvalidCastException.
        /// </summary>
        private static string Role2String(object role)
        {
            if (role is int)
            {
                if (Enum.IsDefined(typeof(AccRoles), (int)role))
                {
                    return Enum.GetName(typeof(AccRoles), (AccRoles)role);
                }
                return role.ToString();
            }
            return (string)role;
        }
        /// <summary>
        /// Combines the window path with the control path, which is added only when an accessible
        /// element is the target. Both builders return innermost first, so each list is read
        /// backward to emit outermost first, and the first emitted window carries the process name.
        /// Example: a window path [edit, dialog, main] becomes wnd [main with app, dialog, edit].
        /// Index 0 and ctrlid 0 are never written.
        /// </summary>
        protected override JObject Selector
        {
            get
            {
                // 窗口层级探拾对象
                List<JObject> _wnd_items = new List<JObject>();
                // 控件层级探拾对象
                List<JObject> _ctrl_items = new List<JObject>();

                List<WindowDescription> wnd_items = GetWindowAttrList(_mainWindowHandle, _currentHandle);
                for (int i = wnd_items.Count - 1; i >= 0; --i)
                {
                    WindowDescription item = wnd_items[i];
                    JObject jo = new JObject();
                    if (i == wnd_items.Count - 1)
                    {
                        jo["app"] = _processName;
                    }
                    if (!string.IsNullOrEmpty(item.cls))
                    {
                        jo["cls"] = item.cls;
                    }
                    if (!string.IsNullOrEmpty(item.title))
                    {
                        jo["title"] = item.title;
                    }
                    if (!string.IsNullOrEmpty(item.ctrlname))
                    {
                        jo["ctrlname"] = item.ctrlname;
                    }
                    if (item.ctrlid > 0)
                    {
                        jo["ctrlid"] = item.ctrlid;
                    }
                    if (!string.IsNullOrEmpty(item.aaname))
                    {
                        jo["aaname"] = item.aaname;
                    }
                    if (item.index > 0)
                    {
                        jo["idx"] = item.index;
                    }
                    _wnd_items.Add(jo);
                }

                // 控件层级探拾对象（AA元素）
                if (_accObject != null)
                {

                    // The control path is located starting from the picked window handle in
                    // _currentHandle.
                    List<ControlDescription> ctrl_items = GetControlAttrList(_currentHandle, _accObject);
                    for (int i = ctrl_items.Count - 1; i >= 0; --i)
                    {
                        JObject jo = new JObject();
                        ControlDescription item = ctrl_items[i];
                        jo["role"] = Role2String(item.role);
                        if (!string.IsNullOrEmpty(item.autoId))
                        {
                            jo["aid"] = item.autoId;
                        }
                        if (!string.IsNullOrEmpty(item.name))
                        {
                            jo["name"] = Common.Encode(item.name);
                        }
                        if (item.index > 0)
                        {
                            jo["idx"] = item.index;
                        }
                        _ctrl_items.Add(jo);
                    }
                }

                // 返回对象
                JObject ret = new JObject();
                JArray __wnd_items = new JArray();
                for (int i = 0; i < _wnd_items.Count; ++i)
                {
                    __wnd_items.Add(_wnd_items[i]);
                }
                ret["wnd"] = __wnd_items;

                if (_ctrl_items.Count > 0)
                {
                    JArray __ctrl_items = new JArray();
                    for (int i = 0; i < _ctrl_items.Count; ++i)
                    {
                        __ctrl_items.Add(_ctrl_items[i]);
                    }
                    ret["ctrl"] = __ctrl_items;
                }
                Console.WriteLine(ret);
                return ret;
            }
        }
        /// <summary>
        /// Lists the choices of a list-like target and returns null when none are found or any step
        /// throws. An accessible target asks the native helper for a JSON array, and a string of
        /// two characters or fewer, such as [], is skipped. A window target goes through UI
        /// Automation: first list items anywhere under an element with the expand-collapse pattern;
        /// if there are none, the children of the element itself when it is a list, or of a parent
        /// list, or of the list inside a parent combo box.
        /// </summary>
        protected override JArray Items
        {
            get
            {
                try
                {
                    JArray na = new JArray();
                    if (_accObject != null)
                    {
                        string items = null;
                        AAElementGetAllItemsWrapper(_currentHandle, _accObject.IAccessible, _accObject.ChildID, out items);
                        if (!string.IsNullOrEmpty(items) && items.Length > 2)
                        {
                            na = JArray.Parse(items);
                        }
                    }
                    else
                    {
                        AutomationElement mainElement = AutomationElement.FromHandle(_currentHandle);
                        PropertyCondition combobox1Condition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem);
                        object objPattern;
                        if (mainElement.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out objPattern))
                        {
                            ((ExpandCollapsePattern)objPattern).Expand();
                            ((ExpandCollapsePattern)objPattern).Collapse();
                            AutomationElementCollection ListItems = mainElement.FindAll(TreeScope.Subtree, combobox1Condition);
                            for (int j = 0; j < ListItems.Count; ++j)
                            {
                                Console.WriteLine(ListItems[j].Current.Name + "," + ListItems[j].Current.ControlType.Id);
                                na.Add(ListItems[j].Current.Name);
                            }
                        }
                        if (na.Count == 0)
                        {
                            // 最后的尝试：从列表本身或其父元素（列表、组合框）中获取列表项
                            // 我们只考虑了Combox一级菜单，未考虑多级菜单
                            AutomationElement parent = TreeWalker.ControlViewWalker.GetParent(mainElement);
                            if (mainElement.Current.ControlType == ControlType.List)
                            {
                                AutomationElementCollection ListItems = mainElement.FindAll(TreeScope.Children, combobox1Condition);
                                for (int j = 0; j < ListItems.Count; ++j)
                                {
                                    Console.WriteLine(ListItems[j].Current.Name);
                                    na.Add(ListItems[j].Current.Name);
                                }
                            }
                            else if (parent != null)
                            {
                                if (parent.Current.ControlType == ControlType.List || parent.Current.ControlType == ControlType.ComboBox)
                                {
                                    AutomationElement treeWalkerListItem = parent;
                                    if (parent.Current.ControlType == ControlType.ComboBox)
                                    {
                                        // For a combo box parent the first child List is searched;
                                        // FindFirst returns null when there is none, and the
                                        // exception that follows makes Items return null.
                                        treeWalkerListItem = parent.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List));
                                    }
                                    AutomationElementCollection ListItems = treeWalkerListItem.FindAll(TreeScope.Children, combobox1Condition);
                                    for (int j = 0; j < ListItems.Count; ++j)
                                    {
                                        Console.WriteLine(ListItems[j].Current.Name);
                                        na.Add(ListItems[j].Current.Name);
                                    }
                                }
                            }
                        }
                    }
                    if (na.Count > 0)
                        return na;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
                return null;
            }
        }
        /// <summary>
        /// Offset of the pick point from the target's box. Example: _X 500 and _Y 300 with the box
        /// at left 420, top 280 give x 80, y 20.
        /// </summary>
        protected override JObject Point
        {
            get
            {
                JObject ret = new JObject();
                Rect rect = BoundingRectangleOfScreen;
                double x = _X - rect.Left;
                double y = _Y - rect.Top;
                ret["x"] = x;
                ret["y"] = y;
                return ret;
            }
        }
        /// <summary>
        /// Without a drag region the result is the whole target box at offset 0,0. With one, the
        /// region is given relative to the box: region (100,100)-(102,150) over a box at left 90,
        /// top 80 gives x 10, y 20, width 2, height 50. The int casts drop fractional parts.
        /// </summary>
        protected override JObject Rect
        {
            get
            {
                Rect rect = BoundingRectangleOfScreen;
                int x = 0, y = 0, width = (int)rect.Width, height = (int)rect.Height;
                if (_regionRect != System.Windows.Rect.Empty)
                {
                    x = (int)_regionRect.Left - (int)rect.Left;
                    y = (int)_regionRect.Top - (int)rect.Top;
                    width = (int)_regionRect.Width;
                    height = (int)_regionRect.Height;
                }
                return new JObject()
                {
                    ["x"] = x,
                    ["y"] = y,
                    ["width"] = width,
                    ["height"] = height
                };
            }
        }
        /// <summary>
        /// Text of the target: an accessible element's Value; otherwise the window's UI Automation
        /// value, then its whole document text, then its name. Any exception yields an empty
        /// string.
        /// </summary>
        protected override string Content
        {
            get
            {
                try
                {
                    if (_accObject != null)
                    {
                        return _accObject.Value;
                    }
                    else
                    {
                        AutomationElement uiElement = AutomationElement.FromHandle(_currentHandle);
                        object objPattern = null;
                        if (uiElement.TryGetCurrentPattern(ValuePattern.Pattern, out objPattern))
                        {
                            return ((ValuePattern)objPattern).Current.Value;
                        }
                        else if (uiElement.TryGetCurrentPattern(TextPattern.Pattern, out objPattern))
                        {
                            // A maxLength of -1 asks the text range for all of its text with no
                            // length limit.
                            return ((TextPattern)objPattern).DocumentRange.GetText(-1);
                        }
                        else
                        {
                            return uiElement.Current.Name;
                        }

                    }
                }
                catch (ArgumentNullException ex)
                {
                    Console.WriteLine(ex.Message);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                return "";
            }

        }

        /// <summary>
        /// An accessible target uses the box cached in the constructor, which is empty if reading
        /// it failed then; a window target reads the current rectangle of _currentHandle.
        /// </summary>
        public override Rect BoundingRectangleOfScreen
        {
            get
            {
                if (_accObject != null)
                {
                    try
                    {
                        System.Drawing.Rectangle r = _accLocation;
                        return new Rect(r.Left, r.Top, r.Width, r.Height);
                    }
                    catch (Exception)
                    { }
                }
                User32.RECT r2 = new User32.RECT();
                User32.GetWindowRect(_currentHandle, ref r2);
                return new Rect(r2.left, r2.top, r2.Width, r2.Height);
            }
        }
        public override int X
        {
            get
            {
                return _X;
            }
        }
        public override int Y
        {
            get
            {
                return _Y;
            }
        }
        public override Rect SelectedRegion
        {
            get
            {
                return _regionRect;
            }
        }

        /// <summary>
        /// For explorer, a CabinetWClass window or a Progman or WorkerW window asks GlobalHook.dll
        /// for a path using the pick point, and explorer.exe is used when that gives nothing. Any
        /// other process gives the path written by GetProcessFilePath for the process that owns the
        /// main window.
        /// </summary>
        public override string ApplicationPath
        {
            get
            {
                string classname = AutomationElement.FromHandle(_mainWindowHandle).Current.ClassName;
                string path = "";
                if (_processName == "explorer")
                {
                    if (classname == "CabinetWClass")
                    {
                        StringBuilder exeFile = new StringBuilder(256);
                        ExeFileFromExplorer(_mainWindowHandle, _X, _Y, exeFile, 256);
                        path = exeFile.ToString();
                    }
                    if (classname == "Progman" || classname == "WorkerW")
                    {
                        StringBuilder exeFile = new StringBuilder(256);
                        ExeFileFromDesktop(_mainWindowHandle, _X, _Y, exeFile, 256);
                        path = exeFile.ToString();
                    }
                    if (string.IsNullOrEmpty(path))
                    {
                        path = "explorer.exe";
                    }
                }
                else
                {
                    int pid;
                    User32.GetWindowThreadProcessId(_mainWindowHandle, out pid);
                    StringBuilder exePath = new StringBuilder();
                    using (Process process = Process.GetProcessById(pid))
                        GetProcessFilePath(process.Handle, exePath);
                    path = exePath.ToString();
                }
                return path;
            }
        }

        /// <summary>
        /// Screen rectangle of the outermost window, as left, top, width and height.
        /// </summary>
        public override Rect WindowRegion
        {
            get
            {
                User32.RECT r = new User32.RECT();
                User32.GetWindowRect(_mainWindowHandle, ref r);
                return new Rect(r.left, r.top, r.right - r.left, r.bottom - r.top);
            }
        }
        public override IntPtr WindowHandle
        {
            get
            {
                return _mainWindowHandle;
            }
        }
        #endregion


        /// <summary>
        /// Each wrapper forwards its arguments unchanged to the matching ieport.dll stub and
        /// returns the stub's status; the callers in this class read the out values and not that
        /// status.
        /// </summary>
        int AAElementFromPointWrapper(IntPtr hWnd, int x, int y, int findMode, out Accessibility.IAccessible ppAcc, out object pChild, out int pLeft, out int pTop, out int pWidth, out int pHeight)
        {
            return AAElementFromPointStub(hWnd, x, y, findMode, out ppAcc, out pChild, out pLeft, out pTop, out pWidth, out pHeight);
        }
        static int AAElementGetIdWrapper(IntPtr hWnd, Accessibility.IAccessible pParent, Accessibility.IAccessible pAcc, object vChild, int calcIndex, out object pRole, out string pAutoId, out string pName, out string pText, out int pIndex)
        {
            return AAElementGetIdStub(hWnd, pParent, pAcc, vChild, calcIndex, out pRole, out pAutoId, out pName, out pText, out pIndex);
        }

        internal static int AAElementFindByIdWrapper(IntPtr hWnd, Accessibility.IAccessible pParent, object vRole, string sAutoId, string sName, string sText, int index, out Accessibility.IAccessible ppAcc, out object pChild)
        {
            return AAElementFindByIdStub(hWnd, pParent, vRole, sAutoId, sName, sText, index, out ppAcc, out pChild);
        }

        static int AAElementAreEqualWrapper(IntPtr hWnd, Accessibility.IAccessible pAcc1, object vChild1, Accessibility.IAccessible pAcc2, object vChild2, out int pBEQ)
        {
            return AAElementAreEqualStub(hWnd, pAcc1, vChild1, pAcc2, vChild2, out pBEQ);
        }

        static int AAElementGetAllItemsWrapper(IntPtr hWnd, Accessibility.IAccessible pAcc, object vChild, out string items)
        {
            return AAElementGetAllItemsStub(hWnd, pAcc, vChild, out items);
        }
        static int AAElementSelectItemsWrapper(IntPtr hWnd, Accessibility.IAccessible pAcc, object vChild, string items, int iMode)
        {
            return AAElementSelectItemsStub(hWnd, pAcc, vChild, items, iMode);
        }
    }
}
