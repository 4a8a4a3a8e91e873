/*
 * Drives Internet Explorer from outside its process. It walks top-level windows in z-order to find
 * frames of class IEFrame owned by a process named iexplore, then reaches each page's IWebBrowser2
 * object through UI Automation and COM service queries. Most page operations call GetActiveTab,
 * which returns the browser of the first such frame, and throw when there is none. GoURL and
 * WaitPage poll ReadyState and Busy every 250 ms against one deadline measured from entry, and
 * they check NativeMethods.IsStop between polls so that a stop request ends them early.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SHDocVw;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;

namespace WebBrowserPlugin
{
    class IExplorerControl
    {
        /// <summary>
        /// Goes from an IE frame handle to its page. UI Automation finds the first subtree element
        /// of class Internet Explorer_Server, and its accessible object is queried as
        /// IServiceProvider for the IHTMLWindow2. That window is queried again for the IWebBrowser2
        /// service. Any failure in the chain, including no such child (which makes documentElement
        /// null), is caught, written to the console and turned into null, so callers see either a
        /// browser or null.
        /// </summary>
        public static SystemAccessibleObject.IWebBrowser2 GetWebBrowserFromHandle(IntPtr hwnd)
        {
            try {
                AutomationElement browserElement = AutomationElement.FromHandle(hwnd);
                AutomationElement documentElement = browserElement.FindFirst(TreeScope.Subtree, new PropertyCondition(AutomationElement.ClassNameProperty, "Internet Explorer_Server"));

                SystemAccessibleObject sao = SystemAccessibleObject.FromWindow((IntPtr)documentElement.Current.NativeWindowHandle, AccessibleObjectID.OBJID_WINDOW);
                IServiceProvider serviceProvider = sao.IAccessible as IServiceProvider;
                // The same IID is passed as both the service id and the interface id requested
                // from the accessible object's service provider.
                Guid IID_IHTMLWindow2 = typeof(mshtml.IHTMLWindow2).GUID;
                object ppvObject;
                serviceProvider.QueryService(ref IID_IHTMLWindow2, ref IID_IHTMLWindow2, out ppvObject);
                mshtml.IHTMLWindow2 win = (mshtml.IHTMLWindow2)ppvObject;

                Object webBrowser2;
                IServiceProvider serviceProvider2 = win as IServiceProvider;
                // A second service query, on the window, with IWebBrowserApp as the service and
                // IWebBrowser2 as the interface, yields the browser control that hosts the
                // document.
                serviceProvider2.QueryService(ref HtmlElementHelper.IID_IWebBrowserApp, ref HtmlElementHelper.IID_IWebBrowser2, out webBrowser2);
                SystemAccessibleObject.IWebBrowser2 Browser = (SystemAccessibleObject.IWebBrowser2)webBrowser2;
                return Browser;
            } catch (Exception e) {
                Console.WriteLine(e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Returns the browser of the first IEFrame window, in top-to-bottom z-order, whose process
        /// is named iexplore. It returns at that first match even when the browser lookup gives
        /// null, and it returns null when no such window exists.
        /// </summary>
        public static SystemAccessibleObject.IWebBrowser2 GetActiveTab()
        {
            for (IntPtr hWndTemp = NativeMethods.GetTopWindow(IntPtr.Zero); hWndTemp != IntPtr.Zero; hWndTemp = NativeMethods.GetWindow(hWndTemp, NativeMethods.GetWindowCmds.GW_HWNDNEXT)) {
                // The buffer capacity is passed as 512, so GetClassName truncates longer names
                // instead of writing past the buffer.
                StringBuilder className = new StringBuilder(512);
                NativeMethods.GetClassName(hWndTemp, className, 512);
                if (className.ToString() == "IEFrame") {
                    int pid = 0;
                    NativeMethods.GetWindowThreadProcessId(hWndTemp, ref pid);
                    // GetProcessById throws if the owning process has exited since the window was
                    // seen, and nothing here catches that exception.
                    Process p = Process.GetProcessById(pid);
                    // ProcessName carries no extension, so only processes whose image name is
                    // iexplore match; other windows using the IEFrame class are skipped.
                    if (p.ProcessName == "iexplore") {
                        SystemAccessibleObject.IWebBrowser2 browser = GetWebBrowserFromHandle(hWndTemp);
                        return browser;
                    }
                }
            }
            return null;
        }

        public static bool Bind(int iTimeout, string option)
        {
            return true;
        }

        /// <summary>
        /// Finds a tab whose URL or title matches content by selecting tabs one after another. For
        /// each IE frame it takes the first Tab control, invokes each tab item in turn and compares
        /// the browser the frame then exposes. It returns true on the first match, and false when
        /// nothing matches or a stop is requested; the last tab invoked stays selected.
        /// </summary>
        public static bool SwitchTab(string type, string content, string option)
        {
            // The type is checked before any window work, so an unsupported type fails at once.
            if (type != "url" && type != "title")
                throw new Exception("Not supported type");

            // Find all iexplore's window
            List<IntPtr> ieHwndList = new List<IntPtr>();
            // This is the same z-order walk as GetActiveTab, but it collects every matching frame
            // instead of stopping at the first.
            for (IntPtr hWndTemp = NativeMethods.GetTopWindow(IntPtr.Zero); hWndTemp != IntPtr.Zero; hWndTemp = NativeMethods.GetWindow(hWndTemp, NativeMethods.GetWindowCmds.GW_HWNDNEXT)) {
                StringBuilder className = new StringBuilder(512);
                NativeMethods.GetClassName(hWndTemp, className, 512);
                if (className.ToString() == "IEFrame") {
                    int pid = 0;
                    NativeMethods.GetWindowThreadProcessId(hWndTemp, ref pid);
                    Process p = Process.GetProcessById(pid);
                    if (p.ProcessName == "iexplore") {
                        ieHwndList.Add(hWndTemp);
                    }
                }
            }

            // Throws only when no IE frame exists at all; frames without a tab control or without
            // invokable tabs just lead to a false return.
            if (ieHwndList.Count == 0)
                throw new Exception("no IE window active");

            foreach (var hwnd in ieHwndList) {
                AutomationElement window = AutomationElement.FromHandle(hwnd);
                if (window != null) {
                    AutomationElement ae_tab = window.FindFirst(TreeScope.Descendants,
                                                        new System.Windows.Automation.PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Tab));
                    if (ae_tab != null) {
                        // Only direct children of the tab control are treated as tab items.
                        AutomationElementCollection tabItems = ae_tab.FindAll(TreeScope.Children, System.Windows.Automation.Condition.TrueCondition);
                        if (tabItems != null) {
                            foreach (AutomationElement tabItem in tabItems) {
                                string tabName = tabItem.Current.Name;
                                // Matching on the name suffix means any tab whose name ends with
                                // (Ctrl+T) is passed over too.
                                if (tabName != null && tabName.EndsWith("(Ctrl+T)")) {
                                    // New ie tab, ignore
                                } else {
                                    object oTab = null;
                                    // Items without InvokePattern cannot be selected this way;
                                    // they are only logged and the search moves on.
                                    if (tabItem.TryGetCurrentPattern(System.Windows.Automation.InvokePattern.Pattern, out oTab)) {
                                        // Each tab gets up to 24 attempts, each an invoke followed
                                        // by a 150 ms sleep, so an unreadable tab costs about 24 ×
                                        // 150 = 3600 ms before the next tab.
                                        int iTryCount = 24;
                                        while (iTryCount > 0) {
                                            ((System.Windows.Automation.InvokePattern)oTab).Invoke();
                                            System.Threading.Thread.Sleep(150);

                                            // The browser is re-read from the frame handle after
                                            // each invoke, so the comparison uses whatever page
                                            // GetWebBrowserFromHandle finds under the frame once
                                            // the tab has switched.
                                            SystemAccessibleObject.IWebBrowser2 browser = GetWebBrowserFromHandle(hwnd);
                                            if (browser != null) {
                                                UdpLog.log("Get browser: " + browser.LocationURL);
                                                bool t = false;
                                                if (type == "url")
                                                    t = WebBrowser.StringHelper.SimpleMatch(browser.LocationURL, content);
                                                if (type == "title") {
                                                    // For titles, document.title is preferred, and
                                                    // LocationName is the fallback when the document is
                                                    // not an HTML document.
                                                    string name = browser.LocationName;
                                                    if(browser.Document is mshtml.IHTMLDocument2 doc2)
                                                        name = doc2.title;
                                                    t = WebBrowser.StringHelper.SimpleMatch(name, content);
                                                    NativeMethods.OutputDebugString(string.Format("SimpleMatch({0}, {1}) {2}", name, content, t));
                                                }
                                                if (t) return true;
                                                // Once any browser was read, the tab counts as
                                                // checked whether or not it matched; retries happen
                                                // only when the interface could not be obtained.
                                                break;
                                            } else {
                                                UdpLog.log("Can not get WebBrowser interface, try again!");
                                            }

                                            // IsStop is checked inside the retry loop, after each
                                            // tab and after each window, so a stop request ends
                                            // the search within about one 150 ms sleep.
                                            if (NativeMethods.IsStop()) // Stop by quit executing
                                                return false;
                                            --iTryCount;
                                        }
                                    } else {
                                        UdpLog.log("Tab (" + tabName + ") has no invoke pattern");
                                    }

                                    if (NativeMethods.IsStop()) // Stop by quit executing
                                        return false;
                                }
                            }
                        }
                    }
                }

                if (NativeMethods.IsStop()) // Stop by quit executing
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Starts Internet Explorer on url. option is JSON: sStartArgs is appended to the command
        /// line, and sBrowserPath (a folder holding iexplore.exe, or the executable itself)
        /// replaces the plain iexplore.exe file name. If starting the process throws, it creates an
        /// InternetExplorer COM object and navigates that instead. It returns false only when the
        /// fallback fails with a COMException; other fallback exceptions propagate.
        /// </summary>
        public static bool Create(int iTimeOut, string url, string option)
        {
            DateTime bt = DateTime.Now;
            bool bSuccess = false;

            string param = "";
            // Each field is parsed in its own try block, so invalid JSON or a missing key leaves
            // that field empty: Value returns null, Trim throws, and the empty catch absorbs it.
            try {
                JObject jo = JObject.Parse(option);
                param = jo.Value<string>("sStartArgs");
                param = param.Trim();
            } catch (Exception) {
            }

            string browser_path = "";
            try {
                JObject jo = JObject.Parse(option);
                browser_path = jo.Value<string>("sBrowserPath");
                browser_path = browser_path.Trim();
            } catch (Exception) {
            }

            try {
                Process p = new Process();
                p.StartInfo.FileName = "iexplore.exe";
                if (!string.IsNullOrEmpty(browser_path)) {
                    // A directory is tried first; if it lacks iexplore.exe, the default name is
                    // kept rather than failing. For a folder X the file name becomes
                    // X\iexplore.exe.
                    if (Directory.Exists(browser_path)) {
                        string exe_path = browser_path + "\\iexplore.exe";
                        if (File.Exists(exe_path))
                            p.StartInfo.FileName = exe_path;
                    } else if (File.Exists(browser_path)) {
                        p.StartInfo.FileName = browser_path;
                    }
                }
                // The URL is quoted, so a URL or file path with spaces stays one argument.
                p.StartInfo.Arguments = string.IsNullOrEmpty(url) ? "" : "\"" + url + "\"";
                // Start arguments follow the quoted URL: url a with sStartArgs -x gives the
                // argument line "a" -x.
                if (!string.IsNullOrEmpty(param)) {
                    p.StartInfo.Arguments += " " + param;
                }
                p.Start();
                // Success is reported as soon as Start returns plus a 600 ms pause, not when a
                // page has loaded.
                Thread.Sleep(600);
                bSuccess = true;
            } catch (Exception) {
            }

            if (!bSuccess) {
                try {
                    // The fallback opens a new visible instance and navigates it with
                    // navBrowserBar into the _self frame; an empty url becomes about:blank.
                    InternetExplorer ie = new InternetExplorerClass();
                    ie.Visible = true;
                    object navUrl;
                    if (string.IsNullOrEmpty(url))
                        navUrl = "about:blank";
                    else
                        navUrl = url;
                    object navBrowserBar = BrowserNavConstants.navBrowserBar;
                    object targetFrameName = "_self";
                    object missing1 = Type.Missing;
                    object missing2 = Type.Missing;
                    ie.Navigate2(ref navUrl, ref navBrowserBar, ref targetFrameName, ref missing1, ref missing2);
                    bSuccess = true;
                } catch (COMException) {
                    // Not installed
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Quit acts on the browser of the first IE frame in z-order, as found by GetActiveTab.
        /// </summary>
        public static void Close(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null)
                browser.Quit();
            else
                throw new Exception("can not get active ie tab");
        }

        public static void Show(string option)
        {
        }

        public static void Hide(string option)
        {
        }

        /// <summary>
        /// True when WindowHelper reports at least one IEFrame window of an iexplore process;
        /// reaching a browser object is not attempted.
        /// </summary>
        public static bool IsRunning(string option)
        {
            var hwndList = new List<IntPtr>();
            WindowHelper.FindProcessWindow("iexplore", "IEFrame", ref hwndList);
            return hwndList.Count > 0;
        }

        /// <summary>
        /// When bweb is false, it resizes the first IE frame in z-order whose browser can be
        /// reached and skips frames whose lookup fails. SWP_NOMOVE makes SetWindowPos ignore the
        /// zero x and y, so the window keeps its position. If no frame qualifies, nothing happens
        /// and no error is raised.
        /// </summary>
        public static void SetSize(int width, int height, bool bweb, string option)
        {
            if(bweb) {

            } else {
                for (IntPtr hWndTemp = NativeMethods.GetTopWindow(IntPtr.Zero); hWndTemp != IntPtr.Zero; hWndTemp = NativeMethods.GetWindow(hWndTemp, NativeMethods.GetWindowCmds.GW_HWNDNEXT)) {
                    StringBuilder className = new StringBuilder(512);
                    NativeMethods.GetClassName(hWndTemp, className, 512);
                    if (className.ToString() == "IEFrame") {
                        int pid = 0;
                        NativeMethods.GetWindowThreadProcessId(hWndTemp, ref pid);
                        Process p = Process.GetProcessById(pid);
                        if (p.ProcessName == "iexplore") {
                            SystemAccessibleObject.IWebBrowser2 browser = GetWebBrowserFromHandle(hWndTemp);
                            if(browser != null) {
                                NativeMethods.SetWindowPos(hWndTemp, 0, 0, 0, width, height, NativeMethods.SetWindowPosFlags.SWP_NOMOVE | NativeMethods.SetWindowPosFlags.SWP_NOOWNERZORDER);
                                return;
                            }  
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like Back, Refresh and Stop, this acts on GetActiveTab's browser and throws when none is
        /// found.
        /// </summary>
        public static void GoForward(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null) {
                browser.GoForward();
            } else
                throw new Exception("can not get active ie tab");
        }

        public static void GoBack(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null) {
                browser.GoBack();
            } else
                throw new Exception("can not get active ie tab");
        }

        public static void Refresh(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null) {
                browser.Refresh();
            } else
                throw new Exception("can not get active ie tab");
        }

        public static void Stop(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null) {
                browser.Stop();
            } else
                throw new Exception("can not get active ie tab");
        }

        /// <summary>
        /// Navigates the active tab to sURL within one time budget. It waits for a browser, then
        /// for the current page to settle, then navigates, and if bWait is set it waits for the new
        /// load. All phases measure from bt: with iTimeOut 5000 and 2000 ms spent finding the
        /// browser, the later waits share the remaining 3000 ms. Every path that does not throw
        /// returns 0.
        /// </summary>
        public static int GoURL(string sURL, bool bWait, string sElement, int iTimeOut, string option)
        {
            DateTime bt = DateTime.Now;

            SystemAccessibleObject.IWebBrowser2 browser = null;
            while(DateTime.Now.Subtract(bt).TotalMilliseconds < iTimeOut) {
                if (NativeMethods.IsStop())
                    return 0; // Process is closed by some reason
                browser = GetActiveTab();
                if (browser != null)
                    break;
                Thread.Sleep(250);
            }
            // Only the browser search throws on timeout; the later waits simply fall through when
            // the deadline passes.
            if (browser == null)
                throw new Exception("can not get active ie tab");
            // Waiting for READYSTATE_COMPLETE with Busy false means Navigate2 is not issued while
            // the previous page is still loading, unless the deadline has already passed.
            while (DateTime.Now.Subtract(bt).TotalMilliseconds < iTimeOut) {
                if (NativeMethods.IsStop())
                    return 0; // Process is closed by some reason
                if (browser.ReadyState == tagREADYSTATE.READYSTATE_COMPLETE && !browser.Busy) {
                    break;
                }
                Thread.Sleep(250);
            }

            // Null, empty and whitespace-only URLs all become about:blank; for example "  " trims
            // to empty and is replaced.
            if (sURL == null)
                sURL = "about:blank";
            sURL = sURL.Trim();
            if(string.IsNullOrEmpty(sURL))
                sURL = "about:blank";

            object url = sURL;
            object navBrowserBar = BrowserNavConstants.navBrowserBar;
            object targetFrameName = "_self";
            object dummy1 = null;
            object dummy2 = null;
            // This reference is kept for the document comparison in the wait loop below.
            object oldDocument = browser.Document;
            browser.Navigate2(ref url, ref navBrowserBar, ref targetFrameName, ref dummy1, ref dummy2);

            if (!bWait)
                return 0;

            // Right after Navigate2, ReadyState may still read complete for the old page, so the
            // loop ends only once the load has been seen to begin or a new document is complete.
            bool started = false;
            while (DateTime.Now.Subtract(bt).TotalMilliseconds < iTimeOut) {
                if (NativeMethods.IsStop())
                    return 0; // Process is closed by some reason
                UdpLog.log("GoURL " + browser.ReadyState);
                if (browser.ReadyState == tagREADYSTATE.READYSTATE_COMPLETE && !browser.Busy) {
                    // If the new page completes before any incomplete state is polled, the changed
                    // document object still ends the wait; otherwise the loop runs until the
                    // deadline.
                    if (started || browser.Document != oldDocument)
                        break;
                }
                else
                    started = true;
                System.Threading.Thread.Sleep(250);
            }
            return 0;
        }

        /// <summary>
        /// Works like the first half of GoURL against one deadline. It waits for a browser and
        /// throws if none appears, then polls every 250 ms until the page is complete and not busy.
        /// A page still loading at the deadline returns 0, the same as a finished one.
        /// </summary>
        public static int WaitPage(string sElement, int iTimeOut, string option)
        {
            DateTime bt = DateTime.Now;

            SystemAccessibleObject.IWebBrowser2 browser = null;
            while (DateTime.Now.Subtract(bt).TotalMilliseconds < iTimeOut) {
                if (NativeMethods.IsStop())
                    return 0; // Process is closed by some reason
                browser = GetActiveTab();
                if (browser != null)
                    break;
                Thread.Sleep(250);
            }
            if (browser == null)
                throw new Exception("can not get active ie tab");

            while (DateTime.Now.Subtract(bt).TotalMilliseconds < iTimeOut) {
                if (NativeMethods.IsStop())
                    return 0; // Process is closed by some reason
                UdpLog.log("WaitPage " + browser.ReadyState);
                if (browser.ReadyState == tagREADYSTATE.READYSTATE_COMPLETE && !browser.Busy) {
                    break;
                }
                System.Threading.Thread.Sleep(250);
            }
            return 0;
        }

        /// <summary>
        /// Runs HttpFileDownload.DownloadFile on a task and records the last state and message
        /// passed to the notify callback. An asynchronous call returns at once. A synchronous call
        /// waits up to iTimeOut ms and judges only the last reported state: ERROR with no message
        /// is a timeout, ERROR with a message is a failure, DOWNLOADING means still in progress,
        /// and any other state is success.
        /// </summary>
        public static void Download(string sURL, string sFile, bool bSync, int iTimeOut, string option)
        {
            // The state starts at ERROR so that a task that reported nothing within the wait is
            // read as a timeout.
            int code = HttpFileDownload.ERROR;
            string res = null;
            HttpFileDownload.notify nt = (string msg, int state) => {
                res = msg;
                code = state;
            };

            bool bsuc = false;
            Task t = new Task(() => {
                bsuc = HttpFileDownload.DownloadFile(sFile, sURL, nt);
            });
            t.Start();

            // synchronized
            if (bSync) {
                // Wait returns after iTimeOut ms even if the task is still running; the download
                // continues in the background and may update code and res later.
                t.Wait(iTimeOut);
                if (code == HttpFileDownload.ERROR) {
                    if (res == null)
                        throw new Exception("download file timeout");
                    throw new Exception("download file error: " + res);
                } else if (code == HttpFileDownload.DOWNLOADING) {
                    throw new Exception("file is downloading");
                }
            }
        }

        /// <summary>
        /// Returns the outerHTML of the element that contains body, so the head is included.
        /// </summary>
        public static string GetHTML(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null) {
                mshtml.IHTMLDocument2 doc2 = browser.Document as mshtml.IHTMLDocument2;
                if(doc2 != null)
                    return doc2.body.parentElement.outerHTML;
                else
                    throw new Exception("com error");
            } else
                throw new Exception("can not get active ie tab");
        }

        public static string GetURL(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null) {
                return browser.LocationURL;
            } else
                throw new Exception("can not get active ie tab");
        }

        /// <summary>
        /// Prefers document.title and falls back to LocationName when the document is not an HTML
        /// document, the same order SwitchTab uses for title matching.
        /// </summary>
        public static string GetTitle(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null) {
                if (browser.Document is mshtml.IHTMLDocument2 doc2)
                    return doc2.title;
                else
                    return browser.LocationName;
            } else
                throw new Exception("can not get active ie tab");
        }

        /// <summary>
        /// Returns document.cookie as a flat JSON object. Each pair is split at its first '=', so
        /// a value may itself contain '='; pairs without one are dropped. A later duplicate name
        /// overwrites an earlier one. Values keep their spacing, and only names are trimmed.
        /// </summary>
        public static string GetCookies(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null) {
                if (browser.Document is mshtml.IHTMLDocument2 doc2) {
                    // A null cookie string yields an empty string rather than an empty JSON
                    // object.
                    if (doc2.cookie != null) {
                        string[] cookies = doc2.cookie.Split(new char[] { ';' });
                        JObject jo = new JObject();
                        for (int i = 0; i < cookies.Length; ++i) {
                            // For "a=1; b=x=y; c" this gives {"a":"1","b":"x=y"}: the name " b" is
                            // trimmed and c has no '=' so it is dropped.
                            string[] str2 = cookies[i].Split(new char[] { '=' }, 2);
                            if (str2 != null && str2.Length == 2) {
                                jo[str2[0].Trim()] = str2[1];
                            }
                        }
                        return jo.ToString();
                    }
                    return "";
                }
                else
                    throw new Exception("com error");
            } else
                throw new Exception("can not get active ie tab");
        }

        /// <summary>
        /// Writes cookies one document.cookie assignment per JSON property, in property order. A
        /// null or empty string, and the empty object {}, both assign null to document.cookie. Text
        /// that is not a JSON object makes JObject.Parse throw.
        /// </summary>
        public static void SetCookies(string cookie, string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null) {
                if (!(browser.Document is mshtml.IHTMLDocument2 doc2))
                    throw new Exception("com error");
                if (string.IsNullOrEmpty(cookie)) {
                    doc2.cookie = null;
                } else {
                    JObject jo = JObject.Parse(cookie);
                    if(jo != null) {
                        if (!jo.HasValues) {
                            // JSON is empty means clear cookies.
                            doc2.cookie = null;
                        } else {
                            var ie = jo.GetEnumerator();
                            while (ie.MoveNext()) {
                                string key = ie.Current.Key;
                                // ToString on a string token gives the bare text, so
                                // {"a":"1","b":2} assigns a=1 and then b=2; a nested object is
                                // written as its JSON text.
                                string val = ie.Current.Value.ToString();
                                doc2.cookie = key + "=" + val;
                            }
                        }
                    } else
                        throw new Exception("param 'cookie' is invalid");
                }
            } else
                throw new Exception("can not get active ie tab");
        }

        /// <summary>
        /// Captures the first IE frame in z-order into an image file at path. The folder is first
        /// shown to be writable by creating and deleting an empty temporary file. The capture is
        /// then written to a second temporary name and moved onto path, so an existing file there
        /// is replaced only after a capture succeeds. UI Automation and the capture run on a
        /// dedicated STA thread, and any error there is carried back as text and rethrown.
        /// </summary>
        public static void ScreenShot(string path, string rect, string option)
        {
            if (string.IsNullOrEmpty(path))
                throw new Exception("Invalid parameter");

            // make sure directory is writable
            string tmppath = "";
            try {
                if (Directory.Exists(path))
                    throw new Exception("path should not be a directory");
                string sFolderPath = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(sFolderPath))
                    throw new Exception("can not parse the path to get directory");
                if (!Directory.Exists(sFolderPath))
                    throw new Exception("directory not exist");
                string ext = Path.GetExtension(path);
                if (string.IsNullOrEmpty(ext))
                    throw new Exception("must have a image extention");
                // A GUID name opened with FileMode.CreateNew does not clash with an existing file;
                // if creating it throws, the exception goes to the caller as the sign that the
                // folder is not writable.
                string tmpfile = sFolderPath + "\\" + Guid.NewGuid().ToString() + ".txt";
                FileStream fs = File.Open(tmpfile, FileMode.CreateNew);
                fs.Close();
                File.Delete(tmpfile);
                tmppath = sFolderPath + "\\" + Guid.NewGuid().ToString() + "." + ext;

                UdpLog.log("temp path " + tmppath);
            } catch (Exception) {
                throw;
            }

            // find the first IE frame window
            IntPtr hwnd = NativeMethods.GetTopWindow(IntPtr.Zero);
            for (; hwnd != IntPtr.Zero; hwnd = NativeMethods.GetWindow(hwnd, NativeMethods.GetWindowCmds.GW_HWNDNEXT)) {
                StringBuilder className = new StringBuilder(512);
                NativeMethods.GetClassName(hwnd, className, 512);
                if (className.ToString() == "IEFrame") {
                    int pid = 0;
                    NativeMethods.GetWindowThreadProcessId(hwnd, ref pid);
                    Process p = Process.GetProcessById(pid);
                    if (p.ProcessName == "iexplore") {
                        // Use STA thread call UI Automation for affinitive
                        string errmsg = null;
                        var t = new Thread(() => {
                            try {
                                // The lambda captures the loop variable hwnd; the thread is joined
                                // before the loop can advance, so hwnd still holds the matching
                                // frame.
                                AutomationElement browserElement = AutomationElement.FromHandle(hwnd);
                                if (browserElement == null)
                                    throw new Exception("Can not get AutomationElement");
                                // BoundingRectangle is in screen coordinates; its edges are
                                // truncated to int to form the full-window capture area.
                                object o = browserElement.GetCurrentPropertyValue(AutomationElement.BoundingRectangleProperty);
                                if (o == AutomationElement.NotSupported)
                                    throw new Exception("Can not get BoundingRectangleProperty");
                                Rect r = (Rect)o;
                                int x1 = (int)r.Left;
                                int y1 = (int)r.Top;
                                int x2 = (int)r.Right;
                                int y2 = (int)r.Bottom;

                                // The capture is given only screen coordinates, so the frame is
                                // brought to the front first.
                                WindowHelper.SetForegroundWindow(hwnd);

                                int ret = -1;
                                // A null or empty rect captures the whole frame; otherwise rect is
                                // JSON with x, y, width and height relative to the frame's
                                // top-left corner.
                                if (rect == null || (rect != null && rect.Length == 0))
                                    ret = ImageHelper.CreateImg(tmppath, x1, y1, x2, y2);
                                else {
                                    JObject jo = JObject.Parse(rect);
                                    if (jo != null && jo.HasValues) {
                                        int rect_x = jo.Value<int>("x");
                                        int rect_y = jo.Value<int>("y");
                                        int rect_width = jo.Value<int>("width");
                                        int rect_height = jo.Value<int>("height");
                                        // Negative values are rejected; offsets and sizes are not
                                        // checked against the frame's size.
                                        if (rect_x < 0 || rect_y < 0 || rect_width < 0 || rect_height < 0)
                                            throw new Exception("parameter 'rect' has minus number");

                                        // A zero width or height also means the whole frame.
                                        // Otherwise the right and bottom edges are inclusive: with
                                        // the frame at (100, 50) and x 10, y 20, width 300, height
                                        // 200, the capture spans (110, 70) to (409, 269).
                                        if (rect_width == 0 || rect_height == 0) {
                                            ret = ImageHelper.CreateImg(tmppath, x1, y1, x2, y2);
                                        } else {
                                            ret = ImageHelper.CreateImg(tmppath, x1 + rect_x, y1 + rect_y, x1 + rect_x + rect_width - 1, y1 + rect_y + rect_height - 1);
                                        }
                                    } else {
                                        throw new Exception("param 'rect' is invalid");
                                    }
                                }
                                // A negative return from CreateImg counts as failure; the
                                // temporary file is removed if possible, and the error names the
                                // requested path.
                                if (ret < 0) {
                                    try {
                                        File.Delete(tmppath);
                                    } catch (Exception) { }
                                    throw new Exception("can not create screen shot " + path);
                                }

                                // File.Move does not overwrite, so any existing file at path is
                                // deleted just before the move; a failed delete is ignored and
                                // then shows up as the move's exception.
                                try {
                                    File.Delete(path);
                                } catch (Exception) { }
                                File.Move(tmppath, path);
                            } catch (Exception e) {
                                // An unhandled exception on this thread would not reach the
                                // caller, so the full text is stored and rethrown as a new
                                // exception after Join.
                                errmsg = e.ToString();
                            }
                        });
                        t.SetApartmentState(ApartmentState.STA);
                        t.Start();
                        // Join blocks the caller until the capture finishes, with no time limit.
                        t.Join();
                        if(errmsg != null)
                            throw new Exception(errmsg);
                        return;
                    }
                }
            }

            // Reached only when no IEFrame window of an iexplore process exists.
            throw new Exception("can not create screen shot " + path);
        }

        /// <summary>
        /// Reads the scroll offsets of the element containing body and returns them as JSON with
        /// ScrollLeft and ScrollTop, the keys SetScroll accepts.
        /// </summary>
        public static string GetScroll(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null) {
                if (browser.Document is mshtml.IHTMLDocument2 doc2) {
                    if (doc2.body.parentElement is mshtml.IHTMLElement2 element2) {
                        JObject jo = new JObject();
                        jo["ScrollLeft"] = element2.scrollLeft;
                        jo["ScrollTop"] = element2.scrollTop;
                        return jo.ToString();
                    } else
                        throw new Exception("com error");
                } else
                    throw new Exception("com error");
            } else
                throw new Exception("can not get active ie tab");
        }

        /// <summary>
        /// Missing keys default to 0, so {"ScrollTop":300} also scrolls back to the left edge, and
        /// an empty object scrolls to 0, 0. Text that is not a JSON object makes JObject.Parse
        /// throw.
        /// </summary>
        public static void SetScroll(string scroll, string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null) {
                if (browser.Document is mshtml.IHTMLDocument2 doc2) {
                    if (doc2.body.parentElement is mshtml.IHTMLElement2 element2) {
                        int ScrollLeft = 0, ScrollTop = 0;
                        JObject jo = JObject.Parse(scroll);
                        if(jo != null && jo.HasValues) {
                            if (jo.ContainsKey("ScrollLeft"))
                                ScrollLeft = jo.Value<int>("ScrollLeft");
                            if (jo.ContainsKey("ScrollTop"))
                                ScrollTop = jo.Value<int>("ScrollTop");
                        }
                        element2.scrollLeft = ScrollLeft;
                        element2.scrollTop = ScrollTop;
                    } else
                        throw new Exception("com error");
                } else
                    throw new Exception("com error");
            } else
                throw new Exception("can not get active ie tab");
        }

        /// <summary>
        /// Runs sScript in the page by appending a hidden input and a script element to body.
        /// sScript must be a JavaScript function expression; the wrapper, which starts with the
        /// json_support resource text, calls it and writes {isErr, result} as JSON into the input's
        /// value attribute. After a fixed 1000 ms wait the value is read back. A script error is
        /// thrown with its text, a result is returned as token text, and any other value fails as a
        /// json parse error. Both elements stay in the page afterwards.
        /// </summary>
        public static string RunJS(string sScript, bool bSync, string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null) {
                if (browser.Document is mshtml.IHTMLDocument2 doc2) {
                    // Prefixing X and replacing hyphens with X turns each GUID into a valid
                    // JavaScript identifier even when the GUID starts with a digit.
                    string divId = "X" + System.Guid.NewGuid().ToString().Replace('-', 'X');
                    string funcName = "X" + System.Guid.NewGuid().ToString().Replace('-', 'X');
                    // The wrapper defines a uniquely named function and calls it at the end of the
                    // same script text, so inserting the script element runs it; an undefined
                    // return becomes an empty string.
                    string script = "function " + funcName + "(){" + WebBrowser.Properties.Resources.json_support +
                        "var _clientFunc = " + sScript +
                        ";var _r = '';try {_r = _clientFunc();if (typeof(_r) === 'undefined') _r = '';var res = {isErr:false, result:_r};document.getElementById('" + divId + "').setAttribute('value', JSON.stringify(res));return;} catch (ex) {_r = ex.toString();}var res = {isErr:true, result:_r};document.getElementById('" + divId + "').setAttribute('value', JSON.stringify(res));return;}" + funcName + "()";

                    mshtml.IHTMLElement tagInput = (mshtml.IHTMLElement)doc2.createElement("input");
                    if (tagInput == null)
                        throw new Exception("can not createElement in document");
                    tagInput.setAttribute("type", "hidden", 1);
                    // init stays in the value until the script overwrites it; if it is still there
                    // when read, JSON parsing fails and the call reports a json parse error.
                    tagInput.setAttribute("value", "init", 1);
                    tagInput.id = divId;
                    
                    mshtml.IHTMLScriptElement tagScript = (mshtml.IHTMLScriptElement)doc2.createElement("script");
                    if (tagScript == null)
                        throw new Exception("can not createElement(script) in document");
                    tagScript.type = "text/javascript";
                    tagScript.text = script;
                    
                    mshtml.HTMLBody body = doc2.body as mshtml.HTMLBody;
                    // The input is appended before the script, so document.getElementById can find
                    // it when the script runs.
                    body.appendChild((mshtml.IHTMLDOMNode)tagInput);
                    body.appendChild((mshtml.IHTMLDOMNode)tagScript);

                    System.Threading.Thread.Sleep(1000);
                    
                    string ex_msg = null;
                    string script_ret = null;
                    // The value is read only once, after the wait; an outcome written later is not
                    // collected.
                    string ret = ((mshtml.IHTMLInputElement)tagInput).value;
                    try {
                        JObject jo = JObject.Parse(ret);
                        JToken jReturn = jo.Value<JToken>("result");
                        bool isErr = jo.Value<bool>("isErr");
                        if (isErr) {
                            ex_msg = jReturn.ToString();
                        } else {
                            // ToString gives a string result without quotes, but an object or
                            // array result as indented JSON text.
                            script_ret = jReturn.ToString();
                        }
                    } catch (Exception) {
                        ex_msg = "json parse error: " + ret;
                    }

                    if (ex_msg != null)
                        throw new Exception(ex_msg);

                    return script_ret;
                } else
                    throw new Exception("com error");
            } else
                throw new Exception("can not get active ie tab");
        }
    }
}
