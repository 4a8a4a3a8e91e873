using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Accessibility;
using mshtml;
using SHDocVw;

namespace UIRobotCore
{
    /// <summary>oleacc OBJID_* values.</summary>
    public enum AccessibleObjectID : uint
    {
        OBJID_WINDOW = 0x00000000,
        OBJID_CLIENT = 0xFFFFFFFC,
    }

    /// <summary>
    /// An MSAA object: an IAccessible and the child id within it (0 for the object itself).
    /// </summary>
    public class SystemAccessibleObject : IDisposable
    {
        private static readonly Guid IID_IAccessible = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
        private static readonly Guid IID_IWebBrowserApp = new Guid("0002DF05-0000-0000-C000-000000000046");
        private static readonly Guid IID_IWebBrowser2 = new Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E");

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int x;
            public int y;
        }

        [DllImport("oleacc.dll")]
        private static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint dwObjectID, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);

        [DllImport("oleacc.dll")]
        private static extern int AccessibleObjectFromPoint(POINT ptScreen, out IAccessible ppacc, out object pvarChild);

        [DllImport("oleacc.dll")]
        private static extern int WindowFromAccessibleObject(IAccessible pacc, out IntPtr phwnd);

        /// <summary>The browser behind an IE document window, as its IWebBrowserApp service gives it.</summary>
        [ComImport, Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        public interface IWebBrowser2
        {
            void GoBack();
            void GoForward();
            void Refresh();
            void Stop();
            object Document { get; }
            string LocationName { get; }
            string LocationURL { get; }
            bool Busy { get; }
            void Quit();
            void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
            tagREADYSTATE ReadyState { get; }
        }

        public SystemAccessibleObject(IAccessible iacc, int childID)
        {
            if (iacc == null) throw new ArgumentNullException(nameof(iacc));
            IAccessible = iacc;
            ChildID = childID;
        }

        public IAccessible IAccessible { get; }

        public int ChildID { get; }

        public static SystemAccessibleObject FromWindow(IntPtr window, AccessibleObjectID objectID)
        {
            Guid iid = IID_IAccessible;
            object obj;
            Marshal.ThrowExceptionForHR(AccessibleObjectFromWindow(window, (uint)objectID, ref iid, out obj));
            return new SystemAccessibleObject((IAccessible)obj, 0);
        }

        public static SystemAccessibleObject FromPoint(int x, int y)
        {
            IAccessible acc;
            object child;
            Marshal.ThrowExceptionForHR(AccessibleObjectFromPoint(new POINT { x = x, y = y }, out acc, out child));
            return new SystemAccessibleObject(acc, child is int id ? id : 0);
        }

        /// <summary>The accessible object that IE keeps for an HTML element.</summary>
        public static SystemAccessibleObject FromHtmlElement(IHTMLElement element)
        {
            Guid service = IID_IAccessible, iid = IID_IAccessible;
            object acc;
            ((IServiceProvider)element).QueryService(ref service, ref iid, out acc);
            return new SystemAccessibleObject((IAccessible)acc, 0);
        }

        /// <summary>
        /// A frame window's document. A cross-domain frame denies its document property, so then
        /// the document is taken from the browser that the frame window's service provider gives.
        /// </summary>
        public static IHTMLDocument2 GetDocumentFromWindow(IHTMLWindow2 window)
        {
            if (window == null) return null;
            try
            {
                return window.document;
            }
            catch (COMException) { }
            catch (UnauthorizedAccessException) { }
            Guid service = IID_IWebBrowserApp, iid = IID_IWebBrowser2;
            object browser;
            ((IServiceProvider)window).QueryService(ref service, ref iid, out browser);
            return ((IWebBrowser2)browser).Document as IHTMLDocument2;
        }

        public string Name => IAccessible.get_accName(ChildID);

        public string Value => IAccessible.get_accValue(ChildID);

        public int RoleIndex => IAccessible.get_accRole(ChildID) is int role ? role : 0;

        public Rectangle Location
        {
            get
            {
                int left, top, width, height;
                IAccessible.accLocation(out left, out top, out width, out height, ChildID);
                return new Rectangle(left, top, width, height);
            }
        }

        /// <summary>A child element's parent is its container; a whole object asks for accParent.</summary>
        public SystemAccessibleObject Parent
        {
            get
            {
                if (ChildID != 0) return new SystemAccessibleObject(IAccessible, 0);
                var parent = IAccessible.accParent as IAccessible;
                return parent == null ? null : new SystemAccessibleObject(parent, 0);
            }
        }

        public IntPtr Window
        {
            get
            {
                IntPtr hwnd;
                return WindowFromAccessibleObject(IAccessible, out hwnd) < 0 ? IntPtr.Zero : hwnd;
            }
        }

        /// <summary>
        /// Whether the two stand for the same element, without a deep walk. oleacc hands out a new
        /// proxy for each call, so besides the same object, the same child id, window, role and
        /// location mean the same element.
        /// </summary>
        public bool QuickEquals(SystemAccessibleObject other)
        {
            if (other == null || ChildID != other.ChildID) return false;
            return ReferenceEquals(IAccessible, other.IAccessible)
                || (Window == other.Window && RoleIndex == other.RoleIndex && Location == other.Location);
        }

        /// <summary>
        /// Nothing is released here: a child and its parent share one COM object, which the
        /// garbage collector releases when neither is used.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
