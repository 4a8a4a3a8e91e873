/*
 * Sends JSON commands over a WebSocket to a local port and blocks the calling thread until the
 * matching reply arrives or a timeout passes. Each request method takes a fresh id from a shared
 * static counter, registers a one-shot handler under that id through PrepareEventHandler, puts the
 * id in the message's "uuid" field, and calls SendAndWaitEventHandler. The OnMessage handler
 * installed by Connect reads "uuid" from each reply, removes the matching handler and invokes it,
 * which runs the method's parsing lambda and then signals its wait handle. On close or error every
 * pending handler is invoked and the list is emptied, so waiting callers wake up with their
 * default results. Connect has to succeed first, because every request method except the static
 * ones starts by checking Alive and returns its default when there is no live socket.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using WebSocketSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
namespace WebBrowserPlugin
{
    /// <summary>
    /// Pairs a reply id with the handler to run when a reply carrying that "uuid" arrives. Keys are
    /// matched by string equality in RemoveMessageHandler, and nothing stops two entries from
    /// sharing a key.
    /// </summary>
    internal class Callback
    {
        public string key = null;
        public EventHandler handler = null;
        public Callback(string key, EventHandler handler)
        {
            this.key = key;
            this.handler = handler;
        }

    }
    internal class ChromeMessageClient
    {
        /// <summary>
        /// Static, so ids are shared by every instance in the process and two clients never hand
        /// out the same id until the counter wraps. In C#'s default unchecked context the increment
        /// goes from int.MaxValue to int.MinValue.
        /// </summary>
        public static int imessageid = 0;
        public static readonly object _lock = new object();
        /// <summary>
        /// The increment and the read both happen under _lock, so two threads calling at once get
        /// distinct values: the first call returns 1, the next 2, and so on.
        /// </summary>
        public static int GetMessageId()
        {
            lock (_lock)
            {
                ++imessageid;
                return imessageid;
            }
        }
        /// <summary>
        /// Checks only for a port match, not for a particular process. It returns true when any
        /// local listener, or the local end of any active TCP connection, uses
        /// NamedShareChromePort.Instance.Port. The second loop covers the case where the port shows
        /// up only on an established connection and not in the listener list. It is static and does
        /// not need a connected client.
        /// </summary>
        public static bool IsChromeRunning()
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            EndPoint[] active_tcp_listeners = properties.GetActiveTcpListeners();
            foreach (IPEndPoint endPoint in active_tcp_listeners)
            {
                if (endPoint.Port == NamedShareChromePort.Instance.Port)
                    return true;
            }
            TcpConnectionInformation[] tcp_connection_info = properties.GetActiveTcpConnections();
            foreach (TcpConnectionInformation tcpConnection in tcp_connection_info)
            {
                if (tcpConnection.LocalEndPoint.Port == NamedShareChromePort.Instance.Port)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Guards wsclient in Alive, Send and Connect, so a socket is never replaced while another
        /// thread is sending on it or checking it.
        /// </summary>
        private readonly object lockclient = new object();
        private WebSocket wsclient = null;
        public ChromeMessageClient()
        {
        }
        /// <summary>
        /// Closes any socket still held when the instance is finalized. Other code never closes the
        /// socket except when Connect replaces it.
        /// </summary>
        ~ChromeMessageClient()
        {
            if(wsclient!=null)
            {
                wsclient.Close();
                wsclient = null;
            }
        }
        /// <summary>
        /// Guards messageHandlers. The socket's event handlers use it on their own thread while
        /// request methods add and remove entries on the caller's thread.
        /// </summary>
        private readonly object lockHandlers = new object();
        /// <summary>
        /// Pending requests in the order they were registered. An entry is removed when its reply
        /// arrives, when SendAndWaitEventHandler finishes, or when ClearMessageHandler runs on
        /// close or error.
        /// </summary>
        private List<Callback> messageHandlers = new List<Callback>();
        public void AddMessageHandler(string req, EventHandler _handler)
        {
            lock(lockHandlers)
            {
                messageHandlers.Add(new Callback(req,_handler));
            }
        }
        /// <summary>
        /// Removes only the first entry whose key equals req and returns its handler, or null if
        /// there is none. OnMessage relies on the null to ignore replies with unknown or
        /// already-handled ids. SendAndWaitEventHandler calls this again after waiting; if the
        /// reply already took the entry, that second call finds nothing and returns null.
        /// </summary>
        public EventHandler RemoveMessageHandler(string req)
        {
            EventHandler _handler = null;
            lock(lockHandlers)
            {
                for(int i = 0; i < messageHandlers.Count; i++)
                {
                    if (messageHandlers[i].key == req)
                    {
                        _handler = messageHandlers[i].handler;
                        messageHandlers.RemoveAt(i);
                        break;
                    }
                }
            }
            return _handler;
        }
        /// <summary>
        /// Runs from OnClose and OnError. The event args there are not MessageEventArgs, so
        /// handlers built by PrepareEventHandler skip msgproc and only set their wait handles. Each
        /// blocked caller then returns its starting default, such as -1, null or false. Handlers
        /// run while lockHandlers is held. C# locks are re-entrant on the same thread, so a handler
        /// may call back into this list.
        /// </summary>
        public void ClearMessageHandler(object sender, EventArgs evt)
        {
            lock(lockHandlers)
            {
                for(int i = 0; i < messageHandlers.Count; i++)
                {
                    messageHandlers[i].handler.Invoke(sender, evt);
                }
                messageHandlers.Clear();
            }
        }
        /// <summary>
        /// Returns false when no socket has been created yet; otherwise it reports the socket's own
        /// IsAlive under lockclient.
        /// </summary>
        public bool Alive()
        {
            lock (lockclient)
            {
                if (wsclient != null)
                    return wsclient.IsAlive;
                return false;
            }
        }
        /// <summary>
        /// Alive takes lockclient and then releases it before this method takes the lock again, so
        /// wsclient is checked for null once more inside the lock. Any exception from logging or
        /// sending is swallowed and gives false. A true result means only that the send call
        /// returned; it does not mean a reply will come.
        /// </summary>
        public bool Send(string msg)
        {
            bool bsent = false;
            if (!Alive())
                return false;
            lock (lockclient)
            {

                if (wsclient != null)
                {
                    try
                    {
                        UdpLog.log(msg);
                        wsclient.Send(msg);
                        bsent = true;
                    }
                    catch (Exception)
                    {
                        
                    }
                }
            }
            return bsent;
        }
        public bool Connect(int iTimeout)
        {
            if (Alive())
                return true;
            lock (lockclient)
            {
                // Another caller may have connected while this one waited for the lock.
                if (Alive())
                    return true;
                if (wsclient != null)
                {
                    wsclient.Close();
                    wsclient = null;
                }
                // OnOpen signals this event, so the thread calling Connect can tell when the
                // handshake has finished rather than only when Connect returned.
                EventWaitHandle connWait = new AutoResetEvent(false);
                wsclient = new WebSocket("ws://127.0.0.1:"+NamedShareChromePort.Instance.Port);
                wsclient.OnOpen += (object sender, EventArgs evt) =>
                {
                    // The finally block below closes connWait once the wait ends. If OnOpen fires
                    // after a timeout, Set throws on the closed handle, and the exception is
                    // dropped here.
                    try
                    {
                        connWait.Set();
                    }
                    catch (Exception)
                    {
                       
                    }
                };
                // A closed socket can never deliver pending replies, so every waiter is woken now
                // instead of sitting out its full timeout.
                wsclient.OnClose += (object sender, CloseEventArgs evt) =>
                {
                    ClearMessageHandler(sender, evt);
                };
                wsclient.OnError += (object sender, ErrorEventArgs evt) =>
                {
                    ClearMessageHandler(sender, evt);
                };
                wsclient.OnMessage += (object sender, MessageEventArgs evt) =>
                {
                    // Replies are expected to be JSON objects whose "uuid" field echoes the id the
                    // request put in its message.
                    JObject result = JObject.Parse(evt.Data);
                    if(result!=null && result.HasValues)
                    {
                        string uuid = result.Value<string>("uuid");
                        // The handler is taken out of the list before it is invoked, so it runs at
                        // most once even if the same uuid arrives twice. A reply whose uuid has no
                        // entry is ignored.
                        EventHandler handler = RemoveMessageHandler(uuid);
                        if(handler!=null)
                        {
                            handler.Invoke(sender, evt);
                        }
                    }
                };
                // Stays false when Connect or WaitOne throws or when the wait times out, so each
                // of those cases reports failure.
                bool waitresult = false;
                try
                {
                    wsclient.Connect();
                    if (iTimeout < 0)
                        waitresult = connWait.WaitOne(120000);
                    else
                        waitresult = connWait.WaitOne(iTimeout);
                }
                catch (Exception)
                {

                }
                finally
                {
                    // The handle is closed whichever way the wait ended. That closed handle is why
                    // the late Set in OnOpen is wrapped in a try.
                    connWait.Close();
                }
                return waitresult;
            }
            
        }
        /// <summary>
        /// Receives the raw reply text. Each request method passes a lambda that parses it and
        /// writes into a local that the method returns after the wait.
        /// </summary>
        public delegate void MessageProcess(string message);
        /// <summary>
        /// Has to be called before the message is sent. A reply that arrived before registration
        /// would find no entry in RemoveMessageHandler and be dropped, and the caller would then
        /// wait out its full timeout. Exceptions from msgproc are swallowed so the wait handle is
        /// still set.
        /// </summary>
        public void PrepareEventHandler(string req,MessageProcess msgproc,EventWaitHandle wait)
        {
            EventHandler _handler = (object sender, EventArgs evt) =>
            {
                // Only real replies carry MessageEventArgs. Close and error events reach this
                // handler through ClearMessageHandler with other argument types, and they only
                // wake the waiter.
                if(evt is MessageEventArgs)
                {
                    
                    MessageEventArgs e = evt as MessageEventArgs;
                    if(e!=null)
                    {
                        try { msgproc(e.Data); } catch (Exception) { }
                    }
                }
                try
                {
                    // A reply that msgproc cannot read still wakes the caller. The caller may
                    // already have timed out and closed this handle, which is why the exception
                    // is swallowed.
                    wait.Set();
                }
                catch (Exception)
                {
                   
                }
            };
            AddMessageHandler(req, _handler);
        }
        /// <summary>
        /// Waits for the reply, then closes the wait handle. A negative timeout means 120000 ms. If
        /// the send fails or no reply comes in time, the handler registered for req is removed
        /// here, so it does not stay in the list.
        /// </summary>
        public void SendAndWaitEventHandler(string msg,string req,EventWaitHandle wait,int iTimeout)
        {
            // When the send fails, no reply can come, so the wait is skipped and the cleanup runs
            // at once.
            if (Send(msg))
            {
                try
                {
                    if (iTimeout < 0)
                        wait.WaitOne(120000);
                    else
                        wait.WaitOne(iTimeout);
                }
                catch(Exception)
                {

                }
                finally
                {
                    // After a reply, OnMessage has already removed this entry and the call returns
                    // null. After a timeout it removes the still-pending handler, so a late reply
                    // with this uuid is ignored.
                    RemoveMessageHandler(req);
                    wait.Close();
                }
            }
            else
            {
                RemoveMessageHandler(req);
                wait.Close();
            }
        }
        /// <summary>
        /// Sends IsPluginReady and returns true only when the reply has retCode 1 and "ready" true.
        /// A timeout, a failed send or any other reply leaves ready false. The lambda writes the
        /// captured local on the socket's thread, and the method reads it after
        /// SendAndWaitEventHandler returns.
        /// </summary>
        public bool PluginReady(int iTimeout)
        {
            if (!Alive())
                return false;
            bool ready = false;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null&&jsonmsg.HasValues)
                {
                    int retCode = jsonmsg.Value<int>("retCode");
                    if (retCode == 1)
                    {
                        ready = jsonmsg.Value<bool>("ready");
                    }
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "IsPluginReady";
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(),req, wait, iTimeout);
            return ready;
        }
        /// <summary>
        /// Sends GetHtmlElemById with tabId -1 and an attrMap holding only the url, then reads the
        /// tab id from the reply's "customId". For example, customId "17" gives 17, while a
        /// non-numeric customId makes Convert.ToInt32 throw and gives -1. A null url is sent as an
        /// empty string, and a negative iTimeout waits 120000 ms.
        /// </summary>
        public int GetTabId(string url,int index=1,int iTimeout=-1)
        {
            if (!Alive())
                return -1;
            if (url == null)
                url = "";
            int tabId = -1;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null&&jsonmsg.HasValues)
                {
                    int retCode = jsonmsg.Value<int>("retCode");
                    if (retCode == 1)
                    {
                        string customId = jsonmsg.Value<string>("customId");
                        if (customId != null&&customId.Length>0)
                        {
                            try
                            {
                                tabId = Convert.ToInt32(customId);
                            }
                            catch (Exception)
                            {
                                tabId = -1;
                            }
                        }
                    }
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "GetHtmlElemById";
            // Sent as -1 here. GetElementId sends the same command but refuses negative tab ids
            // before sending.
            msg["tabId"] = -1;
            msg["index"] = index;
            JObject attrMap = new JObject();
            attrMap["url"] = url;
            msg["attrMap"] = attrMap;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(),req, wait, iTimeout);
            return tabId;
        }
        /// <summary>
        /// Returns the part of "customId" after the first '|'. For example, "5|a1b2" gives "a1b2",
        /// while "5|" or a value with no '|' gives null. An index of 0 is sent as 1, and every
        /// other value is passed through unchanged. A negative tabid returns null without sending
        /// anything.
        /// </summary>
        public string GetElementId(int tabid,string tagname,JToken attrmap,int index=1,int iTimeout=-1)
        {
            if (!Alive())
                return null;
            if (tabid < 0)
                return null;
           
            string _id = null;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null&&jsonmsg.HasValues)
                {
                    int retCode = jsonmsg.Value<int>("retCode");
                    if (retCode == 1)
                    {
                        string customId = jsonmsg.Value<string>("customId");
                        if (customId != null&&customId.Length>0)
                        {
                            int _index = customId.IndexOf('|');
                            if (_index >= 0)
                            {
                                _id = customId.Substring(_index + 1);
                                if (_id.Length == 0)
                                    _id = null;
                            }
                        }
                    }
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "GetHtmlElemById";
            msg["tagName"] =tagname;
            msg["tabId"] = tabid;
            msg["index"] = index==0?1:index;
            msg["attrMap"] = attrmap;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(),req, wait, iTimeout);
            return _id;
        }
        /// <summary>
        /// Asks for the element matching css-selector "HTML" with an empty tag name, index 1 and
        /// the default timeout of 120000 ms. It returns the id text that GetElementId takes from
        /// after the '|'.
        /// </summary>
        public string GetRootDocument(int tabid)
        {
            JObject jobj = new JObject();
            jobj["css-selector"] = "HTML";
            return GetElementId(tabid, "", jobj);
        }
        /// <summary>
        /// Sends the "checktab" navigation command. The result is true only when its retCode is 1,
        /// so no connection, a negative id and a timeout all give false.
        /// </summary>
        public bool TabExist(int tabid)
        {
            if (Navigation("checktab", tabid) == 1)
                return true;
            return false;
        }
        /// <summary>
        /// Sends GetActiveTabId with windowId -1 and returns "tabId" from a reply whose retCode is
        /// 1. Any other outcome returns -1.
        /// </summary>
        public int GetActiveTab(int iTimeout=-1)
        {
            if (!Alive())
                return -1;
            int tabid = -1;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null&&jsonmsg.HasValues)
                {
                    int retCode = jsonmsg.Value<int>("retCode");
                    if (retCode == 1)
                    {
                        tabid = jsonmsg.Value<int>("tabId");
                    }
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "GetActiveTabId";
            msg["windowId"] =-1;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(),req, wait, iTimeout);
            return tabid;
        }
        /// <summary>
        /// Unlike most methods here, it does not check retCode: any non-empty reply sets windowid
        /// from its "windowId" field. A negative tabid returns -1 without sending.
        /// </summary>
        public int GetWindowId(int tabid,int iTimeout=-1)
        {
            if (!Alive())
                return -1;
            if (tabid < 0)
                return -1;
            int windowid = -1;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null && jsonmsg.HasValues)
                {
                    windowid = jsonmsg.Value<int>("windowId");
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "GetWindowIdForTabId";
            msg["tabId"] = tabid;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(), req, wait, iTimeout);
            return windowid;
        }
        /// <summary>
        /// Success is read from the reply's "success" boolean instead of retCode, and "tabId" is
        /// taken only when that is true. A null url is sent as an empty string, and the new tab's
        /// index defaults to 1.
        /// </summary>
        public int CreateTab(string url,bool active=true,int index=1,int iTimeout=-1)
        {
            if (!Alive())
                return -1;
            if (url == null)
                url = "";
            int tabid = -1;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null&&jsonmsg.HasValues)
                {
                    bool success = jsonmsg.Value<bool>("success");
                    if (success)
                        tabid = jsonmsg.Value<int>("tabId");
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "CreateTab";
            msg["url"] = url;
            msg["active"] = active;
            msg["index"] = index;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(),req, wait, iTimeout);
            return tabid;
        }
        /// <summary>
        /// Sends a single id in the "tabIds" field and always waits with timeout -1, which means up
        /// to 120000 ms. On success it only prints to the console and returns nothing.
        /// </summary>
        public void CloseTab(int tabid)
        {
            if (!Alive())
                return;
            if (tabid < 0)
                return;
            
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null && jsonmsg.HasValues)
                {
                    bool success = jsonmsg.Value<bool>("success");
                    if (success) Console.WriteLine("closetab " + tabid);
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "CloseTab";
            msg["tabIds"] = tabid;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(), req, wait, -1);
        }
        /// <summary>
        /// Returns the raw retCode from the reply. Because retcode starts at 0, an early exit (no
        /// connection, empty command, negative tab), a failed send, a timeout and a reply of 0 all
        /// return the same 0.
        /// </summary>
        public int Navigation(string command,int tabid)
        {
            if (!Alive())
                return 0;
            if (command == null)
                return 0;
            if (command.Length == 0)
                return 0;
            if (tabid < 0)
                return 0;
            int retcode = 0;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null&&jsonmsg.HasValues)
                {
                    retcode = jsonmsg.Value<int>("retCode");
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "NavigationCommand";
            msg["tabId"] = tabid;
            msg["command"] = command;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(), req, wait, -1);
            return retcode;
        }
        public void Navigation(int tabid,string url)
        {
            if (!Alive())
                return;
            if (tabid < 0)
                return;
            if (url == null)
                return;
            if (url.Length == 0)
                return;
            
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null && jsonmsg.HasValues)
                {
                    int retCode = jsonmsg.Value<int>("retCode");
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "Navigate";
            msg["tabId"] = tabid;
            if (!url.StartsWith("http:") && !url.StartsWith("https:") && !url.StartsWith("file:"))
                url = "https://" + url;
            msg["url"] = url;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(), req, wait, -1);
        }
        /// <summary>
        /// Returns "attrValue" only from a reply with retCode 1, and null otherwise. An empty
        /// customId is sent as is; only a null customId is refused.
        /// </summary>
        public string GetElementAttr(int tabid,string customId,string attr)
        {
            if (!Alive())
                return null;
            if (tabid < 0)
                return null;
            if (customId == null)
                return null;
            if (attr == null)
                return null;
            if (attr.Length == 0)
                return null;
            string attrVal = null;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null && jsonmsg.HasValues)
                {
                    int retCode = jsonmsg.Value<int>("retCode");
                    if (retCode == 1)
                    {
                        string val = jsonmsg.Value<string>("attrValue");
                        attrVal = val;
                    }
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "GetHtmlAttribute";
            msg["tabId"] = tabid;
            msg["customId"] = customId;
            msg["attrName"] = attr;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(), req, wait, -1);
            return attrVal;
        }
        /// <summary>
        /// Returns the reply's retCode, or 0 for refused input, a failed send or a timeout. A null
        /// val is not checked and goes into the message as the attribute value.
        /// </summary>
        public int SetElementAttr(int tabid,string customId,string attr,string val)
        {
            if (!Alive())
                return 0;
            if (tabid < 0)
                return 0;
            if (customId == null)
                return 0;
            if (attr == null)
                return 0;
            if (attr.Length == 0)
                return 0;
            int retcode = 0;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null && jsonmsg.HasValues)
                {
                    retcode = jsonmsg.Value<int>("retCode");
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "SetHtmlAttribute";
            msg["tabId"] = tabid;
            msg["customId"] = customId;
            msg["attrName"] = attr;
            msg["attrValue"] = val;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(), req, wait, -1);
            return retcode;
        }
        /// <summary>
        /// Sends the script and input as "jsCode" and "input". It returns the reply's "result" only
        /// when retCode is 1 and isScriptErr is 0, so a script error returns null just as a timeout
        /// does.
        /// </summary>
        public object ExecuteScript(int tabid,string customId,string script,JToken input)
        {
            if (!Alive())
                return null;
            if (tabid < 0)
                return null;
            if (customId == null)
                return null;
            if (script == null)
                return null;
            if (script.Length == 0)
                return null;
            object ret = null;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null && jsonmsg.HasValues)
                {
                    int retCode = jsonmsg.Value<int>("retCode");
                    int isscripterr = jsonmsg.Value<int>("isScriptErr");
                    if(retCode==1&&isscripterr==0)
                            ret = jsonmsg.Value<object>("result");
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "InjectAndRunJs";
            msg["tabId"] = tabid;
            msg["customId"] = customId;
            msg["jsCode"] = script;
            msg["input"] = input;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(), req, wait, -1);
            return ret;
        }
        /// <summary>
        /// One of three methods that send UpdateWindow, each with different fields; this one sets
        /// only "focused". Window ids of zero or below are refused, which is stricter than the tab
        /// methods, which refuse only negative ids.
        /// </summary>
        public bool SetWindowFocused(int winId,bool focused,int iTimeout=-1)
        {
            if (!Alive())
                return false;
            if (winId <= 0)
                return false;
            bool bsuc = false;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null && jsonmsg.HasValues)
                {
                    int retCode = jsonmsg.Value<int>("retCode");
                    if(retCode==1)
                        bsuc = true;
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "UpdateWindow";
            msg["windowId"] = winId;
            msg["focused"] = focused;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(), req, wait,iTimeout);
            return bsuc;
        }
        /// <summary>
        /// Sends UpdateWindow with only the "state" field and returns true when retCode is 1. The
        /// state string goes out unchecked, even when it is null.
        /// </summary>
        public bool SetWindowState(int winId,string state,int iTimeout=-1)
        {
            if (!Alive())
                return false;
            if (winId <= 0)
                return false;
            bool bsuc = false;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null && jsonmsg.HasValues)
                {
                    int retCode = jsonmsg.Value<int>("retCode");
                    if (retCode == 1)
                        bsuc = true;
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "UpdateWindow";
            msg["windowId"] = winId;
            msg["state"] = state;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(), req, wait, iTimeout);
            return bsuc;
        }
        /// <summary>
        /// Sends UpdateWindow with "width" and "height" and no other window fields. Only retCode 1
        /// counts as success.
        /// </summary>
        public bool SetWindowSize(int winId,int width,int height,int iTimeout=-1)
        {
            if (!Alive())
                return false;
            if (winId <= 0)
                return false;
            bool bsuc = false;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null && jsonmsg.HasValues)
                {
                    int retCode = jsonmsg.Value<int>("retCode");
                    if (retCode == 1)
                        bsuc = true;
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "UpdateWindow";
            msg["windowId"] = winId;
            msg["width"] = width;
            msg["height"] = height;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(), req, wait, iTimeout);
            return bsuc;
        }
        /// <summary>
        /// A null url or title is left out of the message entirely instead of being sent as null.
        /// It returns the "tabs" array from a reply with retCode 1, and null otherwise.
        /// </summary>
        public JArray QueryTab(string url,string title)
        {
            if (!Alive())
                return null;
            JArray ret=null;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null && jsonmsg.HasValues)
                {
                    int retCode = jsonmsg.Value<int>("retCode");
                    if(retCode==1)
                        ret = jsonmsg.Value<JArray>("tabs");
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "QueryTab";
            if (url != null)
                msg["url"] = url;
            if (title != null)
                msg["title"] = title;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(), req, wait, -1);
            return ret;
        }
        /// <summary>
        /// Unlike the other tab methods, it does not check the tab id, so negative ids are sent.
        /// The reply's retCode is read and dropped, and the call simply blocks for up to 120000 ms.
        /// </summary>
        public void ActiveTab(int tabid)
        {
            if (!Alive())
                return;
            EventWaitHandle wait = new AutoResetEvent(false);
            string req = GetMessageId().ToString();
            MessageProcess msgproc = (string message) =>
            {
                JObject jsonmsg = JObject.Parse(message);
                if (jsonmsg != null && jsonmsg.HasValues)
                {
                    int retCode = jsonmsg.Value<int>("retCode");
                    
                }
            };
            PrepareEventHandler(req, msgproc, wait);
            JObject msg = new JObject();
            msg["commandName"] = "UpdateTab";
            msg["tabId"] = tabid;
            msg["active"] = true;
            msg["uuid"] = req;
            SendAndWaitEventHandler(msg.ToString(), req, wait, -1);
           
        }
        
    }
}
