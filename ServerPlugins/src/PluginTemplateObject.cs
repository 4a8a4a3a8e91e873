using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>
    /// A recorded target in a plug-in module's window: like BrowserIEObject, but the element under
    /// the cursor, its selector, rectangle, items and value come from the module.
    /// </summary>
    class PluginTemplateObject : RecordObject
    {
        /// <summary>The module window the recording last entered.</summary>
        public static int _hBrowserHandle = 0;

        private readonly PluginModule _module;
        private readonly int _X;
        private readonly int _Y;
        private readonly Rect _regionRect;
        private readonly IntPtr _currentHandle;
        private readonly IntPtr _mainWindowHandle;
        private readonly string _customId;

        public PluginTemplateObject(PluginModule module, int x, int y, int iStartX, int iStartY)
        {
            _module = module;
            _X = x;
            _Y = y;
            _regionRect = System.Windows.Rect.Empty;
            // As in BrowserIEObject: a start point of (0,0) is no drag, and a drag of 3 pixels or
            // less on both axes is a click.
            if ((iStartX != 0 || iStartY != 0) && (Math.Abs(x - iStartX) > 3 || Math.Abs(y - iStartY) > 3))
            {
                _regionRect = new Rect(new System.Windows.Point(Math.Min(x, iStartX), Math.Min(y, iStartY)), new System.Windows.Point(Math.Max(x, iStartX), Math.Max(y, iStartY)));
            }
            _currentHandle = User32.WindowFromPhysicalPoint(x, y);
            _mainWindowHandle = User32.GetAncestor(_currentHandle, (int)GetAncestorFlags.GetRoot);
            _customId = _module.ElementCacheIdFromPoint(_currentHandle, x, y, iStartX, iStartY);
        }

        public override bool BuildRightClickRecord(ref RecordMessage msg)
        {
            return false;
        }

        protected override JObject WindowSelector
        {
            get
            {
                int dwProcessId;
                User32.GetWindowThreadProcessId(_mainWindowHandle, out dwProcessId);
                var currentElem = System.Windows.Automation.AutomationElement.FromHandle(_mainWindowHandle);
                JObject jobj = new JObject();
                jobj["cls"] = currentElem.Current.ClassName;
                jobj["title"] = currentElem.Current.Name;
                jobj["app"] = Process.GetProcessById(dwProcessId).ProcessName;
                return new JObject { { "wnd", new JArray { jobj } } };
            }
        }

        /// <summary>
        /// The module's selector for the element; without one, the window selector, with the
        /// child window under the cursor as a second level.
        /// </summary>
        protected override JObject Selector
        {
            get
            {
                JObject sel = ParseObject(_module.GetElementSelector(_currentHandle, _customId));
                if (sel != null)
                    return sel;
                sel = WindowSelector;
                if (_currentHandle != _mainWindowHandle)
                {
                    StringBuilder name = new StringBuilder(256);
                    User32.GetClassName(_currentHandle, name, 256);
                    ((JArray)sel["wnd"]).Add(new JObject { { "cls", name.ToString() } });
                }
                return sel;
            }
        }

        protected override JArray Items
        {
            get
            {
                JObject items = ParseObject(_module.GetElementItems(_currentHandle, _customId));
                return items == null ? null : items["items"] as JArray;
            }
        }

        /// <summary>The cursor relative to the element's top-left corner.</summary>
        protected override JObject Point
        {
            get
            {
                Rect rc = BoundingRectangleOfScreen;
                return new JObject { { "x", _X - (int)rc.Left }, { "y", _Y - (int)rc.Top } };
            }
        }

        /// <summary>The dragged box relative to the element, or the whole element at (0,0).</summary>
        protected override JObject Rect
        {
            get
            {
                Rect rc = BoundingRectangleOfScreen;
                if (_regionRect != System.Windows.Rect.Empty)
                {
                    return new JObject { { "x", (int)_regionRect.Left - (int)rc.Left }, { "y", (int)_regionRect.Top - (int)rc.Top },
                        { "width", (int)_regionRect.Width }, { "height", (int)_regionRect.Height } };
                }
                return new JObject { { "x", 0 }, { "y", 0 }, { "width", (int)rc.Width }, { "height", (int)rc.Height } };
            }
        }

        protected override string Content
        {
            get
            {
                JObject value = ParseObject(_module.GetElementValue(_currentHandle, _customId));
                return value == null ? null : (string)value["value"];
            }
        }

        /// <summary>The element's rectangle from the module, else the window under the cursor.</summary>
        public override Rect BoundingRectangleOfScreen
        {
            get
            {
                JObject rect = ParseObject(_module.GetRectangleFromElem(_currentHandle, _customId));
                if (rect != null)
                    return new Rect((int)rect["x"], (int)rect["y"], (int)rect["width"], (int)rect["height"]);
                User32.RECT rc = new User32.RECT();
                User32.GetWindowRect(_currentHandle, ref rc);
                return new Rect(rc.left, rc.top, rc.Width, rc.Height);
            }
        }

        public override int X { get { return _X; } }
        public override int Y { get { return _Y; } }
        public override Rect SelectedRegion { get { return _regionRect; } }

        public override string ApplicationPath
        {
            get
            {
                int dwProcessId;
                User32.GetWindowThreadProcessId(_mainWindowHandle, out dwProcessId);
                var applicationFilePath = new StringBuilder();
                GetProcessFilePath(Process.GetProcessById(dwProcessId).Handle, applicationFilePath);
                return applicationFilePath.ToString();
            }
        }

        public override Rect WindowRegion
        {
            get
            {
                User32.RECT rc = new User32.RECT();
                User32.GetWindowRect(_mainWindowHandle, ref rc);
                return new Rect(rc.left, rc.top, rc.Width, rc.Height);
            }
        }

        public override IntPtr WindowHandle { get { return _mainWindowHandle; } }

        /// <summary>A module reply as a JSON object; null when it is empty or not an object.</summary>
        private static JObject ParseObject(string json)
        {
            if (string.IsNullOrEmpty(json))
                return null;
            try
            {
                return JObject.Parse(json);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
