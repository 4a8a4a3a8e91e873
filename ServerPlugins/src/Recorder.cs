/*
 * Handles WebSocket messages for a recording session, each parsed as a JSON command whose Method
 * names a RecordCommands value. Language and ProcessId get an immediate reply, while the three
 * extraction methods go to a thread-pool worker that calls DeputyServer and sends its result.
 * Every other method starts a recording: it queues a RecordMessage in DeputyServer, subscribes
 * this session to DeputyServer's output event and posts a start message to DeputyServer's thread.
 * Recorded output then arrives through OnOutputEvent and is sent to the client until a stop is
 * posted. Replies carry the request's ReqId, which is 0 when absent.
 */
using System;
using System.Text;
using System.Threading;
using System.Diagnostics;
using WebSocketSharp.Server;
using WebSocketSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    class Recorder : WebSocketBehavior
    {
        private const String CLASS_NAME = "Recorder";

        /// <summary>
        /// Shared by all sessions; it is held only while reading DeputyServer's _nRecordStatus.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Runs on a thread-pool thread with the parsed command as state. It reads the arguments
        /// under ScrapArgs, lets DeputyServer fill rmsg.result through the ref parameter, and sends
        /// that result serialized.
        /// </summary>
        private void DataScrap(object state)
        {
            try
            {
                JObject cmd = (JObject)state;
                Console.WriteLine("{0}", cmd.ToString());
                JToken ReqId = new JValue(0);
                if (cmd["ReqId"] != null)
                {
                    ReqId = cmd["ReqId"];
                }
                RecordCommands RecMethod;
                // OnMessage queues this work only for the three extraction methods, so one of the
                // branches below matches.
                Enum.TryParse((string)cmd["Method"], out RecMethod);
                if (RecMethod == RecordCommands.FindExtractPattern)
                {
                    JObject scrapArgs = (JObject)cmd["ScrapArgs"];
                    JObject sampleObject1 = (JObject)scrapArgs["Sample1"];
                    JObject sampleObject2 = (JObject)scrapArgs["Sample2"];

                    // Extraction passes no capture filename, unlike the recording path in
                    // OnMessage.
                    RecordMessage rmsg = new RecordMessage(ReqId, (Int32)RecMethod, null);
                    DeputyServer.Instance.OnFindExtractPattern(ref rmsg, sampleObject1, sampleObject2);

                    Send(JsonConvert.SerializeObject(rmsg.result));
                }
                else if (RecMethod == RecordCommands.GetHtmlTableInfo)
                {
                    JObject scrapArgs = (JObject)cmd["ScrapArgs"];
                    JObject sampleObject = (JObject)scrapArgs["Sample"];

                    RecordMessage rmsg = new RecordMessage(ReqId, (Int32)RecMethod, null);
                    DeputyServer.Instance.OnGetTableInfo(ref rmsg, sampleObject);
                    Send(JsonConvert.SerializeObject(rmsg.result));
                }
                else if (RecMethod == RecordCommands.ExtractDataByPattern)
                {
                    JObject scrapArgs = (JObject)cmd["ScrapArgs"];
                    JObject rootObject = (JObject)scrapArgs["Root"];
                    // ExtractTable must be present and convertible to Int32; otherwise the cast
                    // throws and the error reply below is sent.
                    Int32 extractTable = (Int32)scrapArgs["ExtractTable"];
                    JArray sColumns = new JArray();
                    if (scrapArgs["Columns"] != null)
                    {
                        try
                        {
                            // Columns is used only when its text is longer than two characters, so
                            // "[]" (length 2) leaves sColumns as an empty JArray; a non-array
                            // value fails the cast and is ignored the same way.
                            if (scrapArgs["Columns"].ToString().Length > 2)
                            {
                                sColumns = (JArray)scrapArgs["Columns"];
                            }
                        }
                        catch (Exception) { }

                    }
                    RecordMessage rmsg = new RecordMessage(ReqId, (Int32)RecMethod, null);
                    DeputyServer.Instance.OnExtractDataByPattern(ref rmsg, rootObject, extractTable, sColumns);
                    Send(JsonConvert.SerializeObject(rmsg.result));
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("{0}", e);
                // The client gets the same error reply as for a request that cannot be read; on
                // this worker thread a closed session must not end the process.
                JObject rmsg = new JObject();
                rmsg["ReqId"] = DeputyServer.QUIT_DEFAULT_ID;
                rmsg["Method"] = "unknow";
                rmsg["Status"] = 1;
                rmsg["Action"] = "error";
                try { Send(JsonConvert.SerializeObject(rmsg)); } catch (Exception) { }
            }
        }
        /// <summary>
        /// Parses one text frame and dispatches on Method; malformed JSON, a missing field or a
        /// busy recorder all lead to the error reply in the catch.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                JObject cmd = JObject.Parse(e.Data);

                JToken ReqId = new JValue(0);
                if (cmd["ReqId"] != null)
                {
                    ReqId = cmd["ReqId"];
                }
                string capFilename = null;
                // A Cap key with any value turns capture on; the image goes to a fixed relative
                // path unless CapSavePath names another.
                if (cmd["Cap"] != null)
                {
                    capFilename = @"temp\0.png";
                    if (cmd["CapSavePath"] != null)
                    {
                        capFilename = (string)cmd["CapSavePath"];
                    }
                }
                bool bTransparent = false;
                if (cmd["Transparent"] != null)
                {
                    bTransparent = (bool)cmd["Transparent"];
                }
                RecordCommands RecMethod;
                Enum.TryParse((string)cmd["Method"], out RecMethod);
                // A missing or unrecognized Method parses to the enum's default value and is
                // treated as a stop: this session stops receiving output and DeputyServer's thread
                // is told to end recording.
                if (RecMethod == default(RecordCommands))
                {
                    DeputyServer.Instance._outputs -= new OutputEventHandler(OnOutputEvent);
                    User32.PostThreadMessage(DeputyServer.Instance._nThreadId, DeputyServer.UIR_MSG_RECORD_STOP, 0, 0);
                }
                else if (RecMethod == RecordCommands.Language)
                {
                    JObject rappLanguage = new JObject();
                    rappLanguage["ReqId"] = ReqId;
                    rappLanguage["Method"] = "Language";
                    rappLanguage["Status"] = 1;
                    rappLanguage["Action"] = "lang";

                    JArray langs = (JArray)cmd["Param"];

                    // Folders under lang, relative to the current directory, are matched
                    // case-insensitively against the first Param entry. The matching folder's
                    // index in GetDirectories order is posted with the switch message, and Status
                    // becomes 0 only on a match.
                    string[] dirs = System.IO.Directory.GetDirectories("lang");
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        if (System.IO.Path.GetFileNameWithoutExtension(dirs[i]).Equals((string)langs[0], StringComparison.OrdinalIgnoreCase))
                        {
                            rappLanguage["Status"] = 0;
                            User32.PostThreadMessage(DeputyServer.Instance._nThreadId, DeputyServer.UIR_MSG_LANG_SWITCH, i, 0);
                            break;
                        }
                    }
                    Send(JsonConvert.SerializeObject(rappLanguage));
                }
                else if (RecMethod == RecordCommands.ProcessId)
                {
                    JObject rappProcessId = new JObject();
                    rappProcessId["ReqId"] = ReqId;
                    rappProcessId["Method"] = "ProcessId";
                    rappProcessId["Status"] = 0;
                    rappProcessId["PID"] = Process.GetCurrentProcess().Id;
                    Send(JsonConvert.SerializeObject(rappProcessId));
                }
                else if (RecMethod == RecordCommands.FindExtractPattern ||
                         RecMethod == RecordCommands.GetHtmlTableInfo ||
                         RecMethod == RecordCommands.ExtractDataByPattern)
                {
                    // The reply comes later from DataScrap, so it may reach the client after
                    // replies to commands sent after this one.
                    ThreadPool.QueueUserWorkItem(DataScrap, cmd);
                }
                else
                {
                    lock (_lock)
                    {
                        // Any nonzero status means a recording is already running; the exception
                        // turns into the error reply.
                        if (DeputyServer.Instance._nRecordStatus != 0)
                        {
                            throw new Exception("Deputy busy!");
                        }
                    }

                    RecordMessage rmsg = new RecordMessage(ReqId, (Int32)RecMethod, capFilename);
                    if (RecMethod == RecordCommands.AutoRecord)
                    {
                        rmsg.actions.Add("auto");
                    }
                    else
                    {
                        rmsg.actions.Add("click");
                    }
                    // Only one pending RecordMessage is kept, so any earlier ones are dropped
                    // before this one is queued.
                    if (DeputyServer.Instance._msgq.Count > 0)
                    {
                        DeputyServer.Instance._msgq.Clear();
                    }
                    DeputyServer.Instance._msgq.Enqueue(rmsg);

                    // Subscribed before the start message is posted, so output from the recording
                    // reaches this session.
                    DeputyServer.Instance._outputs += new OutputEventHandler(OnOutputEvent);

                    // The start message carries a set of DeputyServer CONFIG flags chosen by
                    // Method; StepRecordText sends 0.
                    Int32 iRecordStatus = 0;
                    if (RecMethod == RecordCommands.StepRecordText)
                    {
                        iRecordStatus = 0;
                    }
                    else if (RecMethod == RecordCommands.StepRecordOCR || RecMethod == RecordCommands.StepRecordOCR)
                    {
                        iRecordStatus = DeputyServer.CONFIG_HIGH_TOPWINDOW_ONLY | DeputyServer.CONFIG_MOUSE_HOOK;// Follow window mode
                    }
                    else if (RecMethod == RecordCommands.StepRecordScreenRect)
                    {
                        iRecordStatus = DeputyServer.CONFIG_HIGH_SCREEN_ONLY | DeputyServer.CONFIG_MOUSE_HOOK;// Follow window mode and draw selection
                    }
                    else if (RecMethod == RecordCommands.StepRecordImage)
                    {
                        Thread.Sleep(50);

                        iRecordStatus = DeputyServer.CONFIG_CREATE_MASK | DeputyServer.CONFIG_MOUSE_HOOK;// Disable window hook
                    }
                    else if (RecMethod == RecordCommands.StepRecordWindow)
                    {
                        iRecordStatus = DeputyServer.CONFIG_HIGH_TOPWINDOW_ONLY | DeputyServer.CONFIG_MOUSE_HOOK;
                    }
                    else // Normal record
                    {
                        // Any other method, AutoRecord included, hooks both mouse and keyboard;
                        // Transparent adds one more flag.
                        iRecordStatus = DeputyServer.CONFIG_MOUSE_HOOK | DeputyServer.CONFIG_KEY_HOOK;
                        if (bTransparent)
                        {
                            iRecordStatus |= DeputyServer.CONFIG_EVENT_TRANSPARENT;// transparent ruler
                        }
                    }
                    User32.PostThreadMessage(DeputyServer.Instance._nThreadId, DeputyServer.UIR_MSG_RECORD_START, iRecordStatus, 0);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("JSON parse error.{0}", ex);
                Logger.Instance.E(CLASS_NAME, ex.Message);
                JObject rmsg = new JObject();
                // The error reply uses DeputyServer.QUIT_DEFAULT_ID instead of the request's
                // ReqId.
                rmsg["ReqId"] = DeputyServer.QUIT_DEFAULT_ID;
                rmsg["Method"] = "unknow";
                rmsg["Status"] = 1;
                rmsg["Action"] = "error";
                Send(JsonConvert.SerializeObject(rmsg));
            }
        }
        protected override void OnClose(CloseEventArgs e)
        {
            Console.WriteLine("close");
        }
        protected override void OnError(ErrorEventArgs e)
        {
            Console.WriteLine("error");
        }
        /// <summary>
        /// Called by DeputyServer's output event with each output string; bExitAfterOut or a failed
        /// send unsubscribes this session and posts a stop to DeputyServer's thread.
        /// </summary>
        public void OnOutputEvent(String s, Boolean bExitAfterOut)
        {
            // The UTF-8 round trip keeps the text unchanged, except that lone surrogates become
            // replacement characters.
            Byte[] bytes = Encoding.UTF8.GetBytes(s);
            String utfString = Encoding.UTF8.GetString(bytes);
            try
            {
                Send(utfString);
            }
            catch (Exception)
            {
                // Removing a new delegate instance works because delegates with the same target
                // and method compare equal. A failed send closes the session and then takes the
                // stop path below.
                DeputyServer.Instance._outputs -= new OutputEventHandler(OnOutputEvent);
                Sessions.CloseSession(ID);
                bExitAfterOut = true;
            }
            if (bExitAfterOut == true)
            {
                DeputyServer.Instance._outputs -= new OutputEventHandler(OnOutputEvent);
                User32.PostThreadMessage(DeputyServer.Instance._nThreadId, DeputyServer.UIR_MSG_RECORD_STOP, 0, 0);
            }
        }
    }
}
