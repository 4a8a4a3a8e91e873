/*
 * Records and drives elements of Internet Explorer pages through a native library, with each
 * element known by a cache id string that the library hands back. The constructor turns a screen
 * point into a window handle, its root window and a cache id, and every instance property then
 * queries the library with that handle and id, parsing the JSON text it returns. When a reply is
 * empty or cannot be parsed, properties fall back to window-level data or null. The static
 * handlers resolve JSON selectors to cache ids, step into frames, and run a script embedded in the
 * assembly inside the page on a separate STA thread. Their results go into msg.result.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
	/// <summary>
	/// Recording object for one element under a screen point in an embedded browser window,
	/// optionally with a dragged region.
	/// </summary>
	class BrowserIEObject : RecordObject
	{
		/// <summary>
		/// Screen point of the click; Point and Rect express it relative to the element's bounding
		/// box.
		/// </summary>
		private int _X;
		private int _Y;
		/// <summary>
		/// Start point of a drag; both zero means no drag was given.
		/// </summary>
		private int _iStartX;
		private int _iStartY;
		/// <summary>
		/// Dragged region in screen coordinates, or Rect.Empty when there was no drag or it was too
		/// small.
		/// </summary>
		private System.Windows.Rect _regionRect;
		/// <summary>
		/// Window under the point; it is passed to every native call made by the instance
		/// properties.
		/// </summary>
		private IntPtr _currentHandle;
		/// <summary>
		/// Root ancestor of _currentHandle, used for the window selector, the process lookup and
		/// WindowRegion.
		/// </summary>
		private IntPtr _mainWindowHandle;
		/// <summary>
		/// Cache id from the native library, fixed at construction and reused by every element
		/// query.
		/// </summary>
		private string _customId;

		/// <summary>
		/// String results are marshaled as BSTR, and most of them are JSON text that the callers
		/// parse.
		/// </summary>
		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public static extern string ElementRectFromPoint(IntPtr hWnd, int x, int y);

		/// <summary>
		/// Takes both the click point and the drag start, so the id it returns can reflect the
		/// dragged region.
		/// </summary>
		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		static extern string ElementCacheIdFromPoint(
			IntPtr hWnd,
			int x,
			int y,
			int x0,
			int y0);

		/// <summary>
		/// Resolves a serialized selector to a cache id, and an empty result means no match; the
		/// static handlers start from this.
		/// </summary>
		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		static extern string ElementCacheIdFromSelector(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szSelector);
		
		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		static extern string GetElementSelector(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId);

		/// <summary>
		/// Returns the parent's cache id, or an empty string at the top, which ends the upward tag
		/// walks.
		/// </summary>
		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		static extern string GetElementParentId(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId);

		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		static extern string GetElementItems(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId);

		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		extern static string GetElementSelectedItems(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId,
			int iMode);

		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		extern static string GetElementTextInfo(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId,
			[MarshalAs(UnmanagedType.BStr)]string sText,
			int iRule,
			int iOcc);

		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		extern static string GetElementValue(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId);

		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		extern static string GetElementChildren(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId);

		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		static extern string GetRectangleFromElem(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId);

		/// <summary>
		/// Returns JSON whose "attr" field holds the value; the table walks read the "tag"
		/// attribute this way.
		/// </summary>
		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		static extern string GetElementAttribute(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId,
			[MarshalAs(UnmanagedType.BStr)]string attrName);

		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern void ClickElement(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId,
			bool bAsync);

		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern void SetElementChecked(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId,
			bool bChecked,
			bool bAsync);

		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern void SetElementFocus(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string szCacheId);

		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern void SetElementSelectedItems(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId,
			[MarshalAs(UnmanagedType.BStr)]string szItemText,
			int iMode);

		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern void SetElementValue(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId,
			[MarshalAs(UnmanagedType.BStr)]string value,
			bool bAppend);

		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		static extern void SetElementAttribute(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId,
			[MarshalAs(UnmanagedType.BStr)]string attrName,
			[MarshalAs(UnmanagedType.BStr)]string attrValue);

		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		static extern string GetElementCss(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId,
			[MarshalAs(UnmanagedType.BStr)]string cssName);

		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		static extern string InjectAndRunJs(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId,
			[MarshalAs(UnmanagedType.BStr)]string jsCode,
			[MarshalAs(UnmanagedType.BStr)]string input);

		/// <summary>
		/// Returns JSON whose "frames" array lists frame indexes leading from the top document down
		/// to the element's document.
		/// </summary>
		[DllImport("IEPort.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		static extern string GetElementDocumentInfo(
			IntPtr hWnd,
			[MarshalAs(UnmanagedType.BStr)]string szCacheId);


		/// <summary>
		/// Builds all state up front, so every later property reads the element found at
		/// construction time.
		/// </summary>
		public BrowserIEObject(int x, int y, int iStartX = 0, int iStartY = 0)
		{
			_X = x;
			_Y = y;
			_iStartX = iStartX;
			_iStartY = iStartY;
			_regionRect = System.Windows.Rect.Empty;
			if (_iStartX != 0 || _iStartY != 0)
			{
				// A drag only counts when it moves more than 3 pixels on either axis. Start
				// (100,100) and end (110,105) give a region from (100,100) to (110,105), 10 wide
				// and 5 high, while (100,100) to (102,101) leaves it empty.
				if (Math.Abs(_X - _iStartX) > 3 || Math.Abs(_Y - _iStartY) > 3)
				{
					_regionRect = new Rect(
					new System.Windows.Point(Math.Min(_X, _iStartX), Math.Min(_Y, _iStartY)),
					new System.Windows.Point(Math.Max(_X, _iStartX), Math.Max(_Y, _iStartY))
					);
				}
			}
			// Uses the physical-pixel point, so the handle matches the raw coordinates passed in.
			_currentHandle = User32.WindowFromPhysicalPoint(x, y);
			_mainWindowHandle = User32.GetAncestor(_currentHandle, (int)GetAncestorFlags.GetRoot);
			// Computed once here; if the page changes later, the id may no longer point at the
			// same element.
			_customId = BrowserIEObject.ElementCacheIdFromPoint(_currentHandle, x, y, _iStartX, _iStartY);
		}

		/// <summary>
		/// Right-click records are not produced for this element type.
		/// </summary>
		public override bool BuildRightClickRecord(ref RecordMessage msg)
		{
			return false;
		}
		/// <summary>
		/// Builds {"wnd":[{cls,title,app}]} for the root window, taking class and title from UI
		/// Automation and app from the owning process name.
		/// </summary>
		protected override JObject WindowSelector
		{
			get
			{
				JArray wnd = new JArray();
				JObject jobj = new JObject();
				int dwProcessId;
				User32.GetWindowThreadProcessId(_mainWindowHandle, out dwProcessId);
				var currentElem = System.Windows.Automation.AutomationElement.FromHandle(_mainWindowHandle);
				jobj["cls"] = currentElem.Current.ClassName;
				jobj["title"] = currentElem.Current.Name;
				jobj["app"] = Process.GetProcessById(dwProcessId).ProcessName;
				wnd.Add(jobj);

				return new JObject { { "wnd", wnd } };
			}
		}

		/// <summary>
		/// Prefers the native selector for the cached element and falls back to the window path.
		/// When the point's window is a child, an "Internet Explorer_Server" step is appended, so
		/// the fallback targets the browser pane rather than the frame window.
		/// </summary>
		protected override JObject Selector
		{
			get
			{
				//优先使用dwCacheId
				string retVal = BrowserIEObject.GetElementSelector(_currentHandle, _customId);
				if (!string.IsNullOrEmpty(retVal))
				{
					try
					{
						return JObject.Parse(retVal);
					}
					catch (Exception)
					{
					}
				}
				JObject sel = WindowSelector;
				if (_currentHandle != _mainWindowHandle)
				{
					// browserObj
					JObject jobj = new JObject();
					jobj["cls"] = "Internet Explorer_Server";
					((JArray)sel["wnd"]).Add(jobj);
				}
				return sel;
			}
		}
		/// <summary>
		/// Returns the "items" array from the native reply, or null when the reply is empty, is not
		/// JSON, or its "items" is not an array.
		/// </summary>
		protected override JArray Items
		{
			get
			{
				string retVal = BrowserIEObject.GetElementItems(_currentHandle, _customId);
				if (!string.IsNullOrEmpty(retVal))
				{
					try
					{
						return (JArray)JObject.Parse(retVal)["items"];
					}
					catch (Exception)
					{
					}
				}
				return null;
			}
		}
		/// <summary>
		/// Click point relative to the element's top-left corner: with _X=500 and a left edge of
		/// 480, x is 20.
		/// </summary>
		protected override JObject Point
		{
			get
			{
				JObject jobj = new JObject();
				Rect rc = BoundingRectangleOfScreen;
				jobj["x"] = _X - (int)rc.Left;
				jobj["y"] = _Y - (int)rc.Top;
				return jobj;
			}
		}
		/// <summary>
		/// Without a region this is the whole element at offset (0,0). With a region from (500,300)
		/// to (560,320) on an element at (480,290), it is x=20, y=10, width 60, height 20.
		/// </summary>
		protected override JObject Rect
		{
			get
			{
				// Each read calls the native library again, so Point and Rect may see different
				// boxes if the page moves between reads.
				Rect rc = BoundingRectangleOfScreen;
				int iLeft = 0;
				int iTop = 0;
				int iWidth = (int)rc.Width;
				int iHeight = (int)rc.Height;
				if (_regionRect != System.Windows.Rect.Empty)
				{
					iLeft = (int)_regionRect.Left - (int)rc.Left;
					iTop = (int)_regionRect.Top - (int)rc.Top;
					iWidth = (int)_regionRect.Width;
					iHeight = (int)_regionRect.Height;
				}
				return new JObject { { "x", iLeft }, { "y", iTop }
					, { "width", iWidth }, { "height", iHeight } };
			}
		}

		/// <summary>
		/// Returns the "value" field of the native reply, or null when the reply is empty or
		/// unparsable.
		/// </summary>
		protected override string Content
		{
			get
			{
				string retVal = BrowserIEObject.GetElementValue(_currentHandle, _customId);
				if (!string.IsNullOrEmpty(retVal))
				{
					try
					{
						return (string)JObject.Parse(retVal)["value"];
					}
					catch (Exception)
					{
					}
				}
				return null;
			}
		}
		/// <summary>
		/// Element box in screen coordinates from the native JSON x, y, width and height; on an
		/// empty or bad reply it falls back to the rectangle of the window under the point.
		/// </summary>
		public override Rect BoundingRectangleOfScreen
		{
			get
			{
				string retVal = BrowserIEObject.GetRectangleFromElem(_currentHandle, _customId);
				if (!string.IsNullOrEmpty(retVal))
				{
					try
					{
						JObject rect = JObject.Parse(retVal);
						return new Rect((int)rect["x"], (int)rect["y"], (int)rect["width"], (int)rect["height"]);
					}
					catch (Exception)
					{
					}
				}
				User32.RECT rc = new User32.RECT();
				User32.GetWindowRect(_currentHandle, ref rc);
				return new System.Windows.Rect(rc.left, rc.top, rc.Width, rc.Height);
			}
		}
		public override int X { get { return _X; } }
		public override int Y { get { return _Y; } }
		public override System.Windows.Rect SelectedRegion { get { return _regionRect; } }

		/// <summary>
		/// Full file path of the process that owns the root window, filled into a StringBuilder by
		/// GetProcessFilePath; the Process object is disposed once the path is read.
		/// </summary>
		public override string ApplicationPath
		{
			get
			{
				int dwProcessId;
				User32.GetWindowThreadProcessId(_mainWindowHandle, out dwProcessId);
				//浏览器客户端的文件名
				var applicationFilePath = new System.Text.StringBuilder();
				using (Process process = Process.GetProcessById(dwProcessId))
					GetProcessFilePath(process.Handle, applicationFilePath);
				return applicationFilePath.ToString();
			}
		}
		/// <summary>
		/// Screen rectangle of the root window, with width and height taken from right minus left
		/// and bottom minus top.
		/// </summary>
		public override Rect WindowRegion
		{
			get
			{
				User32.RECT rc = new User32.RECT();
				User32.GetWindowRect(_mainWindowHandle, ref rc);
				return new Rect(rc.left, rc.top, rc.right - rc.left, rc.bottom - rc.top);
			}
		}
		public override IntPtr WindowHandle { get { return _mainWindowHandle; } }


		/// <summary>
		/// Asks the page script for an extraction pattern from two sample elements. Both samples
		/// are resolved in the window matched from sample1, and the frame path comes from sample1's
		/// document, so both are assumed to share it. Returns false with Status 1001 or 1002 when a
		/// sample is not found, and with 1007 when the script gives no parsable result.
		/// </summary>
		public static bool OnFindExtractPattern(ref RecordMessage msg, JObject sample1, JObject sample2)
		{
			IntPtr handle = DeputyServer.MatchBrowserWindow(sample1);
			string jsonStr1 = JsonConvert.SerializeObject(sample1);
			string jsonStr2 = JsonConvert.SerializeObject(sample2);
			string customId1 = ElementCacheIdFromSelector(handle, jsonStr1);
			if (string.IsNullOrEmpty(customId1))
			{
				msg.result["Status"] = 1001;//error.//找不到对象
				return false;
			}
			string customId2 = ElementCacheIdFromSelector(handle, jsonStr2);
			if (string.IsNullOrEmpty(customId2))
			{
				msg.result["Status"] = 1002;//error.//找不到对象
				return false;
			}
			JArray frames = new JArray();
			// A missing or empty frames array leaves the path empty, so the script runs in the top
			// document.
			string retVal = GetElementDocumentInfo(handle, customId1);
			if (!string.IsNullOrEmpty(retVal))
			{
				JObject docInfo = JObject.Parse(retVal);
				if (docInfo["frames"].Type == JTokenType.Array)
				{
					frames = (JArray)docInfo["frames"];
				}
			}
			string parentId1 = GetElementParentId(handle, customId1);
			string parentId2 = GetElementParentId(handle, customId2);

			JObject objResult = null;
			// mshtml COM objects need an STA thread. Join blocks until the thread ends, so
			// objResult is fully set before it is read below.
			Thread thrdGraber = new Thread(new ThreadStart(() =>
			{
				mshtml.IHTMLDocument2 doc = GetHtmlDocument((int)handle);
				//找iframe document.
				foreach(JToken index in frames)
				{
					object i = (int)index;
					doc = SystemAccessibleObject.GetDocumentFromWindow((mshtml.IHTMLWindow2)doc.frames.item(ref i));
				}
				//2.注入JS脚本， 
				IDispatch scriptEngine = (IDispatch)doc.Script;
				var names = new string[1];
				names[0] = "OnFindExtractPattern";
				var dispIDs = new int[1];
				Guid guid = System.Guid.Empty;
				System.Int32 hresult = 0;
				bool bNative = false;
				try
				{
					// An exception from the name lookup is taken to mean the function is not yet
					// defined, and only then is the embedded script injected, so repeated calls do
					// not re-run it.
					hresult = scriptEngine.GetIDsOfNames(ref guid, names, 1, 2048, dispIDs);
				}
				catch (System.Exception ex_)
				{
					bNative = true;
				}
				if (bNative)
				{
					try
					{
						((mshtml.IHTMLWindow2)doc.Script).execScript(_scriptOnDataScrapPort, "JScript");
					}
					catch (System.Exception ex_)
					{
						Console.WriteLine(ex_);
					}
				}
				//3.用脚本取值
				try
				{
					object script = doc.Script;
					// Late-bound call into the page script, which must return a JSON string; any
					// failure leaves objResult null.
					object result = script.GetType().InvokeMember("OnFindExtractPattern",
						System.Reflection.BindingFlags.InvokeMethod, null, script, new object[] { customId1, customId2 });
					Console.WriteLine(result);
					objResult = JObject.Parse((string)result);
				}
				catch (Exception ex)
				{
					Console.WriteLine("js execute error." + ex.Message);
				}
			}));
			thrdGraber.SetApartmentState(ApartmentState.STA);
			thrdGraber.Start();
			thrdGraber.Join();
			if (objResult != null)
			{
				// retCode 1 means success: the selector of the returned root element and the item
				// selector are reported. Any other code still returns true, copying the script's
				// status when it has one.
				if (1 == (int)objResult["retCode"])
				{
					string rootCustomId = (string)objResult["rootCustomId"];
					JObject valExt = new JObject();
					valExt["itemSelector"] = objResult["itemSelector"];
					msg.result["Selector"] = JObject.Parse(GetElementSelector(handle, rootCustomId));
					msg.result["Ext"] = valExt;
					msg.result["Status"] = 0;//success.
				}
				else
				{
					if (objResult["status"] != null)
						msg.result["Status"] = (int)objResult["status"];
				}
				return true;
			}
			msg.result["Status"] = 1007;// javascript executed error
			return false;
		}

		/// <summary>
		/// Resolves an element and reports the selector of its nearest TABLE ancestor. Ext is set
		/// to an empty object first, so it is present on every path. Returns true whenever the
		/// element is found, even when no table is found, but Status is set only on success.
		/// </summary>
		public static bool OnGetHtmlTableInfo(ref RecordMessage msg, JObject tableElement)
		{
			IntPtr handle = DeputyServer.MatchBrowserWindow(tableElement);
			string jsonStr = JsonConvert.SerializeObject(tableElement);
			string customId = ElementCacheIdFromSelector(handle, jsonStr);
			JObject valExt = new JObject();
			msg.result["Ext"] = valExt;
            if (!string.IsNullOrEmpty(customId))
			{
				JObject subSelector = (JObject)(tableElement["html"]);
				if (subSelector != null)
				{
					string tagName = (string)subSelector["tagName"];
					if (!string.IsNullOrEmpty(tagName))
					{
						tagName = tagName.ToUpper();
						// The walk starts from the tag named in the selector, not from a lookup of
						// the element. "td" becomes TD, and the parents TR, TBODY and then TABLE
						// are accepted one by one, with customId ending on the table.
						while (tagName != "TABLE")
						{
							string _customId = GetElementParentId(handle, customId);
							if (string.IsNullOrEmpty(_customId))
								break;
							string _retVal = GetElementAttribute(handle, _customId, "tag");
							try
							{
								tagName = ((string)JObject.Parse(_retVal)["attr"]).ToUpper();
							}
							catch (Exception)
							{
								break;
							}
							//过滤掉BODY.
							if (tagName == "BODY" || tagName == "HTML")
								break;
							customId = _customId;
						}
						if (tagName == "TABLE")
						{
							msg.result["Selector"] = JObject.Parse(GetElementSelector(handle, customId));
							msg.result["Status"] = 0; //success.
						}
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// 读取表格或其它格式网页表格的数据。
		/// </summary>
		public static bool OnExtractDataByPattern(ref RecordMessage msg, JObject Root, int ExtractTable, JArray Columns)
		{
			IntPtr handle = DeputyServer.MatchBrowserWindow(Root);
			string jsonStr = JsonConvert.SerializeObject(Root);
			string customId = ElementCacheIdFromSelector(handle, jsonStr);
			if (!string.IsNullOrEmpty(customId))
			{
				if (0 != ExtractTable)
				{
					JObject subSelector = (JObject)(Root["html"]);
					if (subSelector != null)
					{
						string tagName = (string)subSelector["tagName"];
						if (!string.IsNullOrEmpty(tagName))
						{
							tagName = tagName.ToUpper();
							while (tagName != "TABLE")
							{
								string _customId = GetElementParentId(handle, customId);
								if (string.IsNullOrEmpty(_customId))
									break;
								string _retVal = GetElementAttribute(handle, _customId, "tag");
								try
								{
									tagName = ((string)JObject.Parse(_retVal)["attr"]).ToUpper();
								}
								catch (Exception)
								{
									break;
								}
								// Unlike the table lookup above, this walk stops only at BODY.
								if (tagName == "BODY")
									break;
								customId = _customId;
							}
						}
					}
				}
				JArray frames = new JArray();
                // 搜索iframe
                string retVal = GetElementDocumentInfo(handle, customId);
				if (!string.IsNullOrEmpty(retVal))
				{
					JObject docInfo = JObject.Parse(retVal);
					if (docInfo["frames"].Type == JTokenType.Array)
					{
						frames = (JArray)docInfo["frames"];
					}
				}
				Console.WriteLine(retVal);
				JObject objResult = null;
				Thread thrdGraber = new Thread(new ThreadStart(() =>
				{
					mshtml.IHTMLDocument2 doc = GetHtmlDocument((int)handle);
					//2.找frame document.
					try
					{
						foreach (JToken index in frames)
						{
							object i = (int)index;
							doc = SystemAccessibleObject.GetDocumentFromWindow((mshtml.IHTMLWindow2)doc.frames.item(ref i));
						}
					}
					catch (Exception)
					{
					}
					//3.注入JS脚本， 
					IDispatch scriptEngine = (IDispatch)doc.Script;
					var names = new string[1];
					names[0] = "OnExtractDataByPattern";
					var dispIDs = new int[1];
					Guid guid = System.Guid.Empty;
					System.Int32 hresult = 0;
					bool bNative = false;
					try
					{
						hresult = scriptEngine.GetIDsOfNames(ref guid, names, 1, 2048, dispIDs);
					}
					catch (System.Exception ex_)
					{
						bNative = true;
					}
					if (bNative)
					{
						try
						{
							((mshtml.IHTMLWindow2)doc.Script).execScript(_scriptOnDataScrapPort, "JScript");
						}
						catch (System.Exception ex_)
						{
							Console.WriteLine(ex_);
						}
					}
					//4.用脚本取值
					try
					{
						object script = doc.Script;
						object result = script.GetType().InvokeMember("OnExtractDataByPattern",
							System.Reflection.BindingFlags.InvokeMethod, null, script, new object[] { customId, ExtractTable, JsonConvert.SerializeObject(Columns) });
						Console.WriteLine(result);
						objResult = JObject.Parse((string)result);
					}
					catch (Exception ex)
					{
						Console.WriteLine("js execute error." + ex.Message);
					}
				}));
				thrdGraber.SetApartmentState(ApartmentState.STA);
				thrdGraber.Start();
				thrdGraber.Join();
				if (objResult != null)
				{
					if (1 == (int)objResult["retCode"])
					{
						JObject valExt = new JObject();
						valExt["data"] = objResult["data"];
						// Echoes the caller's Root selector, not the widened table element.
						msg.result["Selector"] = Root;//out
						msg.result["Ext"] = valExt;
						msg.result["Status"] = 0;//success.
						return true;
					}
				}
			}
			return false;
		}
		#region misc libraries.
		//script
		static string LoadEmbedScript(string fileName)
		{
			var asm = System.Reflection.Assembly.GetExecutingAssembly();
			string resourceName = string.Format("ServerPlugins.scripts.{0}", fileName);
			using (var stream = asm.GetManifestResourceStream(resourceName))
			{
				if (stream == null)
				{
					throw new ArgumentException("fileName");
				}
				using (System.IO.TextReader tr = new System.IO.StreamReader(stream))
				{
					return tr.ReadToEnd();
				}
			}
		}

		public static int _hBrowserHandle = 0;
		/// <summary>
		/// Loaded once during type initialization and shared by both script handlers. A missing
		/// resource throws here, so the type fails to initialize and none of its members can be
		/// used.
		/// </summary>
		private static string _scriptOnDataScrapPort = LoadEmbedScript("OnDataScrapPort.js");
		/// <summary>
		/// 通过IHTMLDocument2接口对象读取网页元素
		/// </summary>
		static mshtml.IHTMLDocument2 GetHtmlDocument(int hwnd)
		{
			object res = new object();
			int systemObject = 0;
			Guid guid;
			guid = Guid.Empty;
			int msg = User32.RegisterWindowMessage("WM_HTML_GETOBJECT");
			Oleacc.ObjectFromLresult(User32.SendMessage(hwnd, msg, 0, ref systemObject), ref guid, 0, ref res);
			return (mshtml.IHTMLDocument2)res;
		}

		#endregion
	}
}
