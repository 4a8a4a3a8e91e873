using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using WebSocketSharp;

namespace WebBrowserPlugin
{
    /// <summary>
    /// One instance holds one socket and its table of pending replies. The message counter is
    /// static, so request ids stay distinct across all instances in the process.
    /// </summary>
    internal class FireFoxMessageClient
    {
        /// <summary>
        /// The last id handed out. It is only read and changed under _lock through GetMessageId.
        /// </summary>
        public static int imessageid = 0;
        public static readonly object _lock = new object();
        /// <summary>
        /// Returns 1, 2, 3 and so on, and the callers turn this into the "uuid" string. The
        /// increment and the read happen in one locked step, so two threads never get the same id.
        /// </summary>
        public static int GetMessageId()
        {
            lock (_lock)
            {
                imessageid++;
                return imessageid;
            }
        }

        /// <summary>
        /// Reports whether any local TCP listener or connection uses the shared port. It only shows
        /// that something holds that port on this machine, whatever process that is.
        /// </summary>
        public static bool IsFireFoxRunning()
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            EndPoint[] activeTcpListeners = properties.GetActiveTcpListeners();
            // Listeners are checked first because a server waiting for its first client has a
            // listener but no connection yet.
            foreach (IPEndPoint port in activeTcpListeners)
            {
                if (port.Port == NamedShareFirefoxPort.Instance.Port)
                {
                    return true;
                }
            }
            // A port held only by an open connection is found here. The loop compares the local
            // end, which is the side bound to the shared port.
            TcpConnectionInformation[] connections = properties.GetActiveTcpConnections();
            foreach (TcpConnectionInformation info in connections)
            {
                if (info.LocalEndPoint.Port == NamedShareFirefoxPort.Instance.Port)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Closes a socket that is still open when the instance is collected.
        /// </summary>
        ~FireFoxMessageClient()
        {
            if (this.wsclient != null)
            {
                this.wsclient.Close();
                this.wsclient = null;
            }
        }


        /// <summary>
        /// Receives the raw text of the reply that matches one request.
        /// </summary>
        public delegate void MessageProcess(string message);
        /// <summary>
        /// Guards wsclient so that Connect, Send and Alive never see a half-replaced socket.
        /// </summary>
        private readonly object lockclient = new object();
        private WebSocket wsclient = null;

        private readonly object lockHandlers = new object();
        /// <summary>
        /// Pending replies, each keyed by the request uuid. Entries are added before a send and
        /// removed either by the reply, by the waiter after its wait or timeout, or all at once on
        /// close or error.
        /// </summary>
        private List<Callback> messageHandlers = new List<Callback>();
        public FireFoxMessageClient()
        {
   
        }

        public void AddMessageHandler(string req, EventHandler _handler)
        {
            lock (lockHandlers)
            {
                messageHandlers.Add(new Callback(req, _handler));
            }
        }

        /// <summary>
        /// Removes only the first entry whose key equals req and returns its handler, or null if
        /// there is none. Both the reply path and SendAndWaitEventHandler call this, and whichever
        /// runs second gets null.
        /// </summary>
        public EventHandler RemoveMessageHandler(string req)
        {
            EventHandler _fun = null;
            lock (lockHandlers)
            {
                for(int i=0; i<messageHandlers.Count; i++)
                {
                    if (messageHandlers[i].key == req)
                    {
                        _fun = messageHandlers[i].handler;
                        messageHandlers.RemoveAt(i);
                        break;
                    }
                }
            }
            return _fun;
        }
        /// <summary>
        /// Runs on OnClose and OnError. The event args passed on are not MessageEventArgs, so the
        /// wrapper built in PrepareEventHandler skips msgproc and only sets the wait handle. Each
        /// blocked caller then returns the default it started with.
        /// </summary>
        public void ClearMessageHandler(object sender, EventArgs evt)
        {
            lock (lockHandlers)
            {
                for(int i=0; i< messageHandlers.Count; i++)
                {
                    // Handlers run while lockHandlers is held. Any other thread that adds or
                    // removes a handler waits until the whole list has been flushed.
                    messageHandlers[i].handler(sender, evt);
                }
                // Clearing after the loop means no stale uuid can match a reply that arrives after
                // a reconnect.
                messageHandlers.Clear();
            }            
        }
        /// <summary>
        /// False when no socket has been created yet or Connect has not replaced a closed one.
        /// Otherwise it returns the socket's own IsAlive.
        /// </summary>
        public bool Alive()
        {
            lock (lockclient)
            {
                if (this.wsclient != null)
                    return this.wsclient.IsAlive;

                return false;
            }
        }

        /// <summary>
        /// Returns true only when the text was handed to the socket without throwing. A true result
        /// says nothing about whether the extension received or answered it.
        /// </summary>
        public bool Send(string msg)
        {
            bool bsuc = false;
            // This first check runs outside lockclient. The socket is checked again for null under
            // the lock because another thread may have changed it in between.
            if (!Alive()) return false;
            lock (lockclient)
            {
                if (this.wsclient != null)
                {
                    try
                    {
                        UdpLog.log(msg);

                        this.wsclient.Send(msg);
                        bsuc = true;
                    }
                    catch (Exception ex) { }
                }
            }
            return bsuc;
        }

        
        /// <summary>
        /// Opens a new socket when none is alive. iTimeout is in milliseconds, and any negative
        /// value means 120000 ms. For example, -1 waits up to two minutes, while 0 only checks
        /// whether OnOpen has already fired. The result is true only if the open event arrived
        /// within the wait.
        /// </summary>
        public bool Connect(int iTimeout)
        {
            if (Alive()) return true;
            lock (lockclient)
            {
                // Another caller may have connected while this one waited for the lock.
                if (Alive()) return true;
                // A socket that exists but is not alive is closed and dropped before a new one is
                // made.
                if (this.wsclient != null)
                {
                    this.wsclient.Close();
                    this.wsclient = null;
                }

                // An AutoResetEvent keeps its signal until a waiter consumes it. If OnOpen fires
                // during Connect, before WaitOne starts, the signal is still there.
                EventWaitHandle connWait = new AutoResetEvent(false);

                this.wsclient = new WebSocket("ws://127.0.0.1:"+ NamedShareFirefoxPort.Instance.Port);
               
                // The try guards the case where the wait already timed out and connWait was closed
                // in the finally below. Set then throws, and that exception is swallowed.
                this.wsclient.OnOpen += (object sender, EventArgs evt) =>
                {
                    try
                    {
                        connWait.Set();
                    }
                    catch (Exception exx) { }
                };

                // Close and error both flush the pending table, so no caller stays blocked on a
                // dead socket.
                this.wsclient.OnClose += (object sender, CloseEventArgs evt) =>
                {
                    ClearMessageHandler(sender, evt);
                };
                this.wsclient.OnError += (object sender, ErrorEventArgs evt) =>
                {
                    ClearMessageHandler(sender, evt);
                };

                // Every reply must be a JSON object with a "uuid" field. A reply whose uuid has no
                // pending entry, because it already timed out or was never registered, is dropped.
                // The handler is removed before it is invoked, so a duplicate reply with the same
                // uuid finds nothing.
                this.wsclient.OnMessage += (object sender, MessageEventArgs evt) =>
                {
                    JObject j = JObject.Parse(evt.Data);
                    if (j != null && j.HasValues)
                    {
                        String uuid = j.Value<String>("uuid");
                        EventHandler fun = RemoveMessageHandler(uuid);
                        if (fun != null)
                        {
                            fun.Invoke(sender, evt);
                        }
                    }
                };

                bool bret = false;
                try
                {
                    // The wait below is only for the open event. Its length does not limit how
                    // long this Connect call itself may take.
                    this.wsclient.Connect();
                    if (iTimeout < 0)
                        bret = connWait.WaitOne(120000); //2 minutes
                    else
                        bret = connWait.WaitOne(iTimeout);

                    // The finally still runs after this return, so connWait is closed in both the
                    // success and the timeout case.
                    return bret;
                }
                catch (Exception ex) { }
                finally
                {
                    connWait.Close();
                }

                return bret;
            }
        }

        /// <summary>
        /// Wraps msgproc so that it sees only the Data of a real message, and any exception it
        /// throws, such as from parsing, is ignored. The handler must be registered before the
        /// request is sent. Otherwise a fast reply could arrive before any entry exists for its
        /// uuid and be dropped.
        /// </summary>
        public void PrepareEventHandler(String req, MessageProcess msgproc, EventWaitHandle wait)
        {
            EventHandler handler = (object sender, EventArgs evt) =>
            {
                // Close and error args land here through ClearMessageHandler. They skip msgproc
                // and only wake the caller.
                if(evt is MessageEventArgs)
                {
                    MessageEventArgs msg = evt as MessageEventArgs;
                    if (msg != null)
                    {
                        try { msgproc(msg.Data); } catch (Exception) { }
                    } 
                   
                }
                // A reply that msgproc cannot read still wakes the caller. The handle may already
                // be closed if the caller timed out. In that case the Set fails and the exception
                // is swallowed.
                try
                {
                    wait.Set();
                }
                catch (Exception ex) { }
            };

            AddMessageHandler(req, handler);
        }

        /// <summary>
        /// Blocks the calling thread until the reply handler sets wait or the timeout passes, using
        /// the same rule as Connect where a negative value means 120000 ms. The method owns wait
        /// from here on and closes it on every path, so callers must not use the handle afterwards.
        /// Results come back only through the variables that msgproc captured.
        /// </summary>
        public void SendAndWaitEventHandler(String msg, String req, EventWaitHandle wait, int iTimeout)
        {
            if (Send(msg))
            {
                try
                {
                    if (iTimeout < 0)
                        wait.WaitOne(120000); //2 minutes
                    else
                        wait.WaitOne(iTimeout);
                }
                catch (Exception ex) { }
                finally
                {
                    // After a timeout the entry is still registered, so removing it here keeps a
                    // late reply from firing it. If the reply already arrived, this call finds
                    // nothing and returns null.
                    RemoveMessageHandler(req);
                    wait.Close();
                }
            }
            else
            {
                // If the send failed, no reply can come, so the handler is removed and the handle
                // closed without waiting.
                RemoveMessageHandler(req);
                wait.Close();
            }
        }

        /// <summary>
        /// Asks the extension whether it is ready. The result is true only when the reply has
        /// retCode 1 and ready set to true. It is false if the socket is down, the wait times out
        /// or the reply cannot be parsed.
        /// </summary>
        public bool PluginReady(int iTimeout)
        {
            if (!Alive()) return false;

            bool ready = false;
            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            // This closure writes to ready, which is a local of the outer method. This works
            // because the caller reads ready only after SendAndWaitEventHandler returns.
            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    int iRetCode = rsp.Value<int>("retCode");
                    if (iRetCode == 1)
                    {
                        ready = rsp.Value<bool>("ready");
                    }
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);

            JObject j = new JObject();
            j["commandName"] = "IsPluginReady";
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, iTimeout);
            return ready;
        }

        /// <summary>
        /// Looks up a tab by url through the element lookup command, with tabId set to -1 and the
        /// url in attrMap. A null url is sent as an empty string. The tab id comes back as the text
        /// of customId, so "42" gives 42, while an empty, missing or non-numeric customId leaves
        /// -1.
        /// </summary>
        public int GetTabId(String url, int index = 1, int iTimeout = -1)
        {
            if (!Alive()) return -1;

            if (url == null) url = "";
            int tabid = -1;

            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    int iRetCode = rsp.Value<int>("retCode");
                    if (iRetCode == 1)
                    {
                        String customId = rsp.Value<String>("customId");
                        if(customId != null && customId.Length>0)
                        {
                            try
                            {
                                // Convert.ToInt32 throws on text such as "abc" or on values beyond
                                // the int range. Both cases are mapped to -1.
                                tabid = Convert.ToInt32(customId);
                            }
                            catch(Exception exx)
                            {
                                tabid = -1;
                            }                            
                        }
                    }
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);

            JObject j = new JObject();
            JObject attrmap = new JObject();
            attrmap["url"] = url;

            j["commandName"] = "GetHtmlElemById";
            j["tabId"] = -1;
            j["index"] = index;
            j["attrMap"] = attrmap;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, iTimeout);
            return tabid;
        }

        /// <summary>
        /// Returns the part of the reply's customId after the first '|'. For example, "5|17" gives
        /// "17", "5|" gives null and "517" with no bar gives null. A tabid below 0 returns null
        /// before anything is sent.
        /// </summary>
        public String GetElementId(int tabid, String tagname, JToken attrmap, int index = 1, int iTimeout = -1)
        {
            if (!Alive()) return null;

            if (tabid < 0) return null;

            String _id = null; //(rootId)tableid|Element Id
            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    int iRetCode = rsp.Value<int>("retCode");
                    if (iRetCode == 1)
                    {
                        String customId = rsp.Value<String>("customId");
                        if (customId != null && customId.Length > 0)
                        {
                            int pos = customId.IndexOf('|');
                            if (pos >= 0)
                            {
                                _id = customId.Substring(pos + 1);
                                if (_id.Length == 0)
                                    _id = null;
                            }                         
                        }
                    }
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);

            JObject j = new JObject();

            j["commandName"] = "GetHtmlElemById";
            j["tagName"] = tagname;
            j["tabId"] = tabid;
            // An index of 0 is sent as 1. Negative values are sent unchanged.
            j["index"] = (index==0?1:index);
            j["attrMap"] = attrmap;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, iTimeout);
            return _id;
        }

        /// <summary>
        /// Finds the HTML element by css selector with an empty tag name. It uses the default index
        /// 1 and timeout -1, so it can block for up to two minutes.
        /// </summary>
        public String GetRootDocument(int tabid)
        {
            JObject aA = new JObject();
            aA["css-selector"] = "HTML";
            return GetElementId(tabid, "", aA);
        }
        /// <summary>
        /// Sends the "checktab" navigation command and treats only retCode 1 as existing. Any other
        /// code, a timeout or a dead socket all count as absent.
        /// </summary>
        public bool TabExist(int tabid)
        {
            if (Navigation("checktab", tabid) == 1)
                return true;

            return false;
        }
        /// <summary>
        /// Sends windowId -1 in the request. The tabId from the reply is used only when retCode is
        /// 1, and -1 is returned otherwise.
        /// </summary>
        public int GetActiveTab(int iTimeout = -1)
        {
            if (!Alive()) return -1;

            int tabid = -1;
            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    int iRetCode = rsp.Value<int>("retCode");
                    if (iRetCode == 1)
                    {
                        tabid = rsp.Value<int>("tabId");
                    }
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);

            JObject j = new JObject();
            j["commandName"] = "GetActiveTabId";
            j["windowId"] = -1;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait,  iTimeout);
            return tabid;
        }

        /// <summary>
        /// Unlike the other lookups, the windowId is read from any object reply without checking
        /// retCode. Whatever the extension puts there is returned as is.
        /// </summary>
        public int GetWindowId(int tabid, int iTimeout = -1)
        {
            if (!Alive()) return -1;

            if (tabid < 0) return -1;

            int windowid = -1;
            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {                   
                    windowid = rsp.Value<int>("windowId");                   
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);

            JObject j = new JObject();
            j["commandName"] = "GetWindowIdForTabId";
            j["tabId"] = tabid;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, iTimeout);
            return windowid;
        }
        /// <summary>
        /// The returned tab id is taken only when the reply's "success" is true. The retCode field
        /// is not consulted here, and the default is -1. By default the new tab is active, with
        /// index 1.
        /// </summary>
        public int CreateTab(String url, bool active=true, int index=1, int iTimeout=-1)
        {
            if (!Alive()) return -1;

            if (url == null) url = "";
            int tabid = -1;
            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    Boolean suc = rsp.Value<Boolean>("success");
                    if(suc)
                        tabid = rsp.Value<int>("tabId");
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);

            JObject j = new JObject();
     

            j["commandName"] = "CreateTab";
            j["url"] = url;
            j["active"] = active;
            j["index"] = index;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, iTimeout);
            return tabid;
        }
        /// <summary>
        /// Always waits with -1, so it can block for up to two minutes. Nothing is returned, and a
        /// successful close is only written to the console.
        /// </summary>
        public void CloseTab(int tabid)
        {
            if (!Alive()) return ;
            if (tabid < 0) return;

            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    Boolean suc = rsp.Value<Boolean>("success");
                    if(suc)
                        Console.WriteLine("closetab "+ tabid);
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);    

            JObject j = new JObject();
            j["commandName"] = "CloseTab";
            j["tabIds"] = tabid;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, -1);
        }

        /// <summary>
        /// Returns the raw retCode of the reply. It returns 0 when the socket is down, the command
        /// is null or empty, tabid is negative, or no reply arrives within two minutes. TabExist
        /// relies on 1 meaning success.
        /// </summary>
        public int Navigation(String command, int tabid)
        {
            if (!Alive()) return 0;
            if (command == null) return 0;
            if (command.Length == 0) return 0;
            if (tabid < 0) return 0;

            int retcode = 0;

            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    retcode = rsp.Value<int>("retCode");
                    if (retcode == 1)
                    {
                      
                    }
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);

            JObject j = new JObject();

            j["commandName"] = "NavigationCommand";
            j["tabId"] = tabid;
            j["command"] = command;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, -1);
            return retcode;
        }

        /// <summary>
        /// Sends a Navigate command and waits up to two minutes. The reply's code is read but not
        /// passed back, so callers cannot tell whether the navigation succeeded.
        /// </summary>
        public void Navigation(int tabid, String url)
        {
            if (!Alive()) return;
            if (tabid < 0) return;
            if (url == null) return;
            if (url.Length == 0) return;

            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    int iRetCode = rsp.Value<int>("retCode");
                    if (iRetCode == 1)
                    {
                        
                    }
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);


            JObject j = new JObject();

            j["commandName"] = "Navigate";
            j["tabId"] = tabid;
            if(!url.StartsWith("http:") && !url.StartsWith("https:") && !url.StartsWith("file:"))
                url = "https://" + url;
            j["url"] = url;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, -1);
        }

        /// <summary>
        /// Returns the attrValue from a reply with retCode 1. It returns null on any guard failure,
        /// on any other code or after a timeout. An empty customId is allowed, and only a null one
        /// is rejected.
        /// </summary>
        public String GetElementAttr(int tabid, String customId, String attr)
        {
            if (!Alive()) return null;
            if (tabid < 0) return null;
            if (customId == null) return null;
            if (attr == null) return null;
            if (attr.Length == 0) return null;

            String attrVal = null;

            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    int iRetCode = rsp.Value<int>("retCode");
                    if (iRetCode == 1)
                    {
                        String _v = rsp.Value<String>("attrValue");
                        attrVal = _v;
                    }
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);

            JObject j = new JObject();
            j["commandName"] = "GetHtmlAttribute";
            j["tabId"] = tabid;
            j["customId"] = customId;
            j["attrName"] = attr;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, -1);
            return attrVal;
        }

        /// <summary>
        /// Returns the raw retCode, or 0 when a guard fails or no reply comes. A null val is still
        /// sent.
        /// </summary>
        public int SetElementAttr(int tabid, String customId, String attr, String val)
        {
            if (!Alive()) return 0;
            if (tabid < 0) return 0;
            if (customId == null) return 0;
            if (attr == null) return 0;
            if (attr.Length == 0) return 0;

            int retcode = 0;

            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    retcode = rsp.Value<int>("retCode");
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);

            JObject j = new JObject();
            j["commandName"] = "SetHtmlAttribute";
            j["tabId"] = tabid;
            j["customId"] = customId;
            j["attrName"] = attr;
            j["attrValue"] = val;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, -1);
            return retcode;
        }
        /// <summary>
        /// Runs script in the tab with input passed as a separate JSON field. The "result" field is
        /// kept only when retCode is 1 and isScriptErr is 0, so a script error and a timeout both
        /// return null.
        /// </summary>
        public Object ExecuteScript(int tabid, String  customId, String  script, JToken input)
        {
            if (!Alive()) return null;
            if (tabid < 0) return null;
            if (customId == null) return null;
            if (script == null) return null;
            if (script.Length == 0) return null;

            Object obj = null;

            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    int iRetCode = rsp.Value<int>("retCode");

                    int iIsScriptErr = rsp.Value<int>("isScriptErr");
                    if (iRetCode == 1 && iIsScriptErr == 0)
                    {
                        obj = rsp.Value<Object>("result");
                    }
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);

            JObject j = new JObject();
            j["commandName"] = "InjectAndRunJs";
            j["tabId"] = tabid;
            j["customId"] = customId;
            j["jsCode"] = script;
            j["input"] = input;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, -1);
            return obj;
        }

        /// <summary>
        /// The next three methods all send UpdateWindow with a different field set. Each rejects
        /// winId values of 0 or below, while the tab methods accept 0. Each returns true only on
        /// retCode 1.
        /// </summary>
        public bool SetWindowFocused(int winId, bool focused, int iTimeout = -1)
        {
            if (!Alive()) return false;
            if (winId <= 0) return false;
            bool bsuc = false;

            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    int iRetCode = rsp.Value<int>("retCode");
                    if (iRetCode == 1)
                        bsuc = true;
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);


            JObject j = new JObject();

            j["commandName"] = "UpdateWindow";
            j["windowId"] = winId;
            j["focused"] = focused;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, iTimeout);
            return bsuc;
        }

        /// <summary>
        /// state is passed through as given, and a null state is still sent.
        /// </summary>
        public bool SetWindowState(int winId, String state, int iTimeout = -1)
        {
            if (!Alive()) return false;
            if (winId <= 0) return false;
            bool bsuc = false;

            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    int iRetCode = rsp.Value<int>("retCode");
                    if (iRetCode == 1)
                        bsuc = true;
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait); 


            JObject j = new JObject();

            j["commandName"] = "UpdateWindow";
            j["windowId"] = winId;
            j["state"] = state;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, iTimeout);
            return bsuc;
        }

        /// <summary>
        /// width and height are sent as given with no range check. The extension decides how to
        /// handle values out of range.
        /// </summary>
        public bool SetWindowSize(int winId, int width, int height, int iTimeout = -1)
        {
            if (!Alive()) return false;
            if (winId <= 0) return false;
            bool bsuc = false;

            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    int iRetCode = rsp.Value<int>("retCode");
                    if (iRetCode == 1)
                    {
                        bsuc = true;
                    }
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);


            JObject j = new JObject();
            j["commandName"] = "UpdateWindow";
            j["windowId"] = winId;
            j["width"] = width;
            j["height"] = height;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, iTimeout);
            return bsuc;
        }

        /// <summary>
        /// A null url or title is left out of the request entirely, rather than sent as null. The
        /// tabs array is returned only on retCode 1, and null otherwise or after two minutes with
        /// no reply.
        /// </summary>
        public JArray QueryTab(String url, String title)
        {
            if (!Alive()) return null;

            JArray tabs = null;
            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    int iRetCode = rsp.Value<int>("retCode");
                    if (iRetCode == 1)
                        tabs = rsp.Value<JArray>("tabs");
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);

            JObject j = new JObject();

            j["commandName"] = "QueryTab";
            if (url != null)
                j["url"] = url;
            if (title != null)
                j["title"] = title;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, -1);
            return tabs;
        }

        /// <summary>
        /// Unlike the other tab methods, this does not check tabid before sending. The reply's code
        /// is parsed but ignored, so the call only ensures the request went out and that a reply or
        /// a timeout of up to two minutes ended the wait.
        /// </summary>
        public void ActiveTab(int tabid)
        {
            if (!Alive()) return;

            EventWaitHandle handlerWait = new AutoResetEvent(false);
            String req = FireFoxMessageClient.GetMessageId().ToString();

            MessageProcess msgproc = (String message) =>
            {
                JObject rsp = JObject.Parse(message);
                if (rsp != null && rsp.HasValues)
                {
                    int iRetCode = rsp.Value<int>("retCode");
                }
            };

            PrepareEventHandler(req, msgproc, handlerWait);


            JObject j = new JObject();

            j["commandName"] = "UpdateTab";
            j["tabId"] = tabid;
            j["active"] = true;
            j["uuid"] = req;

            SendAndWaitEventHandler(j.ToString(), req, handlerWait, -1);
        }
    }
}
