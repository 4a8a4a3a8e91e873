using System;

namespace ServerPlugins
{
    /// <summary>
    /// Does the native recorder host's part: starts DeputyServer on the port given on the command
    /// line, then reads host events from standard input, one a line, calls the matching
    /// DeputyServer member and prints what it returns. The server stops when input ends.
    /// </summary>
    public static class DeputyServerHost
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: DeputyServerHost.exe port");
                return 2;
            }
#pragma warning disable 618 // the host posts to the native id of its thread
            if (!DeputyServer.Instance.OnStart(AppDomain.GetCurrentThreadId(), port, 100))
#pragma warning restore 618
                return 1;
            Console.WriteLine("serving ws://127.0.0.1:" + port + "/Recorder");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0)
                    continue;
                try
                {
                    Console.WriteLine(Dispatch(w));
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            DeputyServer.Instance.OnStop();
            // At exit Mono may close the console's streams before DeputyServer's finalizer logs:
            // what is written once the input has ended goes nowhere.
            Console.Out.Flush();
            Console.SetOut(System.IO.TextWriter.Null);
            Console.SetError(System.IO.TextWriter.Null);
            return 0;
        }

        private static string Dispatch(string[] w)
        {
            var server = DeputyServer.Instance;
            Func<int, int> n = i => int.Parse(w[i]);
            switch (w[0])
            {
                case "begin": server.OnRecordBegin(); return "ok";
                case "end": server.OnRecordEnd(); return "ok";
                case "click":
                    server.OnClick(n(1), n(2), w.Length > 4 ? n(3) : n(1), w.Length > 4 ? n(4) : n(2));
                    return "ok";
                case "rclick": server.OnRightClick(n(1), n(2)); return "ok";
                case "key": server.OnKey(n(1)); return "ok";
                case "enter-ie": server.OnEnterIE(new IntPtr(long.Parse(w[1]))); return "ok";
                case "leave-ie": server.OnLeaveIE(); return "ok";
                case "enter-plugin": server.OnEnterSupportModules(new IntPtr(long.Parse(w[1]))); return "ok";
                case "leave-plugin": server.OnLeaveSupportModules(w.Length > 1 ? w[1] : ""); return "ok";
                case "highlight":
                    int left = 0, top = 0, width = 0, height = 0;
                    bool found = w[1] == "ie" ? server.GetIEHighLightRect(n(2), n(3), ref left, ref top, ref width, ref height)
                        : w[1] == "plugin" ? server.GetPluginHighLightRect(n(2), n(3), ref left, ref top, ref width, ref height)
                        : server.GetDesktopHighLightRect(n(2), n(3), ref left, ref top, ref width, ref height);
                    return found + " " + left + " " + top + " " + width + " " + height;
                default:
                    return "unknown event: " + w[0];
            }
        }
    }
}
