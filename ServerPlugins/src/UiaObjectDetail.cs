/*
 * Holds identifying fields for a native window and for a UI element, each with a ToString that
 * renders them as text. The WindowDescription constructor reads the class name and title through
 * User32 and asks the accessibility layer for a name. For WinForms windows it collapses the class
 * name to a wildcard and records the UI Automation id, since such classes repeat. The constructor
 * leaves index at 0.
 */
using System;
using System.Text;
using System.Windows.Automation;

namespace ServerPlugins
{
    struct WindowDescription
    {
        public string cls;
        public string title;
        public string aaname;
        public string ctrlname;
        public int ctrlid;
        public int index;

        /// <summary>
        /// Example: class Edit, title Name, index 2 gives Edit:title=Name,index=2.
        /// </summary>
        public override string ToString() {
            StringBuilder sb = new StringBuilder(cls);
            sb.Append(":title=");
            sb.Append(title);
            sb.Append(",index=");
            sb.Append(index);
            return sb.ToString();
        }

        /// <summary>
        /// isTop false marks a child window, and only then are the automation id and dialog control
        /// id read; the 256-char buffers cut longer class names and titles.
        /// </summary>
        public WindowDescription(IntPtr hWnd, bool isTop) {
            StringBuilder sbClsName = new StringBuilder(256);
            User32.GetClassName(hWnd, sbClsName, 256);
            cls = sbClsName.ToString();

            StringBuilder sbCaption = new StringBuilder(256);
            User32.GetWindowText(hWnd, sbCaption, 256);
            title = sbCaption.ToString();
            aaname = "";
            // Accessibility failures are swallowed, leaving aaname empty and the title as read; a
            // client with the text role has its title cleared.
            try {
                using (SystemAccessibleObject accessibleObject = SystemAccessibleObject.FromWindow(hWnd, AccessibleObjectID.OBJID_CLIENT)) {
                    if (accessibleObject != null) {
                        if (accessibleObject.RoleIndex == (uint)AccRoles.ROLE_SYSTEM_TEXT) {
                            title = "";
                        }
                        aaname = accessibleObject.Name;
                    }
                }
            } catch (Exception) { }

            // There may be lots of child elements that have a same WindowsForms10 class name,
            // So we can't identify a windows control with the window handle (by FindWindowEx).
            // Here we get the WindowsForms10 window's control name.
            ctrlname = "";
            if (cls.IndexOf("windowsforms", StringComparison.OrdinalIgnoreCase) > -1) {
                // The case-insensitive match guarantees at least 12 characters; e.g.
                // WindowsForms10.EDIT.app.0.1 becomes WindowsForms*.
                cls = cls.Substring(0, 12) + "*";
                if (isTop == false) {
                    AutomationElement element = AutomationElement.FromHandle(hWnd);
                    ctrlname = element.Current.AutomationId;
                }
            }

            ctrlid = 0;
            if (isTop == false) {
                ctrlid = User32.GetDlgCtrlID(hWnd);
                // Control ids of 10000 or more are reset to 0, so they are not recorded.
                if (ctrlid >= 10000) {
                    ctrlid = 0;
                }
            }

            index = 0;
        }
    }

    struct ControlDescription
    {
        public object role;
        public string autoId;
        public string name;
        public string text;
        public int index;

        public override string ToString() {
            // role must box an AccRoles value or its underlying integer type to be unboxed here;
            // the output reads role name, then :autoId=, ;name= and ;index= with their values.
            StringBuilder sb = new StringBuilder(Enum.GetName(typeof(AccRoles), (AccRoles)role));
            sb.Append(":autoId=");
            sb.Append(autoId);
            sb.Append(";name=");
            sb.Append(name);
            sb.Append(";index=");
            sb.Append(index);
            return sb.ToString();
        }
    }
}
