using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace WebBrowserPlugin
{
    /// <summary>Sends each log message as one UDP datagram to a log listener on this machine.</summary>
    static class UdpLog
    {
        /// <summary>The loopback port the log listener receives on.</summary>
        public const int Port = 9527;

        private static readonly UdpClient client = new UdpClient();

        /// <summary>Never throws: a message that cannot be sent is dropped.</summary>
        public static void log(string msg)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(msg ?? "");
                lock (client)
                    client.Send(bytes, bytes.Length, "127.0.0.1", Port);
            }
            catch (Exception)
            {
            }
        }
    }

    static class RegistryHelp
    {
        /// <summary>Reads a registry value; false when the key or the value is missing or unreadable.</summary>
        public static bool GetRegQueryValue(RegistryKey root, string subKey, string valueName, ref object value)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(subKey))
                {
                    if (key == null)
                        return false;
                    value = key.GetValue(valueName);
                    return value != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>One element entry of an element path (sElement), as JSON.</summary>
    class UiElementParser
    {
        private readonly JObject element;

        public UiElementParser(string element)
        {
            this.element = JObject.Parse(element);
        }

        /// <summary>The page part of the element: tagName, attrMap and index; null without one.</summary>
        public JToken GetHtmlToken()
        {
            return element["html"] as JObject;
        }
    }

    /// <summary>
    /// A port that the browser side publishes in a named share: a memory map over the file of
    /// that name in the temp folder, holding the port as a 32-bit integer. 0 while none is
    /// published.
    /// </summary>
    class NamedSharePort
    {
        private readonly string path;

        protected NamedSharePort(string name)
        {
            path = Path.Combine(Path.GetTempPath(), name);
        }

        public int Port
        {
            get
            {
                try
                {
                    using (var share = MemoryMappedFile.CreateFromFile(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), null, 4, MemoryMappedFileAccess.Read, HandleInheritability.None, false))
                    using (var view = share.CreateViewAccessor(0, 4, MemoryMappedFileAccess.Read))
                        return view.ReadInt32(0);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
    }

    /// <summary>The port of the Chrome extension's host.</summary>
    class NamedShareChromePort : NamedSharePort
    {
        public static NamedShareChromePort Instance { get; } = new NamedShareChromePort();

        private NamedShareChromePort() : base("eltaren_chrome_port") { }
    }

    /// <summary>The port of the Firefox extension's host.</summary>
    class NamedShareFirefoxPort : NamedSharePort
    {
        public static NamedShareFirefoxPort Instance { get; } = new NamedShareFirefoxPort();

        private NamedShareFirefoxPort() : base("eltaren_firefox_port") { }
    }

    /// <summary>MSHTML IHTMLScreen3 (IE8 and later); its DPI members are read by name.</summary>
    [ComImport, Guid("305104A1-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    interface IHTMLScreen3
    {
    }
}
