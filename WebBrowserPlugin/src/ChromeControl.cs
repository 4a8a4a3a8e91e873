/*
 * Drives Chrome for browser automation through a browser-side plugin, using one static
 * ChromeMessageClient that all the commands share. Most commands follow the same path: confirm
 * that the plugin is active, connect with a timeout, read the active tab id, then send a tab-level
 * or window-level request. When a step fails, they throw an Exception whose message names that
 * step. Create finds chrome.exe from an option path or from six registry locations, launches it,
 * and polls until the plugin is ready. GoURL and WaitPage poll page readiness and then resolve a
 * JSON list of element paths. ScreenShot captures the window's screen rectangle through UI
 * Automation, and Download runs through HttpFileDownload without touching the browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;


namespace WebBrowserPlugin
{
    /// <summary>
    /// Every method is static. Every method except Download checks that the plugin is active and
    /// calls Connect on the shared mainClient itself, so no setup call has to come first. All
    /// commands aim at whatever tab the plugin reports as active at the time of the call.
    /// </summary>
    class ChromeControl
    {
        /// <summary>
        /// Returns true as soon as the shared client connects. It never returns false: running out
        /// of time, a stop request or a connect failure all end in an exception.
        /// </summary>
        public static bool Bind(int iTimeout, string option)
        {
            DateTime start = DateTime.Now;

            // A missing plugin fails at once instead of being waited on, so Bind does not wait for
            // Chrome to start.
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            // The deadline is checked only before each attempt. Each Connect call is given the
            // full iTimeout, so one slow attempt can run past the deadline. Failed attempts follow
            // each other without a pause.
            while (DateTime.Now.Subtract(start).TotalMilliseconds < iTimeout)
            {
                // Cleared on each pass, so a stop request that breaks the loop before Connect runs
                // is reported as a timeout rather than as an earlier connect failure.
                msg = null;

                // NativeMethods.IsStop is polled so that an outside stop request ends the waiting
                // early. Here that still ends in an exception.
                if (NativeMethods.IsStop())
                {
                    break;
                }

                if (mainClient.Connect(iTimeout))
                {
                    return true;
                }
                else
                {
                    msg = "Can not connect to chrome plugin";
                }
            }

            // Example: with iTimeout 0 the loop body never runs, msg stays null, and the message
            // is "bind operation timeout".
            if (msg == null) { throw new Exception("bind operation timeout"); }
            else { throw new Exception(msg); }
        }

        /// <summary>
        /// Brings the first tab whose url or title matches content to the front, and raises its
        /// window. It returns true on success and otherwise throws.
        /// </summary>
        public static bool SwitchTab(string type, string content, string option)
        {
            // A fixed 12-second connect timeout, shorter than the 120 seconds most other commands
            // use; callers cannot change it.
            int timeout = 12000;

            // The type is checked before the plugin check, so an unsupported type is reported even
            // when Chrome is not running.
            if (type != "url" && type != "title") { throw new Exception("Not supported type"); }

            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            if (mainClient.Connect(timeout))
            {
                JArray tabIds = null;
                // QueryTab takes the url as its first argument and the title as its second, with
                // the other one null. How content is matched is left to QueryTab.
                if (type == "url")
                {
                    tabIds = mainClient.QueryTab(content, null);
                }
                if (type == "title")
                {
                    tabIds = mainClient.QueryTab(null, content);
                }

                // A null or empty result becomes "can not query tab by url" or "can not query tab
                // by title".
                if (tabIds != null && tabIds.Count > 0)
                {
                    // When several tabs match, only the first id is used. The cast expects an
                    // integer JSON value.
                    int tabId = (int)(tabIds[0]);

                    // The window that holds the tab is focused first, then the tab is activated,
                    // so both the window and the tab end up in front.
                    int windowId = mainClient.GetWindowId(tabId);
                    mainClient.SetWindowFocused(windowId, true);
                    mainClient.ActiveTab(tabId);
                    return true;
                }
                else
                {
                    msg = "can not query tab by " + type;
                }
            }
            else
            {
                msg = "Can not connect to chrome plugin";
            }
            throw new Exception(msg);
        }

        // Create
        public static bool Create(int iTimeOut, string url, string option)
        {
            // The start time is taken before any launch, so registry lookups, the process start
            // and its 600 ms pause all count against iTimeOut.
            DateTime start = DateTime.Now;

            // Three parallel lists, read by the same index, make up the search order: HKLM before
            // HKCU, and in each hive the Wow6432Node uninstall entry, then the native uninstall
            // entry, then App Paths. Uninstall entries are read for InstallLocation, and App Paths
            // for Path.
            List<RegistryKey> keys = new List<RegistryKey>();
            List<string> subkeys = new List<string>();
            List<string> names = new List<string>();

            keys.Add(Registry.LocalMachine);
            subkeys.Add(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome");
            names.Add(@"InstallLocation");

            keys.Add(Registry.LocalMachine);
            subkeys.Add(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome");
            names.Add(@"InstallLocation");

            keys.Add(Registry.LocalMachine);
            subkeys.Add(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe");
            names.Add(@"Path");

            keys.Add(Registry.CurrentUser);
            subkeys.Add(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome");
            names.Add(@"InstallLocation");

            keys.Add(Registry.CurrentUser);
            subkeys.Add(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome");
            names.Add(@"InstallLocation");

            keys.Add(Registry.CurrentUser);
            subkeys.Add(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe");
            names.Add(@"Path");

            int total = keys.Count;

            // option is parsed as a JSON object twice, once for each key. Text that is not valid
            // JSON is ignored and leaves the defaults: no extra arguments and no explicit browser
            // path. A missing key yields null.
            String sStartArgs = "";
            try
            {
                var jo = JObject.Parse(option);
                sStartArgs = jo.Value<string>("sStartArgs");
            }
            catch (Exception) { }

            String sBrowserPath = null;
            try
            {
                var jo = JObject.Parse(option);
                sBrowserPath = jo.Value<string>("sBrowserPath");
            }
            catch (Exception) { }

            // Set only after a process has started; it decides whether the readiness polling below
            // runs at all.
            bool bStart = false;

            // Candidates are tried in order, and the loop stops at the first one that launches.
            for (int i = 0; i < total; i++)
            {
                try
                {
                    object val = null;
                    // When sBrowserPath is given, the registry is never queried: the short-circuit
                    // skips GetRegQueryValue, and every pass tries that same path.
                    if (!string.IsNullOrEmpty(sBrowserPath) ||
                        RegistryHelp.GetRegQueryValue(keys.ElementAt(i), subkeys.ElementAt(i), names.ElementAt(i), ref val))
                    {
                        string sPath = sBrowserPath;
                        if (string.IsNullOrEmpty(sBrowserPath)) { sPath = val as string; }

                        // A registry value that is not a string becomes null through the as-cast,
                        // and that candidate is skipped.
                        if (sPath != null)
                        {
                            Process newProcess = new Process();
                            // Chrome always gets "about:blank --new-window" first. Any sStartArgs
                            // text is appended after one space, unchanged.
                            newProcess.StartInfo.Arguments = "about:blank --new-window";
                            if (!string.IsNullOrEmpty(sStartArgs))
                            {
                                newProcess.StartInfo.Arguments += (" " + sStartArgs);
                            }
                            UdpLog.log(newProcess.StartInfo.Arguments);
                            // A directory gets "\chrome.exe" appended, so "D:\Chrome\Application"
                            // launches "D:\Chrome\Application\chrome.exe". An existing file is
                            // launched as given. A path that is neither moves on to the next
                            // candidate.
                            if (Directory.Exists(sPath))
                            {
                                newProcess.StartInfo.FileName = sPath;
                                newProcess.StartInfo.FileName += @"\chrome.exe";

                                newProcess.Start();
                                newProcess.Dispose();
                                // A short pause after launch before the plugin polling begins.
                                Thread.Sleep(600);
                                bStart = true;
                                break;
                            }
                            else if (File.Exists(sPath))
                            {
                                newProcess.StartInfo.FileName = sPath;
                                newProcess.Start();
                                newProcess.Dispose();
                                Thread.Sleep(600);
                                bStart = true;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e1)
                {
                    // A failed registry read or process start is only logged, and the search goes
                    // on with the next candidate.
                    UdpLog.log(e1.ToString());
                }
            }

            // Reached when no candidate produced an existing directory or file, or when every
            // launch threw.
            if (!bStart)
            {
                throw new Exception("can not start chrome");
            }

            // Wait a moment.
            String msg = null;
            // Each pass repeats the whole chain (plugin active, connect, plugin ready, active
            // tab), so a failure at any stage is retried after 250 ms until the deadline or a stop
            // request.
            while (DateTime.Now.Subtract(start).TotalMilliseconds < iTimeOut)
            {
                msg = null;

                if (NativeMethods.IsStop())
                {
                    break;
                }

                if (ChromeMessageClient.IsChromeRunning())
                {
                    // Connect and PluginReady are each given the full iTimeOut, not the time that
                    // remains.
                    if (mainClient.Connect(iTimeOut))
                    {
                        if (mainClient.PluginReady(iTimeOut))
                        {
                            // Get tabId
                            int tabId = mainClient.GetActiveTab();
                            // Only a positive tab id counts as valid. Anything else is retried
                            // until time runs out.
                            if (tabId > 0)
                            {
                                // With a null or empty url the new window stays on about:blank.
                                if (url != null && url.Length > 0)
                                    mainClient.Navigation(tabId, url);
                                return true;
                            }
                            else { msg = "can not get chrome active tabid"; }
                        }
                        else { msg = "chrome plugin not ready"; }
                    }
                    else { msg = "can not connect to chrome plugin"; }
                }
                else { msg = "chrome plugin is not active"; }

                Thread.Sleep(250);
            }

            // The message is the last stage that failed. It is null only when a stop request broke
            // the loop, or when the deadline had passed before the first pass.
            if (msg == null) { throw new Exception("create operation timeout"); }
            else { throw new Exception(msg); }
        }

        //Close
        public static void Close(string option)
        {
            // Closes only the active tab, not the window or the browser. It uses the 120-second
            // connect timeout shared by most commands.
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    mainClient.CloseTab(tabId);

                    return;
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //Show
        public static void Show(string option)
        {
            // Sets the window holding the active tab to the "normal" state before focusing it, so
            // a minimized window is restored and not just focused.
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    int windowId = mainClient.GetWindowId(tabId);
                    mainClient.SetWindowState(windowId, "normal");
                    mainClient.SetWindowFocused(windowId, true);
                    return;
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //Hide	隐藏浏览器窗口
        public static void Hide(string option)
        {
            // Minimizes the window that holds the active tab. There is no separate hidden state;
            // Show undoes this.
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    int windowId = mainClient.GetWindowId(tabId);
                    mainClient.SetWindowState(windowId, "minimized");


                    return;
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //IsRunning	判断浏览器窗口是否被关闭
        public static bool IsRunning(string option)
        {
            // Never returns false: an inactive plugin or a failed connect throws, so callers must
            // treat an exception as "not running".
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                return true;
            }
            else
            {
                msg = "can not connect to chrome plugin";
                throw new Exception(msg);
            }
        }

        //SetSize	设置浏览器窗口大小
        public static void SetSize(int width, int height, bool bweb, string option)
        {
            // Resizes the whole browser window that holds the active tab. width and height are
            // passed to SetWindowSize unchanged.
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }

            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    int windowId = mainClient.GetWindowId(tabId);
                    mainClient.SetWindowSize(windowId, width, height);
                    return;
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //GoForward
        public static void GoForward(string option)
        {
            // Uses the Navigation overload that takes a command string and a tab id; the integer
            // it returns is ignored here.
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }

            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    // "forward" is handed to the plugin, which performs the history step on that
                    // tab.
                    mainClient.Navigation("forward", tabId);
                    return;
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //GoBack
        public static void GoBack(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    // "back" steps the active tab back in its history through the same command
                    // overload.
                    mainClient.Navigation("back", tabId);
                    return;
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //Refresh
        public static void Refresh(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    // "reload" asks the plugin to reload the active tab.
                    mainClient.Navigation("reload", tabId);
                    return;
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //Stop
        public static void Stop(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    // "stop" asks the plugin to stop loading in the active tab.
                    mainClient.Navigation("stop", tabId);
                    return;
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //GoURL	浏览器跳转至网址，当返回为0时，表示打开新的网页成功
        //bWait等待页面打开，sElement控件的路径
        public static int GoURL(String sURL, bool bWait, String sElement, int iTimeOut, string option)
        {
            // The return value encodes element lookup. 0 means there was nothing to check, or the
            // page was not waited for, or a stop or timeout cut the wait short. n is the index of
            // the first element path that never resolved. The count of paths means that all of
            // them resolved.
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }

            // A null or empty URL is rejected before any connection is made.
            if (sURL == null || sURL.Length == 0) { throw new Exception("Invalid url"); }

            // One deadline covers connecting, page loading and element lookup together.
            DateTime start = DateTime.Now;

            String msg = null;
            if (mainClient.Connect(iTimeOut))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    if (bWait)
                    {
                        // Sent synchronously here, so readiness polling starts only after the
                        // plugin has accepted the navigation request.
                        mainClient.Navigation(tabId, sURL);

                        int code;
                        while (DateTime.Now.Subtract(start).TotalMilliseconds < iTimeOut)
                        {
                            if (NativeMethods.IsStop())
                            {
                                break;
                            }

                            // The "isready" command returns 1 once the page has loaded. Any other
                            // code means it is still loading, and it is asked again after 250 ms.
                            code = mainClient.Navigation("isready", tabId);
                            if (code == 1)
                            {
                                break;
                            }
                            Thread.Sleep(250);
                        }

                        // A stop request returns 0, the same value as success with no elements.
                        if (NativeMethods.IsStop()) { return 0; }

                        // Once the deadline has passed, element checks are skipped and control
                        // falls through to return 0.
                        if (DateTime.Now.Subtract(start).TotalMilliseconds < iTimeOut)
                        {
                            if (sElement == null) return 0;
                            if (sElement.Length == 0) return 0;

                            // sElement must be a JSON array. Each item is passed to
                            // UiElementParser as JSON text, and text that is not an array makes
                            // JArray.Parse throw.
                            JArray pathList = JArray.Parse(sElement);
                            if (pathList != null && pathList.Count > 0)
                            {
                                UiElementParser[] elements = new UiElementParser[pathList.Count];
                                for (int i = 0; i < pathList.Count; i++)
                                {
                                    // An item whose parser yields no HTML token keeps a null slot.
                                    // It is never looked up, its id stays null, and the wait below
                                    // runs until the deadline and returns that index.
                                    UiElementParser oParser = new UiElementParser((pathList[i]).ToString());
                                    JToken jEle = oParser.GetHtmlToken();
                                    if (jEle == null)
                                        elements[i] = null;
                                    else
                                        elements[i] = oParser;
                                }

                                String[] elementIds = new String[pathList.Count];

                                // Each pass looks up only the elements still missing an id. Ids
                                // already found are kept, so resolved elements are not queried
                                // again.
                                while (true)
                                {
                                    if (NativeMethods.IsStop())
                                    {
                                        break;
                                    }

                                    if (DateTime.Now.Subtract(start).TotalMilliseconds > iTimeOut)
                                    {
                                        break;
                                    }

                                    for (int i = 0; i < pathList.Count; i++)
                                    {
                                        // have element and do not have id.
                                        if (elements[i] != null && elementIds[i] == null)
                                        {
                                            JToken jEle = elements[i].GetHtmlToken();
                                            // The lookup is keyed by the token's tagName, attrMap
                                            // and index. A null id means the element is not on the
                                            // page yet.
                                            elementIds[i] = mainClient.GetElementId(
                                                tabId,
                                                jEle["tagName"].ToString(),
                                                jEle["attrMap"],
                                                jEle.Value<int>("index")
                                                );

                                            // This break leaves only the for loop. The outer loop
                                            // sees the deadline on its next check, after the 250
                                            // ms sleep.
                                            if (DateTime.Now.Subtract(start).TotalMilliseconds > iTimeOut)
                                            {
                                                break;
                                            }
                                        }
                                    }

                                    // bGetAll is set when any id is still null, which sends the
                                    // loop round again.
                                    bool bGetAll = false;
                                    for (int i = 0; i < pathList.Count; i++)
                                    {
                                        if (elementIds[i] == null)
                                        {
                                            bGetAll = true;
                                            break;
                                        }
                                    }

                                    // The sleep runs before the exit decision, so even a pass that
                                    // finds every element waits 250 ms before returning.
                                    Thread.Sleep(250);

                                    if (bGetAll)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }

                                // Example: with three paths where ids were found for the first two
                                // but not the third, this returns 2. If all three resolve, the
                                // method returns 3.
                                for (int i = 0; i < pathList.Count; i++)
                                {
                                    // have element and do not have id.
                                    if (elementIds[i] == null)
                                    {
                                        return i;
                                    }
                                }

                                return pathList.Count;
                            }
                        }
                    }
                    else
                    {
                        // Without waiting, navigation runs on a background Task and the method
                        // returns 0 at once. Errors from that navigation never reach the caller.
                        Task t = new Task(() =>
                        {
                            mainClient.Navigation(tabId, sURL);
                        });
                        t.Start();
                    }
                    // Also reached after a timeout in the wait branch, and for an empty element
                    // array.
                    return 0;
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //WaitPage	等待浏览器加载完毕
        public static int WaitPage(String sElement, int iTimeOut, string option)
        {
            // Works like GoURL's waiting branch without starting a navigation: it waits for the
            // active tab to be ready, then resolves the element paths with the same return codes.
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            DateTime start = DateTime.Now;

            String msg = null;
            if (mainClient.Connect(iTimeOut))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    int code;
                    while (DateTime.Now.Subtract(start).TotalMilliseconds < iTimeOut)
                    {
                        if (NativeMethods.IsStop())
                        {
                            break;
                        }

                        // Polls the already-loading or loaded page; 1 means ready.
                        code = mainClient.Navigation("isready", tabId);
                        if (code == 1)
                        {
                            break;
                        }
                        Thread.Sleep(250);
                    }
                    // A stop request returns 0, as when no elements were asked for.
                    if (NativeMethods.IsStop()) { return 0; }
                    // Past the deadline, element lookup is skipped and 0 is returned below.
                    if (DateTime.Now.Subtract(start).TotalMilliseconds < iTimeOut)
                    {
                        if (sElement == null) return 0;
                        if (sElement.Length == 0) return 0;

                        // Each array item is one element path. Items that cannot yield an HTML
                        // token keep null slots and can never resolve.
                        JArray pathList = JArray.Parse(sElement);
                        if (pathList != null && pathList.Count > 0)
                        {
                            UiElementParser[] elements = new UiElementParser[pathList.Count];
                            for (int i = 0; i < pathList.Count; i++)
                            {
                                UiElementParser oParser = new UiElementParser((pathList[i]).ToString());
                                JToken jEle = oParser.GetHtmlToken();
                                if (jEle == null)
                                    elements[i] = null;
                                else
                                    elements[i] = oParser;
                            }

                            String[] elementIds = new String[pathList.Count];

                            // Retries missing ids every 250 ms until all resolve, time runs out,
                            // or a stop is requested.
                            while (true)
                            {
                                if (NativeMethods.IsStop())
                                {
                                    break;
                                }

                                if (DateTime.Now.Subtract(start).TotalMilliseconds > iTimeOut)
                                {
                                    break;
                                }

                                for (int i = 0; i < pathList.Count; i++)
                                {
                                    // have element and do not have id.
                                    if (elements[i] != null && elementIds[i] == null)
                                    {
                                        JToken jEle = elements[i].GetHtmlToken();
                                        elementIds[i] = mainClient.GetElementId(
                                            tabId,
                                            jEle["tagName"].ToString(),
                                            jEle["attrMap"],
                                            jEle.Value<int>("index")
                                            );

                                        // Leaves only this lookup pass; the outer loop checks the
                                        // deadline again after sleeping.
                                        if (DateTime.Now.Subtract(start).TotalMilliseconds > iTimeOut)
                                        {
                                            break;
                                        }
                                    }
                                }

                                bool bGetAll = false;
                                for (int i = 0; i < pathList.Count; i++)
                                {
                                    if (elementIds[i] == null)
                                    {
                                        bGetAll = true;
                                        break;
                                    }
                                }

                                Thread.Sleep(250);

                                if (bGetAll)
                                {
                                    continue;
                                }
                                else
                                {
                                    break;
                                }
                            }

                            // Returns the index of the first unresolved path, or the number of
                            // paths when all resolved.
                            for (int i = 0; i < pathList.Count; i++)
                            {
                                // have element and do not have id.
                                if (elementIds[i] == null)
                                {
                                    return i;
                                }
                            }

                            return pathList.Count;
                        }
                    }
                    // Also covers a null or empty sElement, a timeout during page load, and an
                    // empty array.
                    return 0;
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //Download	网页下载
        public static void Download(string sURL, string sFile, bool bSync, int iTimeOut, string option)
        {
            // The state starts at ERROR, so a synchronous wait that ends before the callback ever
            // runs is reported as a timeout.
            int code = HttpFileDownload.ERROR;
            string res = null;
            // The callback may run several times from the download task. Only the latest message
            // and state are kept, and those decide the outcome below.
            HttpFileDownload.notify nt = (string msg, int state) =>
            {
                res = msg;
                code = state;
            };

            bool bsuc = false;
            // The download always runs on a background Task, even in synchronous mode.
            Task t = new Task(() =>
            {
                bsuc = HttpFileDownload.DownloadFile(sFile, sURL, nt);
            });
            t.Start();

            // In asynchronous mode the method returns at once and never reports the download's
            // outcome.
            if (bSync)
            {
                // The bool from Wait is ignored. If the timeout expires, the download keeps
                // running in the background, and the state recorded so far decides the result.
                t.Wait(iTimeOut);
                // ERROR without a message means the callback never ran before the wait ended.
                // ERROR with a message passes that message on. DOWNLOADING means the wait ended
                // mid-transfer. Any other state returns normally.
                if (code == HttpFileDownload.ERROR)
                {
                    if (res == null) { throw new Exception("download file timeout"); }
                    throw new Exception("download file error: " + res);
                }
                if (code == HttpFileDownload.DOWNLOADING) { throw new Exception("file is downloading"); }
            }
        }

        //GetHTML网页源码
        public static string GetHTML(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    // The page's root document id is fetched first, and its "outerhtml" attribute
                    // holds the whole page markup.
                    String rootId = mainClient.GetRootDocument(tabId);

                    return mainClient.GetElementAttr(tabId, rootId, "outerhtml");
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        /// <summary>
        /// Returns the active tab's URL by asking for the "url" attribute with an empty element id,
        /// which the plugin treats as page-level.
        /// </summary>
        public static string GetURL(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    return mainClient.GetElementAttr(tabId, "", "url");
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        /// <summary>
        /// Returns the active tab's title through the "title" attribute with an empty element id,
        /// the same way GetURL reads the url.
        /// </summary>
        public static string GetTitle(string option)
        {
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    return mainClient.GetElementAttr(tabId, "", "title");
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //获取cookie
        public static string GetCookies(string option)
        {
            // Returns the active tab's cookies as the text of a JSON object, one string property
            // per cookie.
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }

            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    // The cookie attribute is read at page level as a single string of name=value
                    // pairs separated by ";". A null result is reported as an error.
                    String sCookies = mainClient.GetElementAttr(tabId, "", "cookie");
                    if (sCookies != null)
                    {

                        // Example: "a=1; b=2" becomes {"a":"1","b":"2"}. Names are trimmed, so "
                        // b" becomes "b", but values keep their spacing, so "a= 1" stores " 1".
                        string[] aKeyValue = sCookies.Split(';');
                        JObject jTemp = new JObject();
                        for (int j = 0; j < aKeyValue.Length; j++)
                        {
                            string[] aData = aKeyValue[j].Split(new char[] { '=' }, 2);
                            // Each pair is split at its first "=", so a value may itself contain
                            // "="; a piece with none is dropped. For a repeated name, the last
                            // value wins.
                            if (aData != null && aData.Length == 2)
                            {
                                jTemp[aData[0].Trim()] = aData[1];
                            }
                        }

                        return jTemp.ToString();
                    }
                    // Reached only when the plugin returned no cookie string.
                    msg = "can not get cookies from tab";
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //设置cookie
        public static void SetCookies(string cookie, string option)
        {
            // Writes cookies into the active tab's page through the page-level "cookie" attribute.
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    // A null or empty argument writes an empty cookie string instead of being
                    // rejected.
                    if (String.IsNullOrEmpty(cookie))
                    {
                        mainClient.SetElementAttr(tabId, "", "cookie", "");
                    }
                    else
                    {
                        // cookie must be a JSON object; other text makes JObject.Parse throw.
                        JObject jCookie = JObject.Parse(cookie);
                        if (jCookie != null)
                        {
                            // An object with no properties is handled like an empty argument.
                            if (jCookie.HasValues == false)
                            {
                                mainClient.SetElementAttr(tabId, "", "cookie", "");
                                return;
                            }

                            var enumerator = jCookie.GetEnumerator();

                            // Each property is written separately as "key=value". The value is
                            // written with ToString, so {"a":"1","b":2} sends "a=1" and then
                            // "b=2", and a nested object is sent as its JSON text.
                            while (enumerator.MoveNext())
                            {
                                string sKey = enumerator.Current.Key;
                                string sValue = enumerator.Current.Value.ToString();
                                mainClient.SetElementAttr(tabId, "", "cookie", sKey + "=" + sValue);
                            }
                        }
                        else
                        {
                            throw new Exception("param 'cookie' is invalid");
                        }
                    }

                    return;
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //ScreenShot
        public static void ScreenShot(string path, string rect, string option)
        {
            // Saves a screenshot of the browser window, or a part of it, to path. It brings Chrome
            // to the front, reads the window rectangle through UI Automation, and captures that
            // screen area with ImageHelper.
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    String tmpPath = "";
                    // Check path
                    try
                    {
                        // The checks run in order: path must not be a directory, its parent
                        // directory must exist, and it must have an extension. Each failure throws
                        // with its own message.
                        if (Directory.Exists(path)) { throw new Exception("path should not be a directory"); }
                        String fullName = Path.GetDirectoryName(path);
                        if (String.IsNullOrEmpty(fullName)) { throw new Exception("can not parse the path to get directory"); }
                        if (!Directory.Exists(fullName)) { throw new Exception("directory not exist"); }
                        String sExt = Path.GetExtension(path);
                        if (String.IsNullOrEmpty(sExt)) { throw new Exception("must have a image extention"); }

                        // Create a temp file to check user write permission
                        String filePath = fullName + @"\" + Guid.NewGuid().ToString() + ".txt";
                        // An empty file with a new GUID name is created with CreateNew and deleted
                        // at once, so a missing write permission fails here, before any window is
                        // moved or captured.
                        FileStream fs = File.Open(filePath, FileMode.CreateNew);
                        fs.Close();
                        File.Delete(filePath);

                        // The capture is written to a GUID-named temporary file in the same
                        // directory first, so an existing file at path is replaced only after a
                        // capture succeeds.
                        tmpPath = fullName + @"\" + Guid.NewGuid().ToString() + "." + sExt;
                        UdpLog.log("temp path " + tmpPath);
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                    try
                    {
                        // dpi is fixed at 96, so ddpi is 100 and every scaling step below leaves
                        // coordinates unchanged apart from truncation.
                        float dpi = 96f;

                        double ddpi = ((int)(dpi / 96 * 100));

                        // The window id is taken from the active tab so that the window containing
                        // it can be focused.
                        int windowId = mainClient.GetWindowId(tabId);

                        // 激活三次窗口
                        for (var i = 0; i < 3; i++)
                        {
                            // The tab is activated and its window focused three times, 250 ms
                            // apart, to give Chrome time to come to the front.
                            mainClient.ActiveTab(tabId);
                            mainClient.SetWindowFocused(windowId, true);
                            Thread.Sleep(250);
                        }

                        List<IntPtr> windowHandles = null;
                        // Collects the top-level windows of "chrome" processes with class
                        // Chrome_WidgetWin_1. The list is used both to raise them and to check the
                        // result afterwards.
                        WindowHelper.FindProcessWindow("chrome", "Chrome_WidgetWin_1", ref windowHandles);

                        // 激活所有的浏览器窗口
                        foreach (var h in windowHandles)
                        {
                            NativeMethods.WND_STYLE styles = (NativeMethods.WND_STYLE)(NativeMethods.GetWindowLong(h, NativeMethods.GWL.GWL_STYLE));
                            // Only windows with WS_VISIBLE set are brought forward; hidden helper
                            // windows of the same class are left alone.
                            if ((styles & NativeMethods.WND_STYLE.WS_VISIBLE) == NativeMethods.WND_STYLE.WS_VISIBLE)// only visible windows.
                            {
                                WindowHelper.SetForegroundWindow(h);
                            }
                        }

                        // The target tab and window are focused again after the loop, so they end
                        // up above the other Chrome windows that were just raised.
                        mainClient.ActiveTab(tabId);
                        mainClient.SetWindowFocused(windowId, true);

                        IntPtr windowHandle = NativeMethods.GetForegroundWindow();
                        // The foreground window must be one of the collected Chrome handles.
                        // Otherwise the capture stops, and the message gives the handle in hex and
                        // its class name.
                        if (windowHandles.IndexOf(windowHandle) < 0)
                        {
                            StringBuilder sb = new StringBuilder(512);
                            NativeMethods.GetClassName(windowHandle, sb, 512);
                            throw new Exception(String.Format("the front window is not a chrome window, handle {0:X}, class {1}", windowHandle, sb));
                        }

                        // The window rectangle is read through UI Automation from the foreground
                        // handle.
                        AutomationElement oWindow = AutomationElement.FromHandle(windowHandle);
                        if (oWindow == null) { throw new Exception("Can not get AutomationElement"); }

                        object boundingObj = oWindow.GetCurrentPropertyValue(AutomationElement.BoundingRectangleProperty);
                        // A window that does not expose BoundingRectangleProperty cannot be
                        // captured.
                        if (boundingObj == AutomationElement.NotSupported) { throw new Exception("Can not get BoundingRectangleProperty"); }

                        Rect bounding = (Rect)boundingObj;
                        int left = (int)bounding.Left;
                        // Example: a Left of 10.7 truncates to 10, and 10 * 100 / 100 + 0.5 = 10.5
                        // truncates to 10 again. Each edge is scaled the same way.
                        left = (int)(left * ddpi / 100 + 0.5);
                        int top = (int)bounding.Top;
                        top = (int)(top * ddpi / 100 + 0.5);
                        int right = (int)bounding.Right;
                        right = (int)(right * ddpi / 100 + 0.5);
                        int bottom = (int)bounding.Bottom;
                        bottom = (int)(bottom * ddpi / 100 + 0.5);

                        // The window is brought to the front once more, right before the screen is
                        // read.
                        WindowHelper.SetForegroundWindow(windowHandle);

                        int nRet = -1;
                        // A null or empty rect captures the whole window rectangle.
                        if (rect == null || (rect != null && rect.Length == 0))
                            nRet = ImageHelper.CreateImg(
                                tmpPath,
                                left, top, right, bottom
                                );
                        else
                        {
                            // From full image to get part.
                            JObject jRect = JObject.Parse(rect);
                            // rect is a JSON object with x, y, width and height relative to the
                            // window's top-left corner. An empty object is rejected as invalid.
                            if (jRect != null && jRect.HasValues)
                            {
                                int x = jRect.Value<int>("x");
                                int y = jRect.Value<int>("y");
                                int width = jRect.Value<int>("width");
                                int height = jRect.Value<int>("height");

                                // Negative values are rejected before any capture.
                                if (x < 0 || y < 0 || width < 0 || height < 0) { throw new Exception("parameter 'rect' has minus number"); }

                                // A zero width or height falls back to the whole window instead of
                                // an empty image.
                                if (width == 0 || height <= 0)
                                {
                                    nRet = ImageHelper.CreateImg(
                                    tmpPath,
                                    left, top, right, bottom
                                    );
                                }
                                else
                                {
                                    x = (int)(x * ddpi / 100 + 0.5);
                                    y = (int)(y * ddpi / 100 + 0.5);
                                    width = (int)(width * ddpi / 100 + 0.5);
                                    height = (int)(height * ddpi / 100 + 0.5);

                                    // The right and bottom edges are inclusive. Example: a window
                                    // at left 100, top 50 with x 10, y 20, width 300, height 200
                                    // captures (110, 70) through (409, 269). The area is not
                                    // clipped to the window.
                                    nRet = ImageHelper.CreateImg(
                                    tmpPath,
                                    left + x, top + y, left + x + width - 1, top + y + height - 1
                                    );
                                }
                            }
                            else
                            {
                                throw new Exception("param 'rect' is invalid");
                            }
                        }

                        // A negative result from CreateImg means the capture failed. The temporary
                        // file is removed, ignoring errors, so no partial file is left.
                        if (nRet < 0)
                        {
                            try
                            {
                                File.Delete(tmpPath);
                            }
                            catch (Exception) { }

                            throw new Exception("can not create screen shot " + path);
                        }

                        // An existing file at path is removed first, since File.Move will not
                        // overwrite. Errors such as a missing file are ignored.
                        try
                        {
                            File.Delete(path);
                        }
                        catch (Exception) { }

                        File.Move(tmpPath, path);
                    }
                    catch (Exception e)
                    {
                        // Any failure in the capture block, including the checks above, is
                        // rethrown with e.ToString() as its message, so the message includes the
                        // original type and stack trace.
                        msg = e.ToString();
                        throw new Exception(msg);
                    }
                    return;
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //获取滚动条
        public static string GetScroll(string option)
        {
            // Returns the page's scroll offsets as a JSON object with the integer properties
            // ScrollLeft and ScrollTop.
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    JValue value = null;

                    // Scripts are sent as function text with the parameters (ele, input, tabId),
                    // run against an empty element id and empty input, so they act on the page as
                    // a whole.
                    String funcScriptLeft = "function(ele, input, tabId){return document.documentElement.scrollLeft}";
                    value = (JValue)mainClient.ExecuteScript(tabId, "", funcScriptLeft, "");
                    int nLeft = 0;
                    // A null result counts as 0. Convert.ToInt32 rounds a fractional offset to the
                    // nearest integer, with halves going to the even neighbour, so 10.5 becomes
                    // 10.
                    if (value != null) nLeft = System.Convert.ToInt32(value.Value);

                    String funcScriptTop = "function(ele, input, tabId){return document.documentElement.scrollTop}";
                    value = (JValue)mainClient.ExecuteScript(tabId, "", funcScriptTop, "");
                    int nTop = 0;
                    if (value != null) nTop = System.Convert.ToInt32(value.Value);

                    // Output example: {"ScrollLeft": 0, "ScrollTop": 480}.
                    JObject joRet = new JObject();
                    joRet["ScrollLeft"] = nLeft;
                    joRet["ScrollTop"] = nTop;

                    return joRet.ToString();
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        /// <summary>
        /// Sets the page's scroll offsets from a JSON object with optional ScrollLeft and ScrollTop
        /// properties, each defaulting to 0.
        /// </summary>
        public static void SetScroll(string scroll, string option)
        {
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    int nLeft = 0;
                    int nTop = 0;
                    // Invalid JSON is ignored, leaving both offsets at 0, so a bad argument
                    // scrolls the page to its top-left corner instead of failing.
                    try
                    {
                        JObject jo = JObject.Parse(scroll);
                        if (jo != null && jo.HasValues)
                        {
                            if (jo.ContainsKey("ScrollLeft"))
                                nLeft = jo.Value<int>("ScrollLeft");
                            if (jo.ContainsKey("ScrollTop"))
                                nTop = jo.Value<int>("ScrollTop");
                        }
                    }
                    catch (Exception)
                    {
                    }

                    String funcScriptLeft = "function(ele, input, tabId){document.documentElement.scrollLeft = input}";
                    // The value is passed as a decimal string in input and assigned inside the
                    // page. Left is set first and top second, in two separate script calls.
                    mainClient.ExecuteScript(tabId, "", funcScriptLeft, nLeft.ToString());

                    String funcScriptTop = "function(ele, input, tabId){document.documentElement.scrollTop = input}";
                    mainClient.ExecuteScript(tabId, "", funcScriptTop, nTop.ToString());

                    return;
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        //运行JavaScript, 返回JavaScript运行结果
        public static string RunJS(string sScript, bool bSync, string option)
        {
            // Runs sScript in the active tab and returns its result as text.
            if (!ChromeMessageClient.IsChromeRunning()) { throw new Exception("Chrome plugin is not active"); }


            String msg = null;
            int timeout = 120000;
            if (mainClient.Connect(timeout))
            {
                // Get tabId
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    // The script text is sent as it stands, with an empty element id and empty
                    // input. Like the scroll scripts, it is expected to be function text taking
                    // (ele, input, tabId).
                    object result = mainClient.ExecuteScript(tabId, "", sScript, "");
                    // A null result is reported as "Script Exception". Any other result is
                    // returned through ToString.
                    if (result != null)
                    {
                        return result.ToString();
                    }
                    else
                    {
                        throw new Exception("Script Exception");
                    }
                }
                else
                {
                    msg = "can not get chrome active tabid";
                }
            }
            else
            {
                msg = "can not connect to chrome plugin";
            }

            throw new Exception(msg);
        }

        private static readonly Object _lock = new Object();
        // init message client
        private static ChromeMessageClient mainClient = new ChromeMessageClient();
    }
}
