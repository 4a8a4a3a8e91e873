/*
 * Hosts a loopback WebSocket server and turns mouse, key and right-click events into JSON results
 * for the recording request at the head of a shared message queue. Plugin modules are read from
 * config.json files under .\support once, when the class is first initialized, and their list
 * position becomes a plugin index. OnStart must run first, since it creates the queue and the
 * server. _nRecordStatus, set by the record-begin and enter/leave handlers, decides whether the
 * IE, desktop or plugin object builds each record. Results go to the _outputs delegate with a flag
 * marking them final, and final results dequeue their message. The later methods resolve a "wnd"
 * selector path to a window and pass table extraction to the IE helper, a plugin module or UI
 * Automation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows.Automation;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;
using Accessibility;
using System.Linq;

namespace ServerPlugins
{
    /// <summary>
    /// Singleton: the constructor is private, and the single object is created eagerly in Instance.
    /// </summary>
    class DeputyServer
    {
        private const string CLASS_NAME = "DeputyServer";

        /// <summary>
        /// Command values. UIR_MSG_RECORD_STOP is compared with the queued message's command to
        /// choose the highlight-text capture path in OnRecordBegin and OnClick.
        /// </summary>
        public const int UIR_MSG_RECORD_STOP = 1280;
        public const int UIR_MSG_RECORD_START = 1281;
        public const int UIR_MSG_CAP_BEGIN = 1296;
        public const int UIR_MSG_CAP_CLICK = 1297;
        public const int UIR_MSG_LANG_SWITCH = 1328;
        /// <summary>
        /// Posted to the thread id given to OnStart when a plugin highlight query fails, with the
        /// plugin index as wParam and the status as lParam.
        /// </summary>
        public const int UIR_MSG_PLUGIN_EXCEPTION = 1535;

        /// <summary>
        /// Each flag is a distinct power of two (1, 2, 4, 8, 16, 32), so they can be ORed into one
        /// mask and tested bit by bit.
        /// </summary>
        public const int CONFIG_MOUSE_HOOK = 1;
        public const int CONFIG_KEY_HOOK = 2;
        public const int CONFIG_EVENT_TRANSPARENT = 4;
        public const int CONFIG_CREATE_MASK = 8;
        public const int CONFIG_HIGH_TOPWINDOW_ONLY = 16;
        public const int CONFIG_HIGH_SCREEN_ONLY = 32;

        /// <summary>
        /// Same value as the KEY_ESC constant that OnKey checks before any recording work.
        /// </summary>
        public const int QUIT_KEY_ESC = 27;
        /// <summary>
        /// Used by Quit as the ReqId of the synthesized exit message when no request is queued.
        /// </summary>
        public const int QUIT_DEFAULT_ID = 65535;
        /// <summary>
        /// Record statuses at or above this value encode a plugin index as status minus 256. For
        /// example, plugin index 2 is status 258, and OnClick and GetPluginHighLightRect recover
        /// index 2 from it.
        /// </summary>
        public const int PLUGIN_STATUS_BASE = 256;

        public static readonly DeputyServer Instance = new DeputyServer();

        /// <summary>
        /// Receives each result as a JSON string plus a flag that is true for a final result. Every
        /// call site checks it for null, so results are dropped while it is unset.
        /// </summary>
        public OutputEventHandler _outputs;
        /// <summary>
        /// Non-generic queue whose head is the RecordMessage currently being recorded. Readers cast
        /// the head to RecordMessage, so only that type may be enqueued. OnStart creates it, so
        /// OnStart must run before any event handler.
        /// </summary>
        public Queue _msgq;
        /// <summary>
        /// Thread id passed to OnStart, and the target of PostThreadMessage when a plugin exception
        /// is reported.
        /// </summary>
        public int _nThreadId;
        /// <summary>
        /// Holds a RecordStatus value, or PLUGIN_STATUS_BASE plus a plugin index while the cursor
        /// is inside a supported plugin window.
        /// </summary>
        public int _nRecordStatus;
        private WebSocketServer _wssv;

        private DeputyServer()
        {

        }
        /// <summary>
        /// The finalizer only writes a console line and releases nothing.
        /// </summary>
        ~DeputyServer()
        {
            Console.WriteLine("destruct DeputyServer");
        }

        /// <summary>
        /// Static initializer, so the directory scan runs once, when the class is first
        /// initialized. List order gives the plugin indices that are stored in _nRecordStatus.
        /// </summary>
        private static List<PluginModule> _pluginModules = LoadPluginModules();
        /// <summary>
        /// Scans each subdirectory of .\support, relative to the current directory, for
        /// config.json. A module is added only when the file named by mod_filename exists, the four
        /// keys are present, on_off is present and nonzero, and mod_lang is "stdc" or "dotnet". Any
        /// other mod_lang is skipped with no message. An exception while reading one directory is
        /// printed, and the scan goes on with the next directory, so one bad config cannot stop the
        /// rest from loading.
        /// </summary>
        private static List<PluginModule> LoadPluginModules()
        {
            List<PluginModule> pms = new List<PluginModule>();
            if (Directory.Exists(".\\support"))
            {
                DirectoryInfo di = new DirectoryInfo(".\\support");
                foreach (DirectoryInfo d in di.GetDirectories())
                {
                    string configPath = d.FullName + "\\config.json";
                    if (File.Exists(configPath))
                    {
                        try
                        {
                            JObject jConfig = JObject.Parse(File.ReadAllText(configPath, Encoding.UTF8));
                            // If mod_filename is absent, the null string appends nothing and the
                            // path is the directory plus a separator. File.Exists reports false
                            // for a directory, so that plugin is skipped.
                            string mod_path = d.FullName + "\\" + (string)jConfig["mod_filename"];
                            if (!File.Exists(mod_path))
                            {
                                Console.WriteLine(mod_path + " not exist.");
                                continue;
                            }
                            if ((jConfig.Property("key_classes") == null)
                                || (jConfig.Property("process_filter") == null) 
                                || (jConfig.Property("selector_field") == null)
                                || (jConfig.Property("mod_lang") == null))
                            {
                                Console.WriteLine("Plugin config error.");
                                continue;
                            }
                            // A missing on_off key counts the same as 0: the plugin is quietly
                            // left out.
                            if (jConfig.Property("on_off") == null
                                || (int)jConfig["on_off"] == 0)
                            {
                                continue;
                            }
                            // The cast throws if key_classes is not an array, and the catch below
                            // then skips this directory.
                            JArray jClasses = (JArray)jConfig["key_classes"];

                            // mixed_mode_classes is optional, and an empty array gives the module
                            // no mixed-mode classes.
                            JArray jMixedModeClasses = new JArray();
                            if (jConfig.Property("mixed_mode_classes") != null)
                            {
                                jMixedModeClasses = (JArray)jConfig["mixed_mode_classes"];
                            }
                            string process_filter = (string)jConfig["process_filter"];
                            string selector_field = (string)jConfig["selector_field"];
                            string mod_lang = (string)jConfig["mod_lang"];
                            // The comparison is exact and case-sensitive, so "STDC" matches
                            // neither branch.
                            if ("stdc" == mod_lang)
                            {
                                pms.Add(new PluginSTDCModule(jClasses.ToObject<List<string>>().ToArray(), jMixedModeClasses.ToObject<List<string>>().ToArray(),
                                    process_filter, selector_field, mod_path));
                            }
                            else if ("dotnet" == mod_lang)
                            {
                                pms.Add(new PluginDotNetModule(jClasses.ToObject<List<string>>().ToArray(),  jMixedModeClasses.ToObject<List<string>>().ToArray(),
                                    process_filter, selector_field, mod_path));
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);
                        }
                    }
                }
            }
            return pms;
        }

        /// <summary>
        /// Stores the thread id and DPI scale, creates the queue, and binds a WebSocket server to
        /// the loopback address only, with four service paths. If constructing or starting the
        /// server throws, the error is logged and false is returned, with the queue already created
        /// and the status unchanged. Only on success is the status set to Stopped.
        /// </summary>
        public bool OnStart(int tid, int port, int dpiScale)
        {
            Logger.Instance.D(CLASS_NAME, "Final port = " + port);
            _nThreadId = tid;
            _nCurrentDPIScale = dpiScale;
            _msgq = new Queue();
            try
            {
                _wssv = new WebSocketServer(System.Net.IPAddress.Loopback, port);
                _wssv.AddWebSocketService<Recorder>("/Recorder");
                _wssv.AddWebSocketService<Engine>("/Engine");
                _wssv.AddWebSocketService<Encryptor>("/Encryptor");
                _wssv.AddWebSocketService<Utils>("/Utils");
                _wssv.Start();
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, e.Message);
                return false;
            }
            _nRecordStatus = (int)RecordStatus.Stopped;
            return true;
        }
        /// <summary>
        /// Uses the server that OnStart assigned, so OnStart must have run first.
        /// </summary>
        public void OnStop()
        {
            _wssv.Stop();
        }

        /// <summary>
        /// True once OnRecordBegin has queued the GetWord thread. OnRecordEnd uses it to decide
        /// whether to post WM_QUIT to that thread.
        /// </summary>
        private bool _bUseGetWord;
        /// <summary>
        /// The press position is saved on WM_LBUTTONDOWN and passed to OnClick as the start point
        /// on WM_LBUTTONUP. Together with the release point it forms a drag rectangle.
        /// </summary>
        private int _startX;
        private int _startY;
        /// <summary>
        /// Written by OnHighlightReady and read by the waiter thread that OnClick starts. _textWait
        /// is the event that hands the text from the first to the second.
        /// </summary>
        private string _textCached;
        private EventWaitHandle _textWait;
        private Thread _textThread;
        /// <summary>
        /// Stays 100 until OnStart stores the scale it is given.
        /// </summary>
        public int _nCurrentDPIScale = 100;
        /// <summary>
        /// Runs on a thread-pool thread: it starts GetWord with this thread's id, then pumps
        /// messages until GetMessage returns 0 on WM_QUIT or -1 on error. OnRecordEnd ends the loop
        /// by posting WM_QUIT to GetWord.Instance.WordThreadId. GetWord is stopped on this same
        /// thread after the loop.
        /// </summary>
        private static void SetWord(object state)
        {
            GetWord w = (GetWord)state;
            w.Start(Kernel32.GetCurrentThreadId());

            User32.tagMSG msg;
            while (User32.GetMessage(out msg, IntPtr.Zero, 0, 0) > 0)
            {
                if (msg.message == (int)WindowsMessages.WM_QUIT)
                {
                    break;
                }
                User32.TranslateMessage(ref msg);
                User32.DispatchMessage(ref msg);
            }
            w.Stop();
            Console.WriteLine("WORD stoped.");
        }

        /// <summary>
        /// Callback from GetWord. A double-click is first sent to OnHighlightReady, whose return
        /// value becomes this method's result; every other message returns 0. Position comes from
        /// the physical cursor, not from lParam. Press at (100,200) and release at (300,250) call
        /// OnClick(300, 250, 100, 200).
        /// </summary>
        private int OnMouseMonitor(int wParam, int lParam)
        {
            Console.WriteLine("mouse,{0},{1}", wParam, lParam);
            int fret = 0;
            if (wParam == (int)WindowsMessages.WM_LBUTTONDBLCLK)
            {
                fret = OnHighlightReady(wParam, lParam);
            }

            User32.POINT p = new User32.POINT(-1, -1);
            User32.GetPhysicalCursorPos(out p);

            if (wParam == (int)WindowsMessages.WM_LBUTTONUP)
            {
                OnClick(p.x, p.y, _startX, _startY);
            }
            else if (wParam == (int)WindowsMessages.WM_LBUTTONDOWN)
            {
                _startX = p.x;
                _startY = p.y;
            }
            return fret;
        }
        /// <summary>
        /// wParam packs a window handle in its upper 16 bits and the first argument for
        /// GetHighlightText2 in its lower 16. The int is promoted to long by the unsigned mask, so
        /// a negative wParam still yields 0..65535. For example, 0x00120034 gives hWnd 0x12 and low
        /// part 0x34.
        /// </summary>
        private int OnHighlightReady(int wParam, int lParam)
        {
            int hWnd = (int)((wParam & 0xffff0000) >> 16);
            string text = "";
            if (GetWord.GetHighlightText2(wParam & 0xffff, hWnd, out text))
            {
                // The text is cloned before FreeString releases the string returned by
                // GetHighlightText2. Only non-empty text signals the waiting thread. Success
                // returns 0 even when the text is empty, and failure returns 1.
                _textCached = (string)text.Clone();
                GetWord.FreeString(out text);
                Console.WriteLine("===>" + _textCached);

                if (_textCached != null && _textCached.Length > 0)
                {
                    _textWait.Set();
                }
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Sets the Started status. Only when the head request is a RECORD_STOP command does it
        /// hook the GetWord mouse and highlight callbacks and start the message-loop thread. Those
        /// callbacks are what feed highlighted text into OnClick's capture path.
        /// </summary>
        public void OnRecordBegin()
        {
            _nRecordStatus = (int)RecordStatus.Started;
            if (_msgq.Count > 0 && ((RecordMessage)_msgq.Peek()).command == UIR_MSG_RECORD_STOP)
            {
                _bUseGetWord = true;
                GetWord.Instance._callbackMouseMonitor = OnMouseMonitor;
                GetWord.Instance._callbackHighlightReady = OnHighlightReady;
                ThreadPool.QueueUserWorkItem(SetWord, GetWord.Instance);
            }
        }
        /// <summary>
        /// Clears the queue without sending any output for the pending requests. It then stops
        /// recording, ends the GetWord message loop if one was started, and resets the flag so a
        /// later OnRecordEnd posts nothing.
        /// </summary>
        public void OnRecordEnd()
        {
            _msgq.Clear();
            _nRecordStatus = (int)RecordStatus.Stopped;
            if (_bUseGetWord)
            {
                Console.WriteLine("post word quit");
                User32.PostThreadMessage(GetWord.Instance.WordThreadId, (int)WindowsMessages.WM_QUIT, 0, 0);
            }
            _bUseGetWord = false;
        }
        /// <summary>
        /// Chooses the record builder by status: IE, desktop (disposed after use), or the plugin at
        /// index status minus 256. The builder fills the head message through ref. When the build
        /// succeeds, the command decides whether the result is streamed, sent once, or sent after
        /// the last step. Any other status, such as Stopped, leaves bResult false, so nothing is
        /// sent.
        /// </summary>
        public void OnClick(int x, int y, int iStartX, int iStartY)
        {
            // moduleName is set before a builder runs, so the catch block can tell which path
            // failed.
            string moduleName = "";
            try
            {
                if (_msgq.Count > 0)
                {
                    RecordMessage msg = (RecordMessage)_msgq.Peek();
                    bool bResult = false;
                    if (_nRecordStatus == (int)RecordStatus.Entered_IE)
                    {
                        moduleName = "ie";
                        Console.WriteLine("onclick=>IE");
                        BrowserIEObject ieObj = new BrowserIEObject(x, y, iStartX, iStartY);
                        bResult = ieObj.BuildClickRecord(ref msg);
                    }
                    else if (_nRecordStatus == (int)RecordStatus.Started)
                    {
                        moduleName = "desktop";
                        Console.WriteLine("onclick=>DESK");
                        using (DesktopObject deskObj = new DesktopObject(x, y, iStartX, iStartY))
                        {
                            bResult = deskObj.BuildClickRecord(ref msg);
                        }
                    }
                    else if (_nRecordStatus >= PLUGIN_STATUS_BASE)
                    {
                        int idx = _nRecordStatus - PLUGIN_STATUS_BASE;
                        moduleName = GetModuleNameByIndex(idx);
                        PluginTemplateObject pluginObj = new PluginTemplateObject(_pluginModules[idx], x, y, iStartX, iStartY);
                        bResult = pluginObj.BuildClickRecord(ref msg);
                    }

                    // A failed build sends nothing and leaves the message at the head of the
                    // queue.
                    if (bResult)
                    {
                        // AutoRecord is streamed as a non-final output and the message stays at the
                        // head of the queue.
                        if (msg.command == (int)RecordCommands.AutoRecord)
                        {
                            if (null != _outputs)
                            {
                                _outputs(JsonConvert.SerializeObject(msg.result), false);
                            }
                        }
                        else if (msg.command == UIR_MSG_RECORD_STOP)
                        {
                            // Text capture: the result is sent from a separate thread that waits
                            // up to 300 ms for OnHighlightReady to signal non-empty text, which it
                            // stores as Ext.text. The result is sent as final whether or not the
                            // wait succeeds. An exception inside the thread is swallowed, so no
                            // output is sent in that case.
                            JObject textResult = msg.result;
                            _textCached = "";
                            _textWait = new AutoResetEvent(false);
                            _textThread = new Thread(delegate ()
                            {
                                try
                                {
                                    if (_textWait.WaitOne(300))
                                    {
                                        if (_textCached != null && _textCached.Length > 0)
                                        {
                                            textResult.Value<JObject>("Ext")["text"] = _textCached;
                                        }
                                    }
                                    if (null != _outputs)
                                    {
                                        _outputs(JsonConvert.SerializeObject(textResult), true);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            });
                            _textThread.Start();
                            // The message is dequeued at once on this thread, without waiting for
                            // the text thread; that thread holds its own reference to the result.
                            _msgq.Dequeue();
                        }
                        else if (msg.command == (int)RecordCommands.StepRecordScreenRect)
                        {
                            // The drag rectangle is normalized so that width and height are never
                            // negative. Press at (300,250) and release at (100,200) give x 100, y
                            // 200, width 200, height 50. The screen resolution is added next to
                            // it.
                            JObject dataResult = msg.result;
                            JObject dataResultExt = dataResult.Value<JObject>("Ext");

                            JObject dataResultExtRect = new JObject();
                            dataResultExtRect["x"] = Math.Min(x, iStartX);
                            dataResultExtRect["y"] = Math.Min(y, iStartY);
                            dataResultExtRect["width"] = Math.Abs(x - iStartX);
                            dataResultExtRect["height"] = Math.Abs(y - iStartY);
                            dataResultExt["rect"] = dataResultExtRect;

                            User32.SIZE dataResultExtImgSize = Common.ScreenSize;
                            JObject dataResultExtImgSizeObj = new JObject();
                            dataResultExtImgSizeObj["width"] = dataResultExtImgSize.cx;
                            dataResultExtImgSizeObj["height"] = dataResultExtImgSize.cy;
                            dataResultExt["resolution"] = dataResultExtImgSizeObj;

                            if (null != _outputs)
                            {
                                _outputs(JsonConvert.SerializeObject(dataResult), true);
                            }
                            _msgq.Dequeue();
                        }
                        else
                        {
                            // Multi-step recording: each successful click consumes the first
                            // pending action. With three actions, the third successful click sends
                            // the final result and dequeues the message.
                            msg.actions.RemoveAt(0);
                            if (msg.actions.Count == 0)
                            {
                                if (null != _outputs)
                                {
                                    _outputs(JsonConvert.SerializeObject(msg.result), true);
                                }
                                _msgq.Dequeue();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Logger.Instance.E(CLASS_NAME, ex.Message);
                // An exception text holding a %EltaRenExp:name% marker is reported as "module,name"
                // so the receiver knows which module failed; anything else quits with a bare
                // status 1.
                Match m = Regex.Match(ex.ToString(), @"%EltaRenExp:(\w+)%", RegexOptions.Multiline);
                if (null != m && m.Groups.Count > 1)
                {
                    Quit(1, moduleName + ',' + m.Groups[1].Value);
                }
                else
                {
                    Quit(1);
                }
            }
        }
        /// <summary>
        /// Right-clicks are recorded only in the desktop Started status, with the click point used
        /// as both start and end. Only AutoRecord results are sent, as non-final output, and this
        /// method never dequeues. An exception quits with status 0.
        /// </summary>
        public void OnRightClick(int x, int y)
        {
            try
            {
                if (_msgq.Count > 0)
                {
                    RecordMessage msg = (RecordMessage)_msgq.Peek();
                    bool bResult = false;
                    if (_nRecordStatus == (int)RecordStatus.Started)
                    {
                        using (DesktopObject deskObj = new DesktopObject(x, y, x, y))
                        {
                            bResult = deskObj.BuildRightClickRecord(ref msg);
                        }
                    }
                    if (bResult && msg.command == (int)RecordCommands.AutoRecord)
                    {
                        if (null != _outputs)
                        {
                            _outputs(JsonConvert.SerializeObject(msg.result), false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Quit();
            }
        }
        /// <summary>
        /// ESC quits with status 0 before any recording work. IE and desktop statuses build a key
        /// record with the point set to -1,-1 and the start to 0,0; a plugin status builds no key
        /// record. Only AutoRecord results are sent, as non-final output, and the message is never
        /// dequeued here.
        /// </summary>
        public void OnKey(int k)
        {
            const int KEY_ESC = 0x1B;
            if (k == KEY_ESC)
            {
                Quit();
                return;
            }
            try
            {
                if (_msgq.Count > 0)
                {
                    RecordMessage msg = (RecordMessage)_msgq.Peek();
                    bool bResult = false;
                    if (_nRecordStatus == (int)RecordStatus.Entered_IE)
                    {
                        BrowserIEObject ieObj = new BrowserIEObject(-1, -1,0,0);
                        bResult = ieObj.BuildKeyRecord(ref msg, k);
                    }
                    else if (_nRecordStatus == (int)RecordStatus.Started)
                    {
                        using (DesktopObject deskObj = new DesktopObject(-1, -1, 0, 0))
                        {
                            bResult = deskObj.BuildKeyRecord(ref msg, k);
                        }
                    }
                    if (bResult && msg.command == (int)RecordCommands.AutoRecord)
                    {
                        if (null != _outputs)
                        {
                            _outputs(JsonConvert.SerializeObject(msg.result), false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Quit();
            }
        }

        //status: 1 exception
        private void Quit(int status = 0, string expString = null)
        {
            // With a queued request, it dequeues that request and sends its result with Status and
            // Action "exit". Otherwise it builds a message with ReqId 65535 and Method "unknow".
            // ErrorString is added only when status is nonzero and the string is non-empty, so
            // Quit(1, "desktop,X") sends Status 1 and ErrorString "desktop,X". Both outputs are
            // final.
            if (_msgq.Count > 0)
            {
                RecordMessage msg = (RecordMessage)_msgq.Dequeue();
                msg.result["Status"] = status;
                msg.result["Action"] = "exit";
                if (status != 0 && !string.IsNullOrEmpty(expString))
                {
                    msg.result["ErrorString"] = expString;
                }
                if (null != _outputs)
                {
                    _outputs(JsonConvert.SerializeObject(msg.result), true);
                }
            }
            else
            {
                JObject data = new JObject();
                data["ReqId"] = QUIT_DEFAULT_ID;
                data["Method"] = "unknow";
                data["Status"] = status;
                data["Action"] = "exit";
                if (status != 0 && !string.IsNullOrEmpty(expString))
                {
                    data["ErrorString"] = expString;
                }
                if (null != _outputs)
                {
                    _outputs(JsonConvert.SerializeObject(data), true);
                }
            }
        }

        /// <summary>
        /// The handle is stored in a static field of BrowserIEObject, so every IE builder created
        /// afterwards uses this window.
        /// </summary>
        public void OnEnterIE(IntPtr hWnd)
        {
            _nRecordStatus = (int)RecordStatus.Entered_IE;
            BrowserIEObject._hBrowserHandle = (int)hWnd;
        }
        /// <summary>
        /// Returns to the desktop Started status, whatever the status was before.
        /// </summary>
        public void OnLeaveIE()
        {
            _nRecordStatus = (int)RecordStatus.Started;
        }
        /// <summary>
        /// Reads the class name of the window and, if they differ, of its root owner. The process
        /// name must occur within a module's ProcessFilter, and a key class must match either class
        /// name. Wildcards become regex, * as .* and ? as ., anchored only at the start, so "Abc*"
        /// matches "AbcDef" and "Ab" matches "Abcd". The first match sets the status to 256 plus
        /// the index; with no match the status is unchanged.
        /// </summary>
        public void OnEnterSupportModules(IntPtr hWnd)
        {
            StringBuilder name = new StringBuilder(256);
            User32.GetClassName(hWnd, name, 256);
            string className = name.ToString();

            string classNameExt = null;
            IntPtr rootHwnd = User32.GetAncestor(hWnd, (int)GetAncestorFlags.GetRootOwner);
            if (rootHwnd != hWnd)
            {
                StringBuilder nameExt = new StringBuilder(256);
                User32.GetClassName(rootHwnd, nameExt, 256);
                classNameExt = nameExt.ToString();
            }
            int processId;
            User32.GetWindowThreadProcessId(hWnd, out processId);
            string processName = Process.GetProcessById(processId).ProcessName;

            for (int i = 0; i < _pluginModules.Count; i++)
            {
                if (-1 != _pluginModules[i].ProcessFilter.IndexOf(processName))
                {
                    foreach (string cn in _pluginModules[i].KeyClasses)
                    {
                        string keyClassPattern = '^' + Regex.Escape(cn).Replace(@"\*", ".*").Replace(@"\?", ".");
                        if (Regex.IsMatch(className, keyClassPattern)
                            || (null != classNameExt && Regex.IsMatch(classNameExt, keyClassPattern)))
                        {
                            _nRecordStatus = PLUGIN_STATUS_BASE + i;
                            PluginTemplateObject._hBrowserHandle = (int)hWnd;
                            return;
                        }
                    }
                }
            }
            return;
        }
        /// <summary>
        /// Returns recording to the desktop Started status.
        /// </summary>
        public void OnLeaveSupportModules(string className)
        {
            _nRecordStatus = (int)RecordStatus.Started;
        }

        #region unittest api
        /// <summary>
        /// Reports the screen bounds of the desktop element at the point. An exception is printed
        /// and leaves the ref outputs as they were. The method always returns true.
        /// </summary>
        public bool GetDesktopHighLightRect(int x, int y, ref int left, ref int top, ref int width, ref int height)
        {
            try
            {
                using (DesktopObject deskObj = new DesktopObject(x, y, x, y))
                {
                    System.Windows.Rect rect = deskObj.BoundingRectangleOfScreen;
                    left = (int)rect.Left;
                    top = (int)rect.Top;
                    width = (int)rect.Width;
                    height = (int)rect.Height;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            return true;
        }
        /// <summary>
        /// Uses the element rectangle that BrowserIEObject returns as JSON when its width is
        /// nonzero. An empty, zero-width or unparsable reply falls back to the whole window
        /// rectangle. For example, RECT 10,20,110,70 gives left 10, top 20, width 100, height 50.
        /// </summary>
        public bool GetIEHighLightRect(int x, int y, ref int left, ref int top, ref int width, ref int height)
        {
            IntPtr hWnd = User32.WindowFromPhysicalPoint(x, y);
            string eRect = BrowserIEObject.ElementRectFromPoint(hWnd, x, y);
            if (!string.IsNullOrEmpty(eRect))
            {
                try
                {
                    JObject jRect = JObject.Parse(eRect);
                    if ((int)jRect["width"] != 0)
                    {
                        left = (int)jRect["x"];
                        top = (int)jRect["y"];
                        width = (int)jRect["width"];
                        height = (int)jRect["height"];
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            User32.RECT rect = new User32.RECT();
            User32.GetWindowRect(hWnd, ref rect);
            left = rect.left;
            top = rect.top;
            width = rect.right - rect.left;
            height = rect.bottom - rect.top;
            return true;
        }
        /// <summary>
        /// Acts only while a plugin status is set, and otherwise leaves the outputs unchanged. It
        /// always returns true.
        /// </summary>
        public bool GetPluginHighLightRect(int x, int y, ref int left, ref int top, ref int width, ref int height)
        {
            if (_nRecordStatus >= PLUGIN_STATUS_BASE)
            {
                int idx = _nRecordStatus - PLUGIN_STATUS_BASE;

                IntPtr hWnd = User32.WindowFromPhysicalPoint(x, y);
                try
                {
                    // An empty reply is turned into an exception, so a plugin that gives no
                    // rectangle is handled like a plugin failure.
                    string eRect = _pluginModules[idx].ElementRectFromPoint(hWnd, x, y);
                    if (!string.IsNullOrEmpty(eRect))
                    {
                        JObject jRect = JObject.Parse(eRect);
                        left = (int)jRect["x"];
                        top = (int)jRect["y"];
                        width = (int)jRect["width"];
                        height = (int)jRect["height"];
                    }
                    else
                    {
                        throw new Exception("no support");
                    }
                }
                catch (Exception ex)
                {
                    // On failure the plugin index is posted to the OnStart thread, and recording
                    // quits with "<ProcessFilter>,PluginNotInstallOrStopped". The mixed-mode check
                    // below still runs after that.
                    Console.WriteLine(ex);
                    int status = 1;
                    User32.PostThreadMessage(Instance._nThreadId, UIR_MSG_PLUGIN_EXCEPTION, idx, status);
                    Quit(status, GetModuleNameByIndex(idx) + ",PluginNotInstallOrStopped");
                }

                StringBuilder name = new StringBuilder(256);
                User32.GetClassName(hWnd, name, 256);
                string className = name.ToString();

                string classNameExt = null;
                // This uses the GetRoot ancestor, while the module matching in
                // OnEnterSupportModules and MatchPluginModule uses GetRootOwner.
                IntPtr parentHwnd = User32.GetAncestor(hWnd, (int)GetAncestorFlags.GetRoot);
                if (parentHwnd != hWnd)
                {
                    StringBuilder nameExt = new StringBuilder(256);
                    User32.GetClassName(parentHwnd, nameExt, 256);
                    classNameExt = nameExt.ToString();
                }

                //check mixed mode
                bool bIsMixedMode = false;
                // Mixed-mode classes use the same prefix wildcard matching as the key classes.
                foreach (string cn in _pluginModules[idx].MixedModeClasses)
                {
                    string keyClassPattern = '^' + Regex.Escape(cn).Replace(@"\*", ".*").Replace(@"\?", ".");
                    if (Regex.IsMatch(className, keyClassPattern)
                        || (null != classNameExt && Regex.IsMatch(classNameExt, keyClassPattern)))
                    {
                        bIsMixedMode = true;
                        break;
                    }
                }
                if (bIsMixedMode)
                {
                    try
                    {
                        IAccessible acc;
                        object curChild;
                        int accLeft, accTop, accWidth, accHeight;
                        DesktopObject.AAElementFromPointStub(hWnd, x, y, (int)NAVRELATION.NAVCHILD, out acc, out curChild, out accLeft, out accTop, out accWidth, out accHeight);
                        // If the accessible element fits within the plugin rectangle's width and
                        // height (position is not compared), recording switches to desktop
                        // Started. Later clicks then go to the desktop builder. Accessibility
                        // errors are swallowed and the plugin rectangle is kept.
                        if (accWidth <= width && accHeight <= height)
                        {
                            _nRecordStatus = (int)RecordStatus.Started;
                            left = accLeft;
                            top = accTop;
                            width = accWidth;
                            height = accHeight;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return true;
        }
        #endregion

        #region testExctractTable
        //find extract pattern
        public bool OnFindExtractPattern(ref RecordMessage msg, JObject sample1, JObject sample2)
        {
            // Status starts as 1001 and is the one left in place when no window or module is
            // found. Selectors whose serialized wnd array contains "IEFrame" go to BrowserIEObject
            // and return true. Otherwise both samples are resolved to cached element ids, 1001 and
            // 1002 marking which one failed, before the plugin is asked for the pattern.
            msg.result["Action"] = "data_scrap";
            msg.result["Status"] = 1001;

            //check IE
            if (sample1["wnd"].ToString().IndexOf("IEFrame") != -1)
            {
                BrowserIEObject.OnFindExtractPattern(ref msg, sample1, sample2);
                return true;
            }

            IntPtr hWnd = MatchBrowserWindow(sample1);
            if (hWnd == IntPtr.Zero)
            {
                Console.WriteLine("####no window");
                return false;
            }
            int pm_idx = MatchPluginModule(hWnd);
            if (pm_idx < 0)
            {
                Console.WriteLine("####no module");
                return false;
            }
            string elementCachedId = _pluginModules[pm_idx].ElementCacheIdFromSelector(hWnd, JsonConvert.SerializeObject(sample1));
            if (string.IsNullOrEmpty(elementCachedId))
            {
                msg.result["Status"] = 1001;
                return false;
            }
            string chosenElementCachedId = _pluginModules[pm_idx].ElementCacheIdFromSelector(hWnd, JsonConvert.SerializeObject(sample2));
            if (string.IsNullOrEmpty(chosenElementCachedId))
            {
                msg.result["Status"] = 1002;
                return false;
            }
            string strRet = _pluginModules[pm_idx].OnFindExtractPattern(hWnd, elementCachedId, chosenElementCachedId);
            Console.WriteLine("##" + strRet);
            // The plugin answers with JSON. retCode 0 yields the selector of rootCustomId and
            // Ext.itemSelector with Status 0. Another code copies the plugin's status field if
            // present, and an empty reply sets Status 1007.
            if (false == string.IsNullOrEmpty(strRet))
            {
                JObject jResult = JObject.Parse(strRet);
                if (null != jResult && (int)jResult["retCode"] == 0)
                {
                    string rootElementId = (string)jResult["rootCustomId"];
                    string selector = _pluginModules[pm_idx].GetElementSelector(hWnd, rootElementId);
                    JObject extData = new JObject();
                    extData["itemSelector"] = jResult["itemSelector"];
                    msg.result["Selector"] = JObject.Parse(selector);
                    msg.result["Ext"] = extData;
                    msg.result["Status"] = 0;
                    return true;
                }
                else
                {
                    if (null != jResult["status"])
                    {
                        msg.result["Status"] = (int)jResult["status"];
                    }
                }
            }
            else
            {
                msg.result["Status"] = 1007;
            }
            return false;
        }

        public bool OnGetTableInfo(ref RecordMessage msg, JObject tableElement)
        {
            // Status starts as 1. The IE path fills msg through BrowserIEObject but returns false.
            msg.result["Action"] = "data_scrap";
            msg.result["Status"] = 1;

            //check IE
            if (tableElement["wnd"].ToString().IndexOf("IEFrame") != -1)
            {
                BrowserIEObject.OnGetHtmlTableInfo(ref msg, tableElement);
                return false;
            }

            IntPtr hWnd = MatchBrowserWindow(tableElement);
            if (hWnd == IntPtr.Zero)
            {
                Console.WriteLine("####window not found");
                return false;
            }

            // No plugin matched, so the window is treated as a .NET window, and only a
            // DataGridView window or a selector holding a ROLE_SYSTEM_TABLE control is accepted.
            int pm_idx = MatchPluginModule(hWnd);

            if (pm_idx < 0)
            {
                //.net window
                if (tableElement["wnd"].ToString().IndexOf("DataGridView") != -1
                    || (tableElement["ctrl"] != null && tableElement["ctrl"].ToString().IndexOf("ROLE_SYSTEM_TABLE") != -1))
                {
                    // The selector is cloned so the caller's object is not changed. The ctrl array
                    // is trimmed from the end back to the last ROLE_SYSTEM_TABLE entry. Roles
                    // [WINDOW, TABLE, ROW, CELL] keep [WINDOW, TABLE]; with no TABLE entry the
                    // array ends up empty.
                    JObject dupSelector= (JObject)tableElement.DeepClone();
                    if (dupSelector["ctrl"] != null)
                    {
                        JArray jctrls = (dupSelector["ctrl"]) as JArray;
                        for (int i = jctrls.Count - 1; i >= 0; i--)
                        {
                            if ((string)jctrls[i]["role"] == "ROLE_SYSTEM_TABLE")
                            {
                                break;
                            }
                            else
                            {
                                jctrls.RemoveAt(i);
                            }
                        }
                    }
                    JObject ext = new JObject();

                    msg.result["Selector"] = dupSelector;
                    msg.result["Ext"] = ext;
                    msg.result["Status"] = 0;
                    return true;
                }
                else
                {
                    return false;
                }
            }

            string elementCachedId = _pluginModules[pm_idx].ElementCacheIdFromSelector(hWnd, JsonConvert.SerializeObject(tableElement));
            // Returns true after the plugin call, whatever the reply. Only retCode 0 replaces the
            // selector with the selector of the returned root element and sets Status 0, so Status
            // carries the outcome.
            string strRet = _pluginModules[pm_idx].OnGetTableInfo(hWnd, elementCachedId);
            if (false == string.IsNullOrEmpty(strRet))
            {
                JObject jResult = JObject.Parse(strRet);
                if (null != jResult && (int)jResult["retCode"] == 0)
                {
                    //replace element rootId here...
                    elementCachedId = (string)jResult["root"];
                    string newSelector = _pluginModules[pm_idx].GetElementSelector(hWnd, elementCachedId);
                    JObject extData = new JObject();
                    msg.result["Selector"] = JObject.Parse(newSelector);
                    msg.result["Ext"] = extData;
                    msg.result["Status"] = 0;
                }
            }
            return true;
        }

        public bool OnExtractDataByPattern(ref RecordMessage msg, JObject Root, int ExtractTable, JArray Columns)
        {
            // Status starts as 1. Selectors containing "IEFrame" go to BrowserIEObject and return
            // true.
            msg.result["Action"] = "data_scrap";
            msg.result["Status"] = 1;

            //check IE
            if (Root["wnd"].ToString().IndexOf("IEFrame") != -1)
            {
                BrowserIEObject.OnExtractDataByPattern(ref msg, Root, ExtractTable, Columns);
                return true;
            }

            IntPtr hWnd = MatchBrowserWindow(Root);
            if (hWnd == IntPtr.Zero)
            {
                return false;
            }

            int pm_idx = MatchPluginModule(hWnd);

            // Without a plugin, UI Automation reads the first Table element in the window's
            // subtree. Each child row becomes an array of its cells' ValuePattern values, or their
            // Names when no ValuePattern is available, and headers stay empty. Two rows of two
            // cells give grid [["a","b"],["c","d"]]. This path returns false even when Status
            // becomes 0.
            if (pm_idx < 0)
            {
                //.net window
                AutomationElement table = AutomationElement.FromHandle(hWnd).FindFirst(TreeScope.Subtree,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Table));
                if (table != null)
                {
                    JArray grid = new JArray();
                    foreach (AutomationElement row in table.FindAll(TreeScope.Children, Condition.TrueCondition))
                    {
                        JArray rowItems = new JArray();
                        foreach (AutomationElement cell in row.FindAll(TreeScope.Children, Condition.TrueCondition))
                        {
                            object pattern;
                            if (cell.TryGetCurrentPattern(ValuePattern.Pattern, out pattern))
                            {
                                rowItems.Add(((ValuePattern)pattern).Current.Value);
                            }
                            else
                            {
                                rowItems.Add(cell.Current.Name);
                            }
                        }
                        grid.Add(rowItems);
                    }
                    JObject data = new JObject();
                    data["headers"] = new JArray();
                    data["grid"] = grid;
                    msg.result["Selector"] = Root;
                    JObject extData = new JObject();
                    extData["data"] = data;
                    msg.result["Ext"] = extData;
                    msg.result["Status"] = 0;
                }
                return false;
            }

            string elementCachedId = _pluginModules[pm_idx].ElementCacheIdFromSelector(hWnd, JsonConvert.SerializeObject(Root));
            // When the selector points at a TH, TD or TR cell (case-insensitive), extraction
            // starts from that element's parent instead.
            JObject html = (JObject)Root["html"];
            if (html != null)
            {
                string tagName = (string)html["tagName"];
                if (!string.IsNullOrEmpty(tagName))
                {
                    tagName = tagName.ToUpper();
                    if (tagName == "TH" || tagName == "TD" || tagName == "TR")
                    {
                        elementCachedId = _pluginModules[pm_idx].GetElementParentId(hWnd, elementCachedId);
                    }
                }
            }
            // ExtractTable is nonzero for true. The columns are passed to the plugin as a JSON
            // string.
            string strRet = _pluginModules[pm_idx].OnExtractDataByPattern(hWnd, elementCachedId, Convert.ToBoolean(ExtractTable), JsonConvert.SerializeObject(Columns));
            if (false == string.IsNullOrEmpty(strRet))
            {
                JObject jResult = JObject.Parse(strRet);
                if (null != jResult && (int)jResult["retCode"] == 0)
                {
                    msg.result["Selector"] = Root;
                    JObject extData = new JObject();
                    extData["data"] = jResult["data"];
                    msg.result["Ext"] = extData;
                    msg.result["Status"] = 0;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resolves a wnd selector path to a handle, or returns IntPtr.Zero as soon as any step
        /// fails. The first entry gives the process (app), class and title for a window among the
        /// desktop's children, or among all its descendants when no child has that class. Each
        /// later entry then descends one level from the window found.
        /// </summary>
        internal static IntPtr MatchBrowserWindow(JObject jSelector)
        {
            JArray jwnd = jSelector.Value<JArray>("wnd");
            if (jwnd.Count == 0)
            {
                return IntPtr.Zero;
            }
            string processName = (string)jwnd[0]["app"];
            string cls = (string)jwnd[0]["cls"];
            string title = (string)jwnd[0]["title"];
            IntPtr root = User32.GetDesktopWindow();
            List<IntPtr> children = DesktopObject.FindChildren(root, cls, null);
            if (children.Count == 0)
            {
                children = DesktopObject.FindDescendants(root, cls, null);
            }

            // Goes backwards, so removing an entry does not shift indices not yet visited. Windows
            // that belong to another process, are invisible, or have WS_EX_TRANSPARENT are
            // dropped.
            for (int i = children.Count - 1; i >= 0; i--)
            {
                int iProcessId;
                User32.GetWindowThreadProcessId(children[i], out iProcessId);
                string pname = Process.GetProcessById(iProcessId).ProcessName;
                long exStyle = User32.GetWindowLong(children[i], (int)GWL.GWL_EXSTYLE);
                if (pname!=processName || false == User32.IsWindowVisible(children[i]) || (exStyle & (int)WS_EX.TRANSPARENT)==(int)WS_EX.TRANSPARENT)
                {
                    children.Remove(children[i]);
                }
            }
            if (children.Count > 0)
            {
                int iFoundIdx = -1;
                List<int> notTitled = new List<int>();
                for (int i = 0; i < children.Count; i++)
                {
                    // An empty or "*" title accepts every candidate. Among those, the first one
                    // holding a descendant that matches the second wnd entry is preferred. Any
                    // other title is a prefix wildcard against the window text, so "Report*"
                    // matches "Report 2". Without a preferred hit, the first accepted candidate is
                    // used.
                    if (string.IsNullOrEmpty(title) || title=="*")
                    {
                        notTitled.Add(i);
                        if (jwnd.Count > 1 && MatchDescendants(children[i], (string)jwnd[1]["cls"], (string)jwnd[1]["title"]) && iFoundIdx < 0)
                        {
                            iFoundIdx = i;
                        }
                    }
                    else
                    {
                        StringBuilder text = new StringBuilder(256);
                        User32.GetWindowText(children[i], text, 256);
                        string pattern= '^' + Regex.Escape(title).Replace(@"\*", ".*").Replace(@"\?", ".");
                        if (Regex.IsMatch(text.ToString(), pattern))
                        {
                            notTitled.Add(i);
                            if (iFoundIdx < 0)
                            {
                                iFoundIdx = i;
                            }
                        }
                    }
                }
                if(notTitled.Count > 0)
                {
                    if (iFoundIdx < 0)
                    {
                        iFoundIdx = notTitled.First<int>();
                    }
                }
                else
                {
                    return IntPtr.Zero;
                }
                root = children[iFoundIdx];
            }
            else
            {
                return IntPtr.Zero;
            }

            for (int i = 1; i < jwnd.Count; i++)
            {
                string child_cls= (string)jwnd[i]["cls"];
                string child_title = (string)jwnd[i]["title"];
                string child_aaname = (string)jwnd[i]["aaname"];
                string child_ctrlname = (string)jwnd[i]["ctrlname"];
                
                // Missing ctrlid or idx values count as 0.
                int child_ctrlid = (int)(jwnd[i]["ctrlid"] ?? 0);
                int child_idx = (int)(jwnd[i]["idx"] ?? 0);
                List<IntPtr> lchild = DesktopObject.FindChildren(root, child_cls, child_title);
                // When idx is beyond the direct children, descendants are appended after them. For
                // example, idx 2 with one direct child searches the direct child first and then
                // all deeper matches.
                if (child_idx >= lchild.Count)
                {
                    lchild.AddRange(DesktopObject.FindDescendants(root, child_cls, child_title));
                }
                int iFoundIdx = -1;
                if (lchild != null && lchild.Count > 0)
                {
                    iFoundIdx = MatchCtrlAndAAName(lchild, child_ctrlname, child_ctrlid, child_aaname, child_idx);
                }
                // The UI Automation search runs only when no window was found, not when windows
                // were found but none matched. The name condition is added only for a non-empty
                // title, and uses ctrlname in place of the title when ctrlname is set.
                if (iFoundIdx < 0 && lchild.Count==0)
                {
                    List<Condition> conds = new List<Condition>();
                    conds.Add(new PropertyCondition(AutomationElement.ClassNameProperty, child_cls));
                    if (child_title != null && child_title.Length > 0)
                    {
                        conds.Add(new PropertyCondition(AutomationElement.NameProperty, string.IsNullOrEmpty(child_ctrlname) ? child_title : child_ctrlname));
                    }
                    Condition finalCondition = conds.First();
                    if (conds.Count > 1)
                    {
                        finalCondition = new AndCondition(conds.ToArray());
                    }
                    AutomationElement uiElement = AutomationElement.FromHandle(root).FindFirst(TreeScope.Subtree, finalCondition);
                    if (uiElement != null)
                    {
                        lchild.Add((IntPtr)uiElement.Current.NativeWindowHandle);
                        iFoundIdx = 0;
                    }
                }
                if (lchild.Count > 0 && iFoundIdx >= 0)
                {
                    root = lchild[iFoundIdx];
                }
                else
                {
                    return IntPtr.Zero;
                }
            }
            return root;
        }

        /// <summary>
        /// Matches in priority order. A non-empty ctrlname is matched as a prefix wildcard against
        /// the AutomationId, first match wins, and -1 is returned without trying anything else. A
        /// nonzero ctrlid is searched from the end, so the last window with that id wins, and a
        /// miss falls through. aaname is tried only when idx is 0; otherwise idx is returned if it
        /// is in range. Empty names, ctrlid 0 and idx 1 with three windows give 1.
        /// </summary>
        private static int MatchCtrlAndAAName(List<IntPtr> children, string ctrlname, int ctrlid, string aaname, int idx)
        {
            if (false == string.IsNullOrEmpty(ctrlname))
            {
                string pattern = '^' + Regex.Escape(ctrlname).Replace(@"\*", ".*").Replace(@"\?", ".");
                for (int i=0;i<children.Count;i++)
                {
                    try
                    {
                        if (Regex.IsMatch(AutomationElement.FromHandle(children[i]).Current.AutomationId, pattern))
                        {
                            return i;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                return -1;
            }
            else if (ctrlid != 0)
            {
                for (int i=children.Count-1;i>=0;i--)
                {
                    if (ctrlid == User32.GetDlgCtrlID(children[i]))
                    {
                        return i;
                    }
                }
            }
            if (idx == 0 && false == string.IsNullOrEmpty(aaname))
            {
                string pattern = '^' + Regex.Escape(aaname).Replace(@"\*", ".*").Replace(@"\?", ".");
                for (int i=0;i<children.Count;i++)
                {
                    try
                    {
                        // Errors reading a window's accessible name are printed, and the search
                        // goes on with the next window.
                        using (SystemAccessibleObject cAcc = SystemAccessibleObject.FromWindow(children[i], AccessibleObjectID.OBJID_WINDOW))
                        {
                            if (Regex.IsMatch(cAcc.Name, pattern))
                            {
                                return i;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex);
                    }
                }
                return -1;
            }
            else if (idx < children.Count)
            {
                return idx;
            }
            return -1;
        }
        /// <summary>
        /// Uses the same process and class matching as OnEnterSupportModules, but returns the first
        /// matching index, or -1, without changing the record status.
        /// </summary>
        private int MatchPluginModule(IntPtr hWnd)
        {
            StringBuilder name = new StringBuilder(256);
            User32.GetClassName(hWnd, name, 256);
            string className = name.ToString();

            string classNameExt = null;
            IntPtr rootHwnd = User32.GetAncestor(hWnd, (int)GetAncestorFlags.GetRootOwner);
            if (rootHwnd != hWnd)
            {
                StringBuilder nameExt = new StringBuilder(256);
                User32.GetClassName(rootHwnd, nameExt, 256);
                classNameExt = nameExt.ToString();
            }
            int processId;
            User32.GetWindowThreadProcessId(hWnd, out processId);
            string processName = Process.GetProcessById(processId).ProcessName;

            for (int i = 0; i < _pluginModules.Count; i++)
            {
                if (-1 != _pluginModules[i].ProcessFilter.IndexOf(processName))
                {
                    foreach (string cn in _pluginModules[i].KeyClasses)
                    {
                        string keyClassPattern = '^' + Regex.Escape(cn).Replace(@"\*", ".*").Replace(@"\?", ".");
                        if (Regex.IsMatch(className, keyClassPattern)
                            || (null != classNameExt && Regex.IsMatch(classNameExt, keyClassPattern)))
                        {
                            return i;
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Breadth-first search that starts with hWnd's children and then looks below each queued
        /// window and its enabled popup. It stops once any window matching className and Name has
        /// been found, and returns whether one was.
        /// </summary>
        private static bool MatchDescendants(IntPtr hWnd, string className, string Name)
        {
            List<IntPtr> lchild = new List<IntPtr>();
            Queue q = new Queue();
            lchild.AddRange(DesktopObject.FindChildren(hWnd, className, Name));
            q.Enqueue(hWnd);
            while (q.Count != 0)
            {
                if (lchild.Count > 0)
                {
                    break;
                }
                IntPtr hParent = (IntPtr)q.Dequeue();
                // With no enabled popup, GetWindow gives the window itself, which is not queued again.
                IntPtr HChild = User32.GetWindow(hParent, (int)GW.ENABLEDPOPUP);
                if (HChild != IntPtr.Zero && HChild != hParent)
                {
                    lchild.AddRange(DesktopObject.FindChildren(HChild, className, Name));
                    q.Enqueue(HChild);
                }
                for (var HBrother = User32.GetWindow(hParent, (int)GW.CHILD); HBrother != IntPtr.Zero; HBrother = User32.GetWindow(HBrother, (int)GW.HWNDNEXT))
                {
                    lchild.AddRange(DesktopObject.FindChildren(HBrother, className, Name));
                    q.Enqueue(HBrother);
                }
            }
            return lchild.Count > 0;
        }

        /// <summary>
        /// Returns the plugin's ProcessFilter string, which is used as the module name in error
        /// strings. idx must be a valid index into the module list.
        /// </summary>
        public string GetModuleNameByIndex(int idx)
        {
            return _pluginModules[idx].ProcessFilter;
        }
        #endregion
    }
}
