/*
 * Checks that GetWordObject reads the words inside a window rectangle from the process
 * GetWordProxy.Program.Start sets up over a word file, and returns them grouped into lines by
 * vertical position, each word keeping its own rectangle.
 */
using System;
using System.IO;
using System.Linq;
using UIRobotCore;
using Xunit;

namespace UIRobot.Tests
{
    public class GetWordObjectTests
    {
        static GetWordObjectTests()
        {
            // Each line holds a window handle, x, y, width, height and the word, as the rectangle
            // check below confirms.
            string words = Path.Combine(Path.GetTempPath(), "uirobot-test-words.txt");
            File.WriteAllLines(words, new[]
            {
                "7001 10 10 40 12 Hello",
                "7001 60 10 50 12 world",
                "7001 10 30 30 12 second",
                "7001 300 30 40 12 outside",
                "7002 10 10 40 12 elsewhere",
            });
            // Runs once, before any test in the class uses GetWordObject.
            GetWordProxy.Program.Start(words);
        }

        [Fact]
        public void WordsInsideTheRectangleComeInLinesByY()
        {
            // Within (0,0,200,100) of window 7001: "outside" at x=300 is left out, "elsewhere"
            // belongs to window 7002, and y=10 and y=30 form two lines.
            var lines = GetWordObject.Instance.GetRectStringLocationRemote(new IntPtr(7001), 0, 0, 200, 100);
            Assert.Equal(new[] { "Hello world", "second" }, lines.Select(l => string.Join(" ", l.Select(w => w.Text))));
            Assert.Equal(new System.Drawing.Rectangle(60, 10, 50, 12), lines[0][1].Location);
        }

        [Fact]
        public void NoWordInTheRectangleGivesAnEmptyList()
        {
            Assert.Empty(GetWordObject.Instance.GetRectStringLocationRemote(new IntPtr(7001), 500, 500, 10, 10));
        }
    }
}
