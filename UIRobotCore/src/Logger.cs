using System;
using System.Runtime.CompilerServices;

namespace UIRobotCore
{
    /// <summary>
    /// The parts' one logger: each entry is a line on standard error with the time, the level
    /// (D debug, E error), the tag and, for errors, the caller's file and line.
    /// </summary>
    public class Logger
    {
        public static Logger Instance { get; } = new Logger();

        private readonly object _lock = new object();

        private Logger() { }

        public void D(string tag, string msg)
        {
            Write("D", tag, msg);
        }

        public void E(string tag, string msg, [CallerLineNumber] int line = 0, [CallerFilePath] string file = "")
        {
            Write("E", tag, msg + " (" + file + ":" + line + ")");
        }

        private void Write(string level, string tag, string msg)
        {
            lock (_lock)
            {
                Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + "/" + tag + ": " + msg);
            }
        }
    }
}
