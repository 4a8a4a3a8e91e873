/*
 * Defines the "browser" test collection and checks UIRobotWebBrowser's argument rules when no
 * browser answers. The constructor writes both share files with a port nothing listens on, so
 * every call fails in a known way, and Dispose resets the static stop flag for the next test.
 * IECssSelectorTests builds a small element tree to check the selector GetCssSelector writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using WebBrowserPlugin;
using Xunit;

namespace UIRobot.Tests
{
    /// <summary>Runs alone: the tests publish browser ports and set the host's stop flag.</summary>
    [CollectionDefinition("browser", DisableParallelization = true)]
    public class BrowserCollection { }

    /// <summary>UIRobotWebBrowser's rules, as the engine calls it, with no browser listening.</summary>
    [Collection("browser")]
    public class WebBrowserRulesTests : IDisposable
    {
        readonly UIRobotWebBrowser _browser = new UIRobotWebBrowser();

        public WebBrowserRulesTests()
        {
            // Both shares name a port on which nothing listens.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The port is stored as its four BitConverter bytes, one file per browser type.
            foreach (string share in new[] { "eltaren_chrome_port", "eltaren_firefox_port" })
                File.WriteAllBytes(Path.Combine(Path.GetTempPath(), share), BitConverter.GetBytes(port));
        }

        public void Dispose()
        {
            // The stop flag is static, so leaving it set would end the delays in later tests.
            NativeMethods.StopRequested = false;
        }

        [Fact]
        public void UnsupportedTypesAndUnknownHandlesFailUnlessToldToContinue()
        {
            // Any type other than chrome or firefox fails with this fixed message.
            Assert.Equal("Unsupported parameter", Assert.Throws<Exception>(() => _browser.Bind("", "opera", 100)).Message);
            Assert.Equal("Unknown Exception", Assert.Throws<Exception>(() => _browser.GetTitle("no-such-handle")).Message);
            // A call that returns nothing passes over an unknown handle.
            _browser.Close("no-such-handle");

            // With bContinueOnError, the same failures return null instead of throwing.
            const string goOn = "{\"bContinueOnError\":true}";
            Assert.Null(_browser.Bind("", "opera", 100, goOn));
            Assert.Null(_browser.GetTitle("no-such-handle", goOn));
        }

        [Fact]
        public void ANegativeDelayFailsEvenWhenToldToContinue()
        {
            // A negative iDelayAfter fails the call even though bContinueOnError is set.
            var e = Assert.Throws<Exception>(() => _browser.GetURL("no-such-handle", "{\"bContinueOnError\":true,\"iDelayAfter\":-1}"));
            Assert.Equal("Delay Time is minus", e.Message);
        }

        [Fact]
        public void APluginThatDoesNotListenIsNotActive()
        {
            // The type is matched without regard to case, and the message gives the browser name
            // capitalized.
            Assert.Equal("Chrome plugin is not active", Assert.Throws<Exception>(() => _browser.Bind("", "Chrome", 100)).Message);
            Assert.Equal("Firefox plugin is not active", Assert.Throws<Exception>(() => _browser.BindBrowser("FIREFOX", 100)).Message);
        }

        [Fact]
        public void TheDelayComesBeforeTheCallAndAStopEndsIt()
        {
            var watch = Stopwatch.StartNew();
            // The 600 ms wait happens before the call fails on the silent port and returns null.
            Assert.Null(_browser.Bind("", "chrome", 100, "{\"bContinueOnError\":true,\"iDelayBefore\":600}"));
            Assert.InRange(watch.ElapsedMilliseconds, 600, 5000);

            // With the stop flag set, a 20000 ms delay ends within 2 seconds.
            NativeMethods.StopRequested = true;
            watch.Restart();
            Assert.Null(_browser.Bind("", "chrome", 100, "{\"bContinueOnError\":true,\"iDelayBefore\":20000}"));
            Assert.InRange(watch.ElapsedMilliseconds, 0, 2000);
        }
    }

    /// <summary>The selector IE's frame records carry, on the path that IE 8 and earlier take.</summary>
    public class IECssSelectorTests
    {
        /// <summary>
        /// Serves as both the element and its own children collection: children returns this, so
        /// length and item read the child list.
        /// </summary>
        class Element : mshtml.IHTMLElement, mshtml.IHTMLElementCollection
        {
            readonly List<Element> _children = new List<Element>();
            readonly Element _parent;

            public Element(string tag, Element parent, string id = "", string classes = "")
            {
                tagName = tag;
                _parent = parent;
                this.id = id;
                className = classes;
                // A child is appended to its parent's list when built, so sibling order is the
                // order of construction.
                parent?._children.Add(this);
            }

            public string tagName { get; }
            public string id { get; set; }
            public string className { get; }
            public mshtml.IHTMLElement parentElement => _parent;
            public dynamic children => this;
            public int length => _children.Count;
            /// <summary>
            /// The name argument is taken as the child's index.
            /// </summary>
            public dynamic item(object name = null, object index = null) => _children[(int)name];
            public dynamic getAttribute(string strAttributeName, int lFlags = 0) => null;
            public void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1) { }
            public mshtml.IHTMLStyle style => null;
            public int sourceIndex => 0;
            public string innerText => "";
            public string outerHTML => "";
            public object document => null;
            public dynamic tags(object tagName) => null;
            public IEnumerator GetEnumerator() => _children.GetEnumerator();
        }

        [Fact]
        public void TheFirstChildKeepsItsOwnTagAndTheElementItsIdAndClasses()
        {
            var html = new Element("HTML", null);
            new Element("HEAD", html);
            var body = new Element("BODY", html);
            new Element("P", body);
            new Element("SPAN", body);
            var target = new Element("DIV", body, "x", "a b");

            string selector = null;
            HtmlElementHelper.GetCssSelector(target, ref selector);
            // The root is its tag alone; every other level lists its earlier siblings, the first
            // marked :first-child, joined by "+". BODY is HTML's second child, DIV is BODY's
            // third, and the class "a b" gives ".a.b".
            Assert.Equal("HTML > HEAD:first-child+BODY > P:first-child+SPAN+DIV#x.a.b", selector);
        }
    }
}
