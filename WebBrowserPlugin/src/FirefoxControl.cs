/*
 * Drives a running Firefox through one shared message client that talks to a browser plugin. Each
 * public operation checks that the plugin is running and calls Connect on the static client. Most
 * then fetch the active tab id and send one or more requests for that tab or its window, throwing
 * an Exception whose message names the step that failed. Create first finds and starts
 * firefox.exe, then polls until the plugin answers. Page and element waits poll every 250 ms until
 * a deadline passes or NativeMethods.IsStop returns true, and Download runs an HTTP transfer on a
 * separate task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
namespace WebBrowserPlugin
{
    /// <summary>
    /// Static facade with no instance state; every operation goes through mainClient, so all
    /// callers share one connection and one idea of the active tab.
    /// </summary>
    class FirefoxControl
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Single client shared by every method. Each method calls Connect before using it, so a
        /// connection made by one call is what the next call finds.
        /// </summary>
        private static FireFoxMessageClient mainClient = new FireFoxMessageClient();
        /// <summary>
        /// Returns true on the first successful Connect and otherwise keeps retrying until iTimeout
        /// milliseconds have passed since entry. Each attempt passes the whole iTimeout to Connect.
        /// It never returns false: a stop request, a deadline or a failed connection all end in an
        /// exception.
        /// </summary>
        public static bool Bind(int iTimeout, string option)
        {
            DateTime dt1 = DateTime.Now;
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string shouldReturn = null;
            while (DateTime.Now.Subtract(dt1).TotalMilliseconds < iTimeout)
            {
                // Clearing the reason on every pass means that a stop request breaks out with a
                // null reason, and so gets the timeout message instead of the connect-failure
                // text.
                shouldReturn = null;
                if (NativeMethods.IsStop())
                {
                    break;
                }
                if (mainClient.Connect(iTimeout))
                {
                    return true;
                }
                // Kept as the reason to report if the deadline passes right after a failed
                // attempt.
                shouldReturn = "Can not connect to Firefox plugin";
            }
            // A null reason means the stop flag was set, or iTimeout was zero or negative so the
            // loop body never ran.
            if (shouldReturn == null)
                throw new Exception("bind operation timeout");
            throw new Exception(shouldReturn);
        }
        /// <summary>
        /// Starts Firefox on about:blank plus optional extra arguments, then waits for the plugin,
        /// connects, and loads url into the active tab. The executable comes from sBrowserPath in
        /// the option JSON when that is set. Otherwise it is looked up in the App Paths registry
        /// entries, and then in the per-version Mozilla Firefox keys under HKLM and HKCU. The
        /// iTimeOut deadline starts on entry, so time spent launching counts against it.
        /// </summary>
        public static bool Create(int iTimeOut, string url, string option)
        {
            DateTime dt1 = DateTime.Now;
            string startArgs = "";
            // option is parsed twice, once per key. Bad JSON or a missing key is ignored, which
            // leaves startArgs empty or null, and both mean no extra arguments.
            try
            {
                JObject jo = JObject.Parse(option);
                startArgs = jo.Value<string>("sStartArgs");
            }
            catch (Exception )
            {
            }
            string executeablepath = null;
            // A missing or empty sBrowserPath, including one lost to a parse failure, sends
            // control into the registry search below.
            try
            {
                JObject jo = JObject.Parse(option);
                executeablepath = jo.Value<string>("sBrowserPath");
            }
            catch (Exception)
            {
            }
            // Becomes true once a process has been started; it ends each search loop and decides
            // whether the connection phase runs at all.
            bool shouldReturn = false;
            if (string.IsNullOrEmpty(executeablepath))
            {
                // The three lists are parallel: entry i of each describes one registry lookup, so
                // they must be filled in step.
                List<RegistryKey> ROOTkeys = new List<RegistryKey>();
                List<string> REGpaths = new List<string>();
                List<string> valueNames = new List<string>();
                ROOTkeys.Add(Registry.LocalMachine);
                REGpaths.Add(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe");
                valueNames.Add("Path");
                ROOTkeys.Add(Registry.LocalMachine);
                REGpaths.Add(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe");
                valueNames.Add("Path");
                // Two lookups here: the native App Paths key, then the Wow6432Node copy.
                int max = ROOTkeys.Count;
                for (int i = 0; i < max; i++)
                {
                    try
                    {
                        object queryValue = null;
                        if (RegistryHelp.GetRegQueryValue(ROOTkeys.ElementAt(i), REGpaths.ElementAt(i), valueNames.ElementAt(i), ref queryValue))
                        {
                            // The registry value may hold a directory or a full executable path,
                            // and the two branches below handle each form; a non-string value is
                            // skipped.
                            string dir = queryValue as string;
                            if (dir != null)
                            {
                                // The arguments always begin with about:blank; with startArgs
                                // "-private" they become "about:blank -private".
                                Process myProcess = new Process();
                                myProcess.StartInfo.Arguments = "about:blank";
                                if (!string.IsNullOrEmpty(startArgs))
                                    myProcess.StartInfo.Arguments += " " + startArgs;
                                UdpLog.log(myProcess.StartInfo.Arguments);
                                // A directory value X is turned into X\firefox.exe.
                                if (Directory.Exists(dir))
                                {
                                    myProcess.StartInfo.FileName = dir;
                                    myProcess.StartInfo.FileName += "\\firefox.exe";
                                    myProcess.Start();
                                    // Allows 600 ms after the process starts before the connection
                                    // loop begins; this pause is part of the iTimeOut budget.
                                    Thread.Sleep(600);
                                    shouldReturn = true;
                                    break;
                                }
                                else if (File.Exists(dir))
                                {
                                    myProcess.StartInfo.FileName = dir;
                                    myProcess.Start();
                                    Thread.Sleep(600);
                                    shouldReturn = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed registry read or process start is logged, and the next lookup
                        // entry is tried.
                        UdpLog.log(e.ToString());
                    }
                }
                // Second strategy, used only when App Paths gave nothing that could be started. It
                // checks four roots in order: HKLM, HKLM Wow6432Node, HKCU, HKCU Wow6432Node.
                if (!shouldReturn)
                {
                    ROOTkeys.Clear();
                    REGpaths.Clear();
                    ROOTkeys.Add(Registry.LocalMachine);
                    REGpaths.Add(@"SOFTWARE\Mozilla\Mozilla Firefox");
                    ROOTkeys.Add(Registry.LocalMachine);
                    REGpaths.Add(@"SOFTWARE\Wow6432Node\Mozilla\Mozilla Firefox");
                    ROOTkeys.Add(Registry.CurrentUser);
                    REGpaths.Add(@"SOFTWARE\Mozilla\Mozilla Firefox");
                    ROOTkeys.Add(Registry.CurrentUser);
                    REGpaths.Add(@"SOFTWARE\Wow6432Node\Mozilla\Mozilla Firefox");
                    max = ROOTkeys.Count;
                    for (int i = 0; i < max; i++)
                    {
                        RegistryKey hive = null;
                        string[] names = null;
                        try
                        {
                            var ROOTkey = ROOTkeys.ElementAt(i);
                            var REGpath = REGpaths.ElementAt(i);
                            // OpenSubKey returns null for a missing key, so GetSubKeyNames then
                            // throws; the catch logs this and moves on to the next root.
                            hive = ROOTkey.OpenSubKey(REGpath);
                            names = hive.GetSubKeyNames();
                        }
                        catch (Exception e)
                        {
                            UdpLog.log(e.ToString());
                            // hive is still null when OpenSubKey was the step that failed, so only
                            // a key that was actually opened gets closed.
                            if (hive != null) hive.Close();
                            continue;
                        }
                        RegistryKey Newkey = null;
                        string PathToExe = null;
                        try
                        {
                            // Walks the version subkeys in the order the registry returns them and
                            // stops at the first whose Main subkey has a non-empty PathToExe. If
                            // any subkey lacks Main, the exception abandons the rest of this root
                            // and the catch moves on to the next root.
                            foreach (string subkey in names)
                            {
                                Newkey = null;
                                Newkey = hive.OpenSubKey(subkey + "\\Main");
                                PathToExe = Newkey.GetValue("PathToExe") as string;
                                Newkey.Close();
                                Newkey = null;
                                if (!string.IsNullOrEmpty(PathToExe))
                                {
                                    break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            UdpLog.log(e.ToString());
                            if (hive != null) hive.Close();
                            if (Newkey != null) Newkey.Close();
                            continue;
                        }
                        // The root key is released before the launch attempt, because nothing
                        // below reads it.
                        if (hive != null) hive.Close();
                        try
                        {
                            // File.Exists returns false for null, so a root where no subkey gave a
                            // path just falls through to the next root.
                            if (File.Exists(PathToExe))
                            {
                                Process myProcess = new Process();
                                myProcess.StartInfo.Arguments = "about:blank";
                                if (!string.IsNullOrEmpty(startArgs))
                                    myProcess.StartInfo.Arguments += " " + startArgs;
                                myProcess.StartInfo.FileName = PathToExe;
                                myProcess.Start();
                                Thread.Sleep(600);
                                shouldReturn = true;
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            UdpLog.log(e.ToString());
                        }
                    }
                }
            }
            else
            {
                try
                {
                    // An explicit sBrowserPath must name an existing file; unlike the registry
                    // values, a directory is not accepted here.
                    if (File.Exists(executeablepath))
                    {
                        Process myProcess = new Process();
                        myProcess.StartInfo.Arguments = "about:blank";
                        if (!string.IsNullOrEmpty(startArgs))
                            myProcess.StartInfo.Arguments += " " + startArgs;
                        myProcess.StartInfo.FileName = executeablepath;
                        myProcess.Start();
                        Thread.Sleep(600);
                        shouldReturn = true;
                    }
                }
                catch (Exception e)
                {
                    UdpLog.log(e.ToString());
                }
            }
            // Every strategy failed to start a process, so the connection phase is skipped.
            if (!shouldReturn)
                throw new Exception("can not start firefox");
            string msg = null;
            // Each pass checks, in order, the stop flag, the running plugin, Connect, PluginReady
            // and the active tab. The first failing step sets msg, and the loop sleeps 250 ms
            // before trying the whole chain again.
            while (DateTime.Now.Subtract(dt1).TotalMilliseconds < iTimeOut)
            {
                msg = null;
                if (NativeMethods.IsStop())
                {
                    break;
                }
                if (FireFoxMessageClient.IsFireFoxRunning())
                {
                    if (mainClient.Connect(iTimeOut))
                    {
                        if (mainClient.PluginReady(iTimeOut))
                        {
                            var newtabId = mainClient.GetActiveTab();
                            // A tab id greater than zero counts as valid; zero or a negative value
                            // is treated as no active tab.
                            if (newtabId > 0)
                            {
                                // With a null or empty url the new tab stays on about:blank.
                                if (url != null && url.Length != 0)
                                    mainClient.Navigation(newtabId, url);
                                return true;
                            }
                            msg = "can not get firefox active tabid";
                        }
                        else
                            msg = "firefox plugin not ready";
                    }
                    else
                        msg = "can not connect to firefox plugin";
                }
                else
                    msg = "firefox plugin may not exist";
                System.Threading.Thread.Sleep(250);
            }
            // msg is null when a stop request broke the loop, or when launching had already used
            // up iTimeOut before the first pass.
            if (msg == null)
                throw new Exception("create operation timeout");
            throw new Exception(msg);
        }
        /// <summary>
        /// Activates the first tab whose url or title matches content, after focusing the window
        /// that holds it. type must be exactly "url" or "title"; the comparison is case sensitive.
        /// The connect timeout is fixed at 12000 ms, so this method uses a shorter timeout than the
        /// 120000 ms of the other tab operations.
        /// </summary>
        public static bool SwitchTab(string type, string content, string option)
        {
            int iTimeout = 12000;
            if (type != "url" && type != "title")
                throw new Exception("Not supported type");
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string s = null;
            if (mainClient.Connect(iTimeout))
            {
                JArray qtResult = null;
                // QueryTab takes a url match in its first argument and a title match in its
                // second; the slot not used is left null.
                if (type == "url")
                    qtResult = mainClient.QueryTab(content, null);
                if (type == "title")
                    qtResult = mainClient.QueryTab(null, content);
                if (qtResult != null && qtResult.Count > 0)
                {
                    // Only the first match is used, and the array element is read as an integer
                    // tab id.
                    var tabid = (int)qtResult[0];
                    var wndId = mainClient.GetWindowId(tabid);
                    // The window is focused first and the tab activated second, so the matching
                    // tab ends up in front inside a focused window.
                    mainClient.SetWindowFocused(wndId, true);
                    mainClient.ActiveTab(tabid);

                    return true;
                }
                s = "can not query tab by " + type;
            }
            else
                s = "Can not connect to firefox plugin";
            throw new Exception(s);
        }
        /// <summary>
        /// Closes only the active tab. The connect timeout is 120000 ms, that is two minutes.
        /// </summary>
        public static void Close(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string s = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                // A result of zero or less is treated as no active tab and leads to the exception
                // below.
                var active_tabid = mainClient.GetActiveTab();
                if (active_tabid > 0)
                {
                    mainClient.CloseTab(active_tabid);
                    return;
                }
                s = "can not get firefox active tabid";
            }
            else
                s = "can not connect to firefox plugin";
            throw new Exception(s);
        }
        /// <summary>
        /// Restores the window that holds the active tab to the "normal" state and then focuses it;
        /// a minimized window has to be restored before focusing can bring it forward.
        /// </summary>
        public static void Show(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string s = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                var active_tabid = mainClient.GetActiveTab();
                if (active_tabid > 0)
                {
                    // Window operations need the window id, so the tab id is first mapped to its
                    // window.
                    var wndId = mainClient.GetWindowId(active_tabid);
                    mainClient.SetWindowState(wndId, "normal");
                    mainClient.SetWindowFocused(wndId, true);
                    return;
                }
                s = "can not get firefox active tabid";
            }
            else
                s = "can not connect to firefox plugin";
            throw new Exception(s);
        }
        /// <summary>
        /// Minimizes the window that holds the active tab; the tab stays open and active.
        /// </summary>
        public static void Hide(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string s = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                var active_tabid = mainClient.GetActiveTab();
                if (active_tabid > 0)
                {
                    var wndId = mainClient.GetWindowId(active_tabid);
                    mainClient.SetWindowState(wndId, "minimized");
                    return;
                }
                s = "can not get firefox active tabid";
            }
            else
                s = "can not connect to firefox plugin";
            throw new Exception(s);
        }
        /// <summary>
        /// Reports a usable connection. It never returns false: a missing plugin or a failed
        /// Connect throws instead.
        /// </summary>
        public static bool IsRunning(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string s = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                return true;
            }
            else
                s = "can not connect to firefox plugin";
            throw new Exception(s);
        }
        /// <summary>
        /// Resizes the window that holds the active tab to width by height, using the units of the
        /// client's SetWindowSize.
        /// </summary>
        public static void SetSize(int width, int height, bool bweb, string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string s = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                var active_tabid = mainClient.GetActiveTab();
                if (active_tabid > 0)
                {
                    var wndId = mainClient.GetWindowId(active_tabid);
                    mainClient.SetWindowSize(wndId, width, height);
                    return;
                }
                s = "can not get firefox active tabid";
            }
            else
                s = "can not connect to firefox plugin";
            throw new Exception(s);
        }
        /// <summary>
        /// History and load commands use the Navigation overload that takes a command string and a
        /// tab id, not the overload that takes a tab id and a URL.
        /// </summary>
        public static void GoForward(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string s = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                var active_tabid = mainClient.GetActiveTab();
                if (active_tabid > 0)
                {
                    mainClient.Navigation("forward", active_tabid);
                    return;
                }
                s = "can not get firefox active tabid";
            }
            else
                s = "can not connect to firefox plugin";
            throw new Exception(s);
        }
        /// <summary>
        /// Same pattern as GoForward with the "back" command.
        /// </summary>
        public static void GoBack(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string s = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                var active_tabid = mainClient.GetActiveTab();
                if (active_tabid > 0)
                {
                    mainClient.Navigation("back", active_tabid);
                    return;
                }
                s = "can not get firefox active tabid";
            }
            else
                s = "can not connect to firefox plugin";
            throw new Exception(s);
        }
        /// <summary>
        /// Same pattern with the "reload" command.
        /// </summary>
        public static void Refresh(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string s = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                var active_tabid = mainClient.GetActiveTab();
                if (active_tabid > 0)
                {
                    mainClient.Navigation("reload", active_tabid);
                    return;
                }
                s = "can not get firefox active tabid";
            }
            else
                s = "can not connect to firefox plugin";
            throw new Exception(s);
        }
        /// <summary>
        /// Same pattern with the "stop" command, sent to the active tab.
        /// </summary>
        public static void Stop(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string s = null;
            int iTimeout = 120000;
            if (mainClient.Connect(iTimeout))
            {
                var active_tabid = mainClient.GetActiveTab();
                if (active_tabid > 0)
                {
                    mainClient.Navigation("stop", active_tabid);
                    return;
                }
                s = "can not get firefox active tabid";
            }
            else
                s = "can not connect to firefox plugin";
            throw new Exception(s);
        }
        /// <summary>
        /// Loads sURL in the active tab. With bWait false the navigation runs on a task, and the
        /// method returns 0 at once. With bWait true the method polls "isready" until it gets 1 and
        /// then, if sElement holds a JSON array of element descriptions, searches for each element
        /// until all are found or iTimeOut passes. It returns the index of the first element not
        /// found, or the array length when all are found. For example, with 3 descriptions and only
        /// the second missing it returns 1, and with all found it returns 3. It also returns 0 on a
        /// stop request, on a load timeout, or when sElement is empty.
        /// </summary>
        public static int GoURL(string sURL, bool bWait, string sElement, int iTimeOut, string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            if (sURL == null)
                throw new Exception("Invalid url");
            if (sURL.Length == 0)
                throw new Exception("Invalid url");
            // One deadline covers the connect, the page-load wait and the element search together.
            DateTime dt1 = DateTime.Now;
            string shouldReturn = null;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    if (bWait)
                    {
                        mainClient.Navigation(tabId, sURL);
                        while (DateTime.Now.Subtract(dt1).TotalMilliseconds < iTimeOut)
                        {
                            if (NativeMethods.IsStop())
                            {
                                break;
                            }
                            // The same Navigation overload with "isready" works as a query; only a
                            // result of 1 ends the wait.
                            int ready = mainClient.Navigation("isready", tabId);
                            if (ready == 1)
                            {
                                break;
                            }
                            System.Threading.Thread.Sleep(250);
                        }
                        // A stop request returns 0 whether or not the page finished loading.
                        if (NativeMethods.IsStop()) return 0;
                        // Still being inside the deadline here means a ready result of 1 was seen.
                        // If the deadline has passed instead, control falls through and returns 0.
                        if (DateTime.Now.Subtract(dt1).TotalMilliseconds < iTimeOut)
                        {
                            if (sElement == null)
                                return 0;
                            if (sElement.Length == 0)
                                return 0;
                            // Malformed JSON makes JArray.Parse throw, and that exception leaves
                            // the method. An empty array falls through and returns 0.
                            JArray eps = JArray.Parse(sElement);
                            if (eps != null && eps.Count != 0)
                            {
                                // A description that yields no HTML token keeps a null parser, so
                                // its id is never looked up and it always counts as missing.
                                UiElementParser[] parsers = new UiElementParser[eps.Count];
                                for (int epsIndex = 0; epsIndex < eps.Count; epsIndex++)
                                {
                                    UiElementParser p1 = new UiElementParser(eps[epsIndex].ToString());
                                    var htoken = p1.GetHtmlToken();
                                    if (htoken != null)
                                        parsers[epsIndex] = p1;
                                    else
                                        parsers[epsIndex] = null;
                                }
                                // eleIds[i] stays null until element i is found, and found
                                // elements are not looked up again on later passes.
                                var eleIds = new string[eps.Count];
                                while (true)
                                {
                                    if (NativeMethods.IsStop())
                                    {
                                        break;
                                    }
                                    if (DateTime.Now.Subtract(dt1).TotalMilliseconds > iTimeOut)
                                        break;
                                    for (var epsIndex = 0; epsIndex < eps.Count; epsIndex++)
                                    {
                                        if (parsers[epsIndex] != null && eleIds[epsIndex] == null)
                                        {
                                            var htoken = parsers[epsIndex].GetHtmlToken();
                                            // The token's tagName, attrMap and integer index are
                                            // sent to GetElementId; a null result means the
                                            // element is not present yet.
                                            eleIds[epsIndex] = mainClient.GetElementId(tabId,
                                                 htoken["tagName"].ToString(), htoken["attrMap"],
                                                htoken.Value<int>("index"));
                                            // This break ends only the current pass. The outer
                                            // loop still sleeps, then sees the deadline at its top
                                            // and stops.
                                            if (DateTime.Now.Subtract(dt1).TotalMilliseconds > iTimeOut)
                                                break;
                                        }
                                    }
                                    bool needLoop = false;
                                    for (var eleIdsIndex = 0; eleIdsIndex < eps.Count; eleIdsIndex++)
                                    {
                                        if (eleIds[eleIdsIndex] == null)
                                        {
                                            needLoop = true;
                                            break;
                                        }
                                    }
                                    
                                    // The 250 ms pause happens even on the pass that finds the
                                    // last element, just before the loop exits.
                                    System.Threading.Thread.Sleep(250);                                    
                                    if (needLoop)
                                    {
                                        continue;
                                    }
                                    else
                                        break;
                                }
                                // The first null slot gives the result, so an element that was
                                // never parsed or never found stops the count at its position.
                                for (int eleIdsIndex = 0; eleIdsIndex < eps.Count; eleIdsIndex++)
                                {
                                    if (eleIds[eleIdsIndex] == null)
                                        return eleIdsIndex;
                                }
                                return eps.Count;
                            }
                        }
                    }
                    else
                    {
                        // Runs the navigation on a task so the caller does not wait for it; the
                        // method returns 0 without knowing whether the load succeeded.
                        Task t = new Task(()=> {
                            mainClient.Navigation(tabId, sURL);
                        });
                        t.Start();
                    }
                    return 0;
                }
                shouldReturn = "can not get firefox active tabid";
            }
            else
                shouldReturn = "can not connect to firefox plugin";
            throw new Exception(shouldReturn);
        }
        /// <summary>
        /// Works like the waiting branch of GoURL but navigates nowhere. It waits for the active
        /// tab to report ready and then, optionally, for a JSON array of elements, and returns the
        /// same values: the index of the first missing element, the array length when all are
        /// found, or 0 for a stop request, a load timeout or no elements.
        /// </summary>
        public static int WaitPage(string sElement, int iTimeOut, string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            DateTime dt1 = DateTime.Now;
            string s = null;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    while (DateTime.Now.Subtract(dt1).TotalMilliseconds < iTimeOut)
                    {
                        if (NativeMethods.IsStop())
                        {
                            break;
                        }
                        // Only a result of 1 from "isready" ends the load wait; any other value
                        // means keep polling.
                        int ready = mainClient.Navigation("isready", tabId);
                        if (ready == 1)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(250);
                    }
                    if(NativeMethods.IsStop()) return 0;
                    // Passing this check means readiness was seen before the deadline; otherwise
                    // control goes to the return of 0 below.
                    if (DateTime.Now.Subtract(dt1).TotalMilliseconds < iTimeOut){
                        if (sElement == null)
                            return 0;
                        if (sElement.Length == 0)
                            return 0;
                        JArray eps = JArray.Parse(sElement);
                        if(eps != null && eps.Count != 0){
                            // Descriptions that give no HTML token keep a null parser and always
                            // count as missing.
                            UiElementParser[] parsers = new UiElementParser[eps.Count];
                            for(int epsIndex = 0; epsIndex < eps.Count; epsIndex++){
                                UiElementParser p1 = new UiElementParser(eps[epsIndex].ToString());
                                var htoken = p1.GetHtmlToken();
                                if(htoken != null)
                                    parsers[epsIndex] = p1;
                                else parsers[epsIndex] = null;
                            }
                            var eleIds = new string[eps.Count];
                            while (true)
                            {
                                if (NativeMethods.IsStop())
                                {
                                    break;
                                }
                                if (DateTime.Now.Subtract(dt1).TotalMilliseconds > iTimeOut)
                                    break;
                                for (var epsIndex = 0; epsIndex < eps.Count; epsIndex++)
                                {
                                    if (parsers[epsIndex] != null && eleIds[epsIndex] == null)
                                    {
                                        var htoken = parsers[epsIndex].GetHtmlToken();
                                        // Lookups for elements already found are skipped; a null
                                        // id means not found yet.
                                        eleIds[epsIndex] = mainClient.GetElementId(tabId,
                                        htoken["tagName"].ToString(), htoken["attrMap"],
                                        htoken.Value<int>("index"));
                                        if (DateTime.Now.Subtract(dt1).TotalMilliseconds > iTimeOut)
                                            break;
                                    }
                                }
                                bool needLoop = false;
                                for (var eleIdsIndex = 0; eleIdsIndex < eps.Count; eleIdsIndex++)
                                {
                                    if (eleIds[eleIdsIndex] == null)
                                    {
                                        needLoop = true;
                                        break;
                                    }
                                }
                                System.Threading.Thread.Sleep(250);
                                if (needLoop)
                                    continue;
                                else
                                    break;
                            }
                            // The result is the index of the first missing element, or the count
                            // when every element has an id.
                            for (int eleIdsIndex = 0; eleIdsIndex < eps.Count; eleIdsIndex++)
                            {
                                if (eleIds[eleIdsIndex] == null)
                                    return eleIdsIndex;
                            }
                            return eps.Count;
                        }
                    }
                    return 0;
                }
                s = "can not get firefox active tabid";
            }
            else
                s = "can not connect to firefox plugin";
            throw new Exception(s);
        }
        /// <summary>
        /// Downloads sURL to sFile on a background task. With bSync false the method returns at
        /// once and reports nothing. With bSync true it waits up to iTimeOut ms and judges the
        /// outcome from the last state passed to the callback, not from the Wait result.
        /// </summary>
        public static void Download(string sURL, string sFile, bool bSync, int iTimeOut, string option)
        {
            // code starts as ERROR, so if the callback has not run by the end of the wait, the
            // ERROR branch fires with res still null and reports a timeout.
            int code = HttpFileDownload.ERROR;
            string res = null;
            // The callback records the latest message and state; the download task writes them and
            // this thread reads them after Wait.
            HttpFileDownload.notify nt = (msg, state) =>
            {
                res = msg;
                code = state;
            };
            bool bsuc = false;
            var t = new Task(() =>
            {
                bsuc = HttpFileDownload.DownloadFile(sFile, sURL, nt);
            });
            t.Start();
            if (bSync)
            {
                t.Wait(iTimeOut);
                // ERROR with a message means the download reported a failure, and ERROR without a
                // message means nothing was reported in time.
                if (code == HttpFileDownload.ERROR)
                {
                    if (res == null)
                        throw new Exception("download file timeout");
                    throw new Exception("download file error: " + res);
                }
                // A transfer still in progress when the wait ends is reported as an exception; any
                // other final state returns normally.
                if (code == HttpFileDownload.DOWNLOADING)
                    throw new Exception("file is downloading");
            }
        }
        /// <summary>
        /// Fetches the root document id of the active tab and reads its "outerhtml" attribute,
        /// returning the page markup as the plugin reports it.
        /// </summary>
        public static string GetHTML(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string shouldReturn = null;
            if (mainClient.Connect(120000))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    var root = mainClient.GetRootDocument(tabId);
                    return mainClient.GetElementAttr(tabId, root, "outerhtml");
                }
                shouldReturn = "can not get firefox active tabid";
            }
            else
                shouldReturn = "can not connect to firefox plugin";
            throw new Exception(shouldReturn);
        }
        /// <summary>
        /// Passes an empty element id so that "url" is read as a property of the whole page, not of
        /// an element.
        /// </summary>
        public static string GetURL(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string shouldReturn = null;
            if (mainClient.Connect(120000))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    return mainClient.GetElementAttr(tabId, "", "url");
                }
                shouldReturn = "can not get firefox active tabid";
            }
            else
                shouldReturn = "can not connect to firefox plugin";
            throw new Exception(shouldReturn);
        }
        /// <summary>
        /// Reads the page-level "title" attribute by passing an empty element id.
        /// </summary>
        public static string GetTitle(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string shouldReturn = null;
            if (mainClient.Connect(120000))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    return mainClient.GetElementAttr(tabId, "", "title"); ;
                }
                shouldReturn = "can not get firefox active tabid";
            }
            else
                shouldReturn = "can not connect to firefox plugin";
            throw new Exception(shouldReturn);
        }
        /// <summary>
        /// Returns the active tab's cookies as a JSON object string, or throws when the plugin
        /// gives back null.
        /// </summary>
        public static string GetCookies(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string shouldReturn = null;
            if (mainClient.Connect(120000))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    string cookie = mainClient.GetElementAttr(tabId, "", "cookie");
                    if (cookie != null)
                    {
                        // The document.cookie string is split on ';' and then at the first '=',
                        // and values keep their original spacing. For example, "a=1; b=x=y" gives
                        // {"a":"1","b":"x=y"}.
                        var cks = cookie.Split(new char[] { ';' });
                        JObject joo = new JObject();
                        for (int i = 0; i < cks.Length; i++)
                        {
                            var ss = cks[i].Split(new char[] { '=' }, 2);
                            if (ss != null && ss.Length == 2)
                            {
                                // Keys are trimmed, and a later cookie with the same name
                                // overwrites an earlier one, so "a=1; a=2" gives {"a":"2"}. Pieces
                                // with no '=' are dropped.
                                joo[ss[0].Trim()] = ss[1];
                            }
                        }
                        return joo.ToString();
                    }
                    shouldReturn = "can not get cookies from tab";
                }
                else
                    shouldReturn = "can not get firefox active tabid";
            }
            else
                shouldReturn = "can not connect to firefox plugin";
            throw new Exception(shouldReturn);
        }
        /// <summary>
        /// Writes cookies to the active tab's page through the page-level "cookie" attribute. A
        /// null or empty argument, or an empty JSON object, writes an empty string. Otherwise each
        /// property of the JSON object is written as its own "key=value" assignment, in property
        /// order.
        /// </summary>
        public static void SetCookies(string cookie, string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string s = null;
            if (mainClient.Connect(120000))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    if (string.IsNullOrEmpty(cookie))
                    {
                        mainClient.SetElementAttr(tabId, "", "cookie", "");
                    }
                    else
                    {
                        // JObject.Parse throws on malformed JSON or on JSON that is not an object,
                        // and that exception leaves the method.
                        JObject joo = JObject.Parse(cookie);
                        if (joo != null)
                        {
                            if (!joo.HasValues)
                            {
                                mainClient.SetElementAttr(tabId, "", "cookie", "");
                                return;
                            }
                            var enu = joo.GetEnumerator();
                            while (enu.MoveNext())
                            {
                                string key = enu.Current.Key;
                                // JToken.ToString gives the raw text of a string value, so
                                // {"a":"1","b":2} writes "a=1" and then "b=2".
                                string value = enu.Current.Value.ToString();
                                mainClient.SetElementAttr(tabId, "", "cookie", key + "=" + value);
                            }
                        }
                        else
                        {
                            throw new Exception("param 'cookie' is invalid");
                        }
                    }
                    return;
                }
                s = "can not get firefox active tabid";
            }
            else
                s = "can not connect to firefox plugin";
            throw new Exception(s);
        }
        /// <summary>
        /// Saves an image of the Firefox window that shows the active tab to path, either the whole
        /// window or a sub-rectangle given as JSON with x, y, width and height relative to the
        /// window. The image goes to a temporary file first and is then moved over path. Failures
        /// in the capture phase are rethrown as a new exception that carries the full text of the
        /// original.
        /// </summary>
        public static void ScreenShot(string path, string rect, string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string shouldReturn = null;
            if (mainClient.Connect(120000))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    string temppath = "";
                    try{
                        // path must name a file, its directory must exist, and it must have an
                        // extension; each check throws a specific message.
                        if (Directory.Exists(path))
                            throw new Exception("path should not be a directory");
                        var dir = Path.GetDirectoryName(path);
                        if(string.IsNullOrEmpty(dir))
                            throw new Exception("can not parse the path to get directory");
                        if (!Directory.Exists(dir))
                            throw new Exception("directory not exist");
                        string ext = Path.GetExtension(path);               
                        if(string.IsNullOrEmpty(ext))
                            throw new Exception("must have a image extention");
                        // Creating and then deleting a uniquely named file with CreateNew proves
                        // the directory is writable before any window is touched; a failure here
                        // leaves the method.
                        var testfile = dir + "\\" +Guid.NewGuid().ToString() + ".txt";
                        var fs = File.Open(testfile, FileMode.CreateNew);
                        fs.Close();
                        File.Delete(testfile);
                        // The temporary image sits in the target directory, so the final File.Move
                        // stays within one directory.
                        temppath = dir + "\\" + Guid.NewGuid().ToString() +"."+ ext;
                        UdpLog.log("temp path "+temppath);
                    }catch (Exception)
                    {
                        throw;
                    }                    
                    try
                    {
                        float p1 = 96;
                        // offset works out to (int)(96 / 96.0 * 100) = 100. Each later scaling x *
                        // 100 / 100 + 0.5, truncated, gives x back for non-negative values, for
                        // example 37 becomes 37.5 and then 37.
                        double offset = (int)(p1 / 96.0 * 100);
                        var wid = mainClient.GetWindowId(tabId);
                        // Three rounds of tab activation and window focus, 250 ms apart, take
                        // about 750 ms before the window handles are read.
                        for (int c = 0; c < 3;c++)
                        {
                            mainClient.ActiveTab(tabId);
                            mainClient.SetWindowFocused(wid, true);
                            System.Threading.Thread.Sleep(250);
                        }
                        List<IntPtr> pids = null;
                        // pids receives the window handles that WindowHelper.FindProcessWindow
                        // returns for the "firefox" process name and the MozillaWindowClass class;
                        // each visible one is brought to the foreground.
                        WindowHelper.FindProcessWindow("firefox", "MozillaWindowClass",ref pids);
                        foreach (var item in pids)
                        {
                            // The GWL_STYLE bits are tested for WS_VISIBLE, so hidden windows are
                            // left alone.
                            NativeMethods.WND_STYLE style = (NativeMethods.WND_STYLE)NativeMethods.GetWindowLong(item, NativeMethods.GWL.GWL_STYLE);
                            if ((style & NativeMethods.WND_STYLE.WS_VISIBLE) == NativeMethods.WND_STYLE.WS_VISIBLE)
                            {
                                WindowHelper.SetForegroundWindow(item);
                            }
                        }
                        // Activating and focusing once more after all visible windows were raised
                        // puts the target window in front again.
                        mainClient.ActiveTab(tabId);
                        mainClient.SetWindowFocused(wid, true);
                        var wnd = NativeMethods.GetForegroundWindow();
                        // The foreground window must be one of the collected handles; otherwise
                        // the message gives its handle in hex and its class name.
                        if (pids.IndexOf(wnd) < 0)
                        {
                            StringBuilder cls = new StringBuilder(512);
                            NativeMethods.GetClassName(wnd, cls, 512);
                            throw new Exception(string.Format("the front window is not a firefox window, handle {0:X}, class {1}", wnd, cls));
                        }   
                        var ele = AutomationElement.FromHandle(wnd);
                        if (ele == (AutomationElement)null)
                            throw new Exception("Can not get AutomationElement");
                        // UI Automation's BoundingRectangle is in screen coordinates, and casting
                        // its double edges to int truncates them.
                        var val = ele.GetCurrentPropertyValue(AutomationElement.BoundingRectangleProperty);
                        if (val == AutomationElement.NotSupported)
                            throw new Exception("Can not get BoundingRectangleProperty");
                        Rect rct = (Rect)val;
                        int x1 = (int)rct.Left;
                        x1 = (int)(x1 * offset/100d + 0.5);
                        int y1 = (int)rct.Top;
                        y1 = (int)(y1 * offset / 100d + 0.5);
                        int x2 = (int)rct.Right;
                        x2 = (int)(x2 * offset / 100d + 0.5);
                        int y2 = (int)rct.Bottom;
                        y2 = (int)(y2 * offset / 100d + 0.5);
                        WindowHelper.SetForegroundWindow(wnd);

                        // -1 stays in place only if no capture runs; any negative CreateImg result
                        // is treated as a failure.
                        int result = -1;
                        // With no rect the whole window, from corner (x1, y1) to corner (x2, y2),
                        // is captured.
                        if (rect == null
                            || (rect != null && rect.Length == 0))
                            result = ImageHelper.CreateImg(temppath, x1, y1, x2, y2);
                        else
                        {
                            var obj = JObject.Parse(rect);
                            if (obj != null && obj.HasValues)
                            {
                                int x = obj.Value<int>("x");
                                int y = obj.Value<int>("y");
                                int width = obj.Value<int>("width");
                                int height = obj.Value<int>("height");
                                // Negative values are rejected. A zero width or height falls back
                                // to capturing the whole window.
                                if (x < 0 || y < 0 || width < 0 || height < 0)
                                    throw new Exception("parameter 'rect' has minus number");
                                if (width == 0 || height == 0)
                                {
                                    result = ImageHelper.CreateImg(temppath, x1, y1, x2, y2);
                                }
                                else
                                {
                                    x = (int)(x * offset / 100d + 0.5);
                                    y = (int)(y * offset / 100d + 0.5);
                                    width = (int)(width * offset / 100d + 0.5);
                                    height = (int)(height * offset / 100d + 0.5);
                                    // The corners are inclusive. With the window at (200, 100) and
                                    // rect x=10, y=20, width=100, height=50, the capture spans
                                    // (210, 120) to (309, 169).
                                    result = ImageHelper.CreateImg(temppath, x1 + x, y1 + y, x1 + x + width - 1, y1 + y + height - 1);
                                }
                            }
                            else
                            {
                                throw new Exception("param 'rect' is invalid");
                            }
                        }

                        if (result < 0)
                        {
                            try
                            {
                                // The temporary file is removed on failure, and any error from
                                // deleting it is ignored so that the capture error is what gets
                                // reported.
                                File.Delete(temppath);
                            }
                            catch (Exception) { }
                            throw new Exception("can not create screen shot " + path);
                        }
                        try
                        {
                            // File.Move throws if the destination already exists, so any old file
                            // at path is deleted first, ignoring errors.
                            File.Delete(path);
                        }
                        catch (Exception) { }
                        File.Move(temppath, path);
                        return;
                    }
                    catch (Exception e)
                    {
                        // Every exception from the capture phase, including the ones thrown above,
                        // is turned into its full ToString text for the final exception.
                        shouldReturn = e.ToString();
                    }
                }
                else
                    shouldReturn = "can not get firefox active tabid";
            }
            else
                shouldReturn = "can not connect to firefox plugin";
            throw new Exception(shouldReturn);
        }
        /// <summary>
        /// Runs two scripts in the active tab to read document.documentElement.scrollLeft and
        /// scrollTop and returns them as {"ScrollLeft":..,"ScrollTop":..}. A null script result
        /// counts as 0.
        /// </summary>
        public static string GetScroll(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string shouldReturn = null;
            if (mainClient.Connect(120000))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    JValue jv = null;
                    var script = @"function(ele, input, tabId){return document.documentElement.scrollLeft}";
                    // ExecuteScript takes the tab id, an element id (empty here), the script text
                    // and an input string. The script is written as a function of (ele, input,
                    // tabId).
                    jv = (JValue)mainClient.ExecuteScript(tabId, "", script, "");
                    int ScrollLeft = 0;
                    if (jv != null)
                        ScrollLeft = Convert.ToInt32(jv.Value);
                    var script1 = @"function(ele, input, tabId){return document.documentElement.scrollTop}";
                    jv = (JValue)mainClient.ExecuteScript(tabId, "", script1, "");
                    int ScrollTop = 0;
                    if (jv != null)
                        ScrollTop = Convert.ToInt32(jv.Value);

                    JObject joo = new JObject();
                    joo["ScrollLeft"] = ScrollLeft;
                    joo["ScrollTop"] = ScrollTop;
                    return joo.ToString();
                }
                shouldReturn = "can not get firefox active tabid";
            }
            else
                shouldReturn = "can not connect to firefox plugin";
            throw new Exception(shouldReturn);
        }
        /// <summary>
        /// Sets the page scroll position from JSON with optional ScrollLeft and ScrollTop.
        /// Malformed JSON, or a missing key, leaves that value at 0, so bad input scrolls toward
        /// the top-left corner.
        /// </summary>
        public static void SetScroll(string scroll, string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string s = null;
            if (mainClient.Connect(120000))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    int ScrollLeft = 0;
                    int ScrollTop = 0;
                    try
                    {
                        JObject joo = JObject.Parse(scroll);
                        if (joo != null && joo.HasValues)
                        {
                            if (joo.ContainsKey("ScrollLeft"))
                                ScrollLeft = joo.Value<int>("ScrollLeft");
                            if (joo.ContainsKey("ScrollTop"))
                                ScrollTop = joo.Value<int>("ScrollTop");
                        }
                    }
                    catch (Exception) { }

                    var script = @"function(ele, input, tabId){document.documentElement.scrollLeft = input}";
                    // The number travels as the input string and is assigned inside the page
                    // script; the horizontal position is set first, then the vertical one.
                    mainClient.ExecuteScript(tabId, "", script, ScrollLeft.ToString());
                    var script1 = @"function(ele, input, tabId){document.documentElement.scrollTop = input}";
                    mainClient.ExecuteScript(tabId, "", script1, ScrollTop.ToString());
                    return;
                }
                s = "can not get firefox active tabid";
            }
            else
                s = "can not connect to firefox plugin";
            throw new Exception(s);
        }
        /// <summary>
        /// Runs sScript in the active tab and returns the string form of its result; a null result
        /// is reported as a script exception.
        /// </summary>
        public static string RunJS(string sScript, bool bSync, string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning())
                throw new Exception("Firefox plugin is not active");
            string shouldReturn = null;
            if (mainClient.Connect(120000))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    // An empty element id and empty input are passed, so the script runs against
                    // the page itself.
                    object v = mainClient.ExecuteScript(tabId, "", sScript,"");
                    if (v != null)
                    {
                        return v.ToString();
                    }
                    else
                        throw new Exception("Script Exception");
                }
                shouldReturn = "can not get firefox active tabid";
            }
            else
                shouldReturn = "can not connect to firefox plugin";
            throw new Exception(shouldReturn);
        }
    }
}
