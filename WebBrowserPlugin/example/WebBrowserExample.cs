using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using WebBrowserPlugin;

namespace WebBrowserExample
{
    /// <summary>
    /// The engine's part: creates UIRobotWebBrowser and, for each line on standard input, calls
    /// the named method with the arguments on the line and prints the return value or the
    /// exception's message. Arguments are separated by spaces; one holding spaces is put in
    /// double quotes, and a missing trailing option stays null.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            KeepRandomSourceToTheEnd();
            var browser = new UIRobotWebBrowser();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = Regex.Matches(line, "\"((?:[^\"\\\\]|\\\\.)*)\"|\\S+").Cast<Match>()
                    .Select(m => m.Groups[1].Success ? Regex.Unescape(m.Groups[1].Value) : m.Value).ToArray();
                if (words.Length == 0)
                    continue;
                MethodInfo method = typeof(UIRobotWebBrowser).GetMethods()
                    .FirstOrDefault(m => m.Name == words[0] && m.GetParameters().Count(p => !p.IsOptional) <= words.Length - 1 && m.GetParameters().Length >= words.Length - 1);
                if (method == null)
                {
                    Console.WriteLine("no method " + words[0] + " with " + (words.Length - 1) + " arguments");
                    continue;
                }
                var parameters = method.GetParameters();
                var values = parameters.Select((p, i) => i + 1 < words.Length ? Convert.ChangeType(words[i + 1], p.ParameterType) : p.DefaultValue).ToArray();
                try
                {
                    object result = method.Invoke(browser, values);
                    Console.WriteLine(method.ReturnType == typeof(void) ? "ok" : result ?? "null");
                }
                catch (TargetInvocationException e)
                {
                    Console.WriteLine("error: " + e.InnerException.Message);
                }
            }
            // At exit Mono may close the console's streams before the browser clients' finalizers
            // log as they close their sockets: what is written once the input has ended goes nowhere.
            Console.Out.Flush();
            Console.SetOut(TextWriter.Null);
            Console.SetError(TextWriter.Null);
        }

        /// <summary>
        /// At exit Mono finalizes objects in any order, and its random source, unlike the
        /// Windows one, may go before the browser clients, whose finalizers close their sockets
        /// with it: so it is kept to the end.
        /// </summary>
        public static void KeepRandomSourceToTheEnd()
        {
            GC.SuppressFinalize(typeof(WebSocketSharp.WebSocket).GetField("RandomNumber", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }
    }
}
