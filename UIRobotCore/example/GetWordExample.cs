using System;
using System.Linq;
using UIRobotCore;

namespace GetWordExample
{
    /// <summary>
    /// Starts the GetWordProxy stand-in on a words file, asks GetWordObject for the words of a
    /// window rectangle and prints each line of words with their rectangles.
    /// usage: GetWordExample.exe words-file hwnd x y w h
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 6)
            {
                Console.Error.WriteLine("usage: GetWordExample.exe words-file hwnd x y w h");
                return 2;
            }
            GetWordProxy.Program.Start(args[0]);
            var n = args.Skip(2).Select(int.Parse).ToArray();
            foreach (var line in GetWordObject.Instance.GetRectStringLocationRemote(new IntPtr(long.Parse(args[1])), n[0], n[1], n[2], n[3]))
                Console.WriteLine(string.Join("  ", line.Select(w => w.Text + " " + w.Location)));
            return 0;
        }
    }
}
