/*
 * Words and their screen rectangles inside a window region are fetched from a separate helper
 * process, GetWordProxy.exe, through one shared singleton. The two sides talk through a named
 * mutex, a named memory-mapped file and named request and response events. Invoke starts the
 * helper when the mutex does not exist yet, writes a command with UTF-8 arguments into shared
 * memory, signals the request and, for nonzero commands, waits for the reply.
 * GetRectStringLocationRemote sends command 1 and turns the JSON reply into lines of words, and
 * Dispose sends command 0 without starting a new helper.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Drawing;
using System.IO;

namespace UIRobotCore
{
    public class GetWordObject : IDisposable
    {
        /// <summary>
        /// Single shared instance; the constructor is private, so callers go through this field.
        /// </summary>
        public static readonly GetWordObject Instance = new GetWordObject();

        /// <summary>
        /// Set only when this instance launched the helper; a non-null value is what makes Dispose
        /// send the shutdown command.
        /// </summary>
        private Process _process;
        private bool _isDisposed;

        private GetWordObject() {
            _process = null;
        }


        /// <summary>
        /// Returns an empty string on any launch failure, on a 3-second startup or 10-second reply
        /// timeout, on a nonzero error code, and always for command 0; with bCreate false an absent
        /// helper is never started.
        /// </summary>
        private string Invoke(int command, string commandArgs, bool bCreate = true)
        {
            Mutex mutex = null;
            // If the named mutex already exists, a helper is taken to be running and is reused
            // rather than relaunched.
            if (!Mutex.TryOpenExisting("eltaren_getword_mutex", out mutex))
            {
                if (bCreate)
                {
                    Logger.Instance.D("GetWordObject", "clear getword");
                    try
                    {
                        // Leftover GetWord_x64 processes are killed before launching; errors here,
                        // such as a process that has already exited, are ignored so the others
                        // are still killed and startup still proceeds.
                        foreach (Process ps in Process.GetProcesses())
                        {
                            if (ps.ProcessName == "GetWord_x64")
                            {
                                try { ps.Kill(); } catch (Exception) { }
                            }
                        }

                    }
                    catch (Exception)
                    {

                    }
                    Logger.Instance.D("GetWordObject", "create getword process");
                    _process?.Dispose();
                    _process = new System.Diagnostics.Process();
                    try
                    {
                        // The ready event is created before the process starts, so a signal the
                        // helper sends right away is not lost; auto-reset clears it once WaitOne
                        // consumes it.
                        using (EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.AutoReset, "eltaren_getword_ready_event"))
                        {

                            string uirobot_dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                            _process.StartInfo.FileName = uirobot_dir + "\\GetWordProxy.exe";
                            _process.Start();

                            // If the helper is not ready within 3 seconds, mutex stays null and
                            // the call falls through to return an empty string.
                            if (wait.WaitOne(3000))
                            {
                                mutex = Mutex.OpenExisting("eltaren_getword_mutex");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        return "";
                    }
                }
            }

            Logger.Instance.D("GetWordObject", "mutex=" + mutex);
            if (mutex != null)
            {
                using (mutex)
                using (var mmf = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting("eltaren_getword_ipc"))
                {
                    // Request layout in shared memory: int32 command, int32 byte count, then the
                    // UTF-8 bytes of the arguments, all written under the mutex.
                    mutex.WaitOne();
                    using (var stream = mmf.CreateViewStream())
                    using (var bw = new BinaryWriter(stream))
                    {
                        bw.Write(command);
                        var bytes = Encoding.UTF8.GetBytes(commandArgs);
                        bw.Write(bytes.Length);
                        bw.Write(bytes);
                    }
                    mutex.ReleaseMutex();

                    //Signal the Request event to let GetWordProxy proceed.
                    using (var waitRequest = System.Threading.EventWaitHandle.OpenExisting("eltaren_getword_request_event"))
                    {
                        waitRequest.Set();
                    }

                    // Command 0 gets no reply, so it returns without waiting on the response
                    // event.
                    if (command == 0)
                        return "";

                    //Wait for GetWordProxy to be done before proceeding.
                    using (var waitResponse = System.Threading.EventWaitHandle.OpenExisting("eltaren_getword_response_event"))
                    {
                        if (waitResponse.WaitOne(10000))
                        {
                            string result = "";
                            mutex.WaitOne();
                            // Reply layout, read from the first 4 MiB: int32 error code, then,
                            // when it is zero, an int32 length and that many UTF-8 bytes. A length
                            // of 0 leaves the result empty.
                            using (var accessor = mmf.CreateViewStream(0, 4 * 1024 * 1024))
                            using (var br = new BinaryReader(accessor))
                            {
                                int error = br.ReadInt32();
                                if (error == 0)
                                {
                                    int length = br.ReadInt32();
                                    if (length > 0)
                                    {
                                        result = Encoding.UTF8.GetString(br.ReadBytes(length));
                                    }
                                }
                            }
                            mutex.ReleaseMutex();
                            Logger.Instance.D("GetWordObject", "#" + result);
                            return result;
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Arguments go out as the JSON array [hWnd, x, y, w, h], for example [1234,10,20,300,40].
        /// The reply is read as an array of lines, each an array of objects with "word" and "rect"
        /// {x,y,w,h}. An empty reply gives an empty list.
        /// </summary>
        public List<StringWithLocation[]> GetRectStringLocationRemote(IntPtr hWnd, int x, int y, int w, int h)
        {
            var jsonArr = new JArray();
            jsonArr.Add((long)hWnd);
            jsonArr.Add(x);
            jsonArr.Add(y);
            jsonArr.Add(w);
            jsonArr.Add(h);
            string result = Invoke(1, JsonConvert.SerializeObject(jsonArr));
            var ret = new List<StringWithLocation[]>();
            if (!String.IsNullOrEmpty(result))
            {
                foreach (var lines in JArray.Parse(result))
                {
                    var _lines = new List<StringWithLocation>();
                    foreach (var word in (JArray)lines)
                    {
                        string text = (string)((JObject)word)["word"];
                        var rect = (JObject)((JObject)word)["rect"];
                        var r = new Rectangle((int)rect["x"], (int)rect["y"], (int)rect["w"], (int)rect["h"]);
                        _lines.Add(new StringWithLocation(text, r));
                    }
                    ret.Add(_lines.ToArray());
                }
            }
            return ret;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _isDisposed flag makes later calls do nothing. Shutdown is sent with bCreate false,
        /// so disposing never starts a helper just to stop it.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                if (_process != null)
                {
                    Invoke(0, "#", false);
                    _process.Dispose();
                    _process = null;
                }
            }
        }

        ~GetWordObject()
        {
            Dispose(false);
        }
    }
}
