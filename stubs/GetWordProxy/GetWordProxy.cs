// Stand-in for GetWordProxy, the maker's Windows helper that captures the words shown in a
// window, which cannot be had. It speaks GetWordObject's protocol (named mutex, events and a
// 4 MiB memory map) and answers from a words file instead of the screen: one word a line,
// "window-handle x y w h word". On Windows the helper is the separate GetWordProxy.exe beside the
// host; Mono keeps named kernel objects inside one process, so Start serves on a thread of the
// calling process.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GetWordProxy
{
    public static class Program
    {
        private const int MapSize = 4 * 1024 * 1024;

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: GetWordProxy.exe words-file");
                Environment.Exit(2);
            }
            Start(args[0]).Join();
        }

        /// <summary>
        /// Creates the helper's kernel objects, signals ready to a waiting host, and serves until
        /// the host sends command 0.
        /// </summary>
        public static Thread Start(string wordsFile)
        {
            var mutex = new Mutex(false, "eltaren_getword_mutex");
            var request = new EventWaitHandle(false, EventResetMode.AutoReset, "eltaren_getword_request_event");
            var response = new EventWaitHandle(false, EventResetMode.AutoReset, "eltaren_getword_response_event");
            var map = MemoryMappedFile.CreateOrOpen("eltaren_getword_ipc", MapSize);
            EventWaitHandle ready;
            if (EventWaitHandle.TryOpenExisting("eltaren_getword_ready_event", out ready))
                ready.Set();
            var thread = new Thread(() =>
            {
                while (request.WaitOne())
                {
                    mutex.WaitOne();
                    int command;
                    string args;
                    using (var reader = new BinaryReader(map.CreateViewStream()))
                    {
                        command = reader.ReadInt32();
                        args = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                    }
                    mutex.ReleaseMutex();
                    if (command == 0)
                        break;
                    int error = 0;
                    string reply = "";
                    try
                    {
                        reply = Answer(File.ReadAllLines(wordsFile), JArray.Parse(args));
                    }
                    catch (Exception e)
                    {
                        error = 1;
                        Console.Error.WriteLine("GetWordProxy: " + e.Message);
                    }
                    mutex.WaitOne();
                    using (var writer = new BinaryWriter(map.CreateViewStream()))
                    {
                        var bytes = Encoding.UTF8.GetBytes(reply);
                        writer.Write(error);
                        writer.Write(bytes.Length);
                        writer.Write(bytes);
                    }
                    mutex.ReleaseMutex();
                    response.Set();
                }
                map.Dispose();
                mutex.Dispose();
                request.Dispose();
                response.Dispose();
            });
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        /// <summary>
        /// The words of window hWnd lying wholly in the rectangle of [hWnd, x, y, w, h], as lines
        /// of equal y from top to bottom, each from left to right; "" when there is none.
        /// </summary>
        private static string Answer(string[] wordLines, JArray request)
        {
            long hWnd = (long)request[0];
            int x = (int)request[1], y = (int)request[2], w = (int)request[3], h = (int)request[4];
            var words = new List<JObject>();
            foreach (string line in wordLines)
            {
                string[] f = line.Trim().Split(new[] { ' ', '\t' }, 6, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 6 || long.Parse(f[0]) != hWnd)
                    continue;
                int wx = int.Parse(f[1]), wy = int.Parse(f[2]), ww = int.Parse(f[3]), wh = int.Parse(f[4]);
                if (wx >= x && wy >= y && wx + ww <= x + w && wy + wh <= y + h)
                    words.Add(new JObject { ["word"] = f[5], ["rect"] = new JObject { ["x"] = wx, ["y"] = wy, ["w"] = ww, ["h"] = wh } });
            }
            if (words.Count == 0)
                return "";
            var lines = words.GroupBy(o => (int)o["rect"]["y"]).OrderBy(g => g.Key)
                .Select(g => new JArray(g.OrderBy(o => (int)o["rect"]["x"])));
            return new JArray(lines).ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
