using System.IO;

namespace WebBrowser.Properties
{
    /// <summary>The plug-in's resources, embedded from the Properties folder.</summary>
    internal static class Resources
    {
        /// <summary>Script statements that give a function JSON.stringify where the page lacks it.</summary>
        internal static string json_support { get; } = Load("json_support.js");

        private static string Load(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("WebBrowser.Properties." + name))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
