/*
 * Runs each job of UIRobotWebBrowser against Node processes that play the browser extensions, with
 * test pages served over loopback HTTP. PageServer answers from a fixed table of pages. StandIn
 * starts extension.js for one browser and buffers its console lines so that a test can block until
 * a named event is printed. BrowsersFixture opens one server and one StandIn per browser for the
 * whole BrowserJobTests class, so the tests share the browser state and each one first returns to
 * page A. BrowserCreateTests instead lets Create launch the process and checks that Close ends it,
 * watching the port published in the temp-folder share file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using WebBrowserPlugin;
using Xunit;

namespace UIRobot.Tests
{
    /// <summary>Serves the test pages on a loopback port.</summary>
    public class PageServer : IDisposable
    {
        /// <summary>
        /// Path-to-body table; any path not in it is answered with status 404.
        /// </summary>
        static readonly Dictionary<string, string> Pages = new Dictionary<string, string>
        {
            ["/a.html"] = "<html><head><title>Page A</title></head><body><input id=\"user\" name=\"user\"></body></html>",
            ["/b.html"] = "<html><head><title>Page B</title></head><body><p class=\"msg\">hello</p></body></html>",
            ["/f.txt"] = "downloaded content",
        };

        /// <summary>
        /// Started in the constructor and stopped by Dispose, which also ends the serving thread.
        /// </summary>
        readonly HttpListener _listener = new HttpListener();
        public readonly string Root;

        public PageServer()
        {
            // Asks the system for a port that is free now; the server then listens on it under the
            // root URL.
            int port = FreePort();
            Root = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Root + "/");
            _listener.Start();
            new Thread(() =>
            {
                // One request is handled at a time, on a background thread, so the loop never
                // keeps the test host alive.
                while (_listener.IsListening)
                {
                    try
                    {
                        // Once Dispose stops the listener, this call throws; the catch below
                        // swallows it and the loop ends because IsListening is now false.
                        var context = _listener.GetContext();
                        string page;
                        // page stays null when the path is unknown, which selects both the 404
                        // status here and the "not found" body below.
                        context.Response.StatusCode = Pages.TryGetValue(context.Request.Url.AbsolutePath, out page) ? 200 : 404;
                        // The type follows the extension alone, so /b.html is served as HTML and
                        // /f.txt, or any unknown path, as plain text.
                        context.Response.ContentType = context.Request.Url.AbsolutePath.EndsWith(".html") ? "text/html" : "text/plain";
                        byte[] body = Encoding.UTF8.GetBytes(page ?? "not found");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system choose a free port; it is read back and then
            // released.
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    /// <summary>The browser-extension stand-in, started by hand as a user would.</summary>
    public class StandIn : IDisposable
    {
        /// <summary>
        /// Computed once, on first use of the class, by walking up from the test assembly's folder.
        /// </summary>
        public static readonly string Folder = FindFolder();
        readonly Process _process;
        /// <summary>
        /// Filled by the output event handler on another thread and drained by WaitFor.
        /// </summary>
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        public readonly string Browser;

        public StandIn(string browser, string url)
        {
            // Called before the process starts, as BrowserCreateTests also does.
            WebBrowserExample.Program.KeepRandomSourceToTheEnd();
            Browser = browser;
            // The browser name and start URL are passed as the two arguments of extension.js, run
            // from the found folder so the relative script name resolves.
            _process = Process.Start(new ProcessStartInfo("node", "extension.js " + browser + " " + url)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // A null Data marks the end of the output stream and is not queued.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            // The constructor returns only once the process reports its tab as active, or fails
            // the test after 15 seconds.
            WaitFor("tab 2 is active");
        }

        static string FindFolder()
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(StandIn).Assembly.Location));
            // Climbs one parent at a time; if no ancestor holds the folder, dir becomes null and
            // the next check throws.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "browser-extension")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", "browser-extension");
        }

        /// <summary>Waits for the stand-in to print a line holding the text.</summary>
        public void WaitFor(string text)
        {
            string line;
            // The 15-second deadline covers the whole wait, not each line.
            var until = DateTime.Now.AddSeconds(15);
            // Each take waits only for the time left, clamped to zero; at or after the deadline an
            // empty queue ends the loop. Lines that do not match are taken and dropped, so a later
            // WaitFor sees only lines printed after the match.
            while (_lines.TryTake(out line, until - DateTime.Now > TimeSpan.Zero ? until - DateTime.Now : TimeSpan.Zero))
                if (line.Contains(text))
                    return;
            Assert.Fail(Browser + " never printed: " + text);
        }

        public void Dispose()
        {
            // Removes this browser's share file before waiting for the process to end.
            File.Delete(Path.Combine(Path.GetTempPath(), "eltaren_" + Browser + "_port"));
            // The process gets up to 5 seconds to exit on its own before it is killed.
            if (!_process.WaitForExit(5000))
                _process.Kill();
        }
    }

    public class BrowsersFixture : IDisposable
    {
        public readonly PageServer Pages = new PageServer();
        public readonly Dictionary<string, StandIn> StandIns = new Dictionary<string, StandIn>();

        public BrowsersFixture()
        {
            // Both processes start on page A and each one blocks until it is ready, so the fixture
            // is complete before the first test runs.
            foreach (string browser in new[] { "chrome", "firefox" })
                StandIns[browser] = new StandIn(browser, Pages.Root + "/a.html");
        }

        public void Dispose()
        {
            // The processes are ended before the page server stops.
            foreach (var standIn in StandIns.Values)
                standIn.Dispose();
            Pages.Dispose();
        }
    }

    /// <summary>Each job of UIRobotWebBrowser, as the engine calls it, against the stand-in started by hand.</summary>
    [Collection("browser")]
    public class BrowserJobTests : IClassFixture<BrowsersFixture>
    {
        readonly BrowsersFixture _fixture;
        readonly UIRobotWebBrowser _browser = new UIRobotWebBrowser();
        /// <summary>
        /// A one-step element path: the first INPUT whose id is "user", which only page A holds.
        /// </summary>
        const string UserInput = "[{\"html\":{\"tagName\":\"INPUT\",\"attrMap\":{\"id\":\"user\"},\"index\":1}}]";
        /// <summary>
        /// A one-step element path: the first p element with class "msg", which only page B holds.
        /// </summary>
        const string Message = "[{\"html\":{\"tagName\":\"p\",\"attrMap\":{\"class\":\"msg\"},\"index\":1}}]";

        public BrowserJobTests(BrowsersFixture fixture)
        {
            _fixture = fixture;
        }

        string Url(string page) => _fixture.Pages.Root + "/" + page;

        /// <summary>Binds and opens page A, waiting for it.</summary>
        string OnPageA(string type)
        {
            // Binding the same type again yields the same handle, so every test in the class
            // drives the one browser the fixture started.
            string web = _browser.BindBrowser(type, 5000);
            // A null path means only the page load is awaited, which the return value 0 confirms.
            Assert.Equal(0, _browser.GoURL(web, Url("a.html"), true, null, 10000));
            return web;
        }

        [Theory, InlineData("chrome"), InlineData("firefox")]
        public void BindGivesAHandleTheOtherJobsTake(string type)
        {
            // An empty first argument together with the browser type is enough to bind.
            string web = _browser.Bind("", type, 5000);
            Assert.Equal(web, _browser.Bind("", type, 5000));
            Assert.True(_browser.IsRunning(web));
            // Changing the handle by one character makes it unknown, and the job throws instead of
            // returning.
            Assert.Equal("Unknown Exception", Assert.Throws<Exception>(() => _browser.GetTitle(web + "x")).Message);
        }

        [Theory, InlineData("chrome"), InlineData("firefox")]
        public void GoUrlWaitsForThePageAndItsElements(string type)
        {
            string web = OnPageA(type);
            Assert.Equal("Page A", _browser.GetTitle(web));
            Assert.Equal(Url("a.html"), _browser.GetURL(web));

            // The number returned is how many elements of the path were found in order.
            Assert.Equal(1, _browser.GoURL(web, Url("b.html"), true, Message, 10000));
            // On page A the message path is never found, so after 1500 ms the count is 0 rather
            // than an exception.
            Assert.Equal(0, _browser.GoURL(web, Url("a.html"), true, Message, 1500));
        }

        [Theory, InlineData("chrome"), InlineData("firefox")]
        public void GoUrlWithoutWaitingReturnsAtOnce(string type)
        {
            string web = OnPageA(type);
            // With wait set to false, 0 is returned even though a timeout of 10000 is given.
            Assert.Equal(0, _browser.GoURL(web, Url("b.html"), false, null, 10000));
            // The process's "loads" line confirms the navigation began before WaitPage is called.
            _fixture.StandIns[type].WaitFor("loads " + Url("b.html"));
            Assert.Equal(1, _browser.WaitPage(web, Message, 10000));
        }

        [Theory, InlineData("chrome"), InlineData("firefox")]
        public void WaitPageFindsOnlyElementsThePageHas(string type)
        {
            string web = OnPageA(type);
            // The input exists on page A: one element of the path is found.
            Assert.Equal(1, _browser.WaitPage(web, UserInput, 5000));
            // The message does not exist on page A, so the wait ends after 1000 ms with 0.
            Assert.Equal(0, _browser.WaitPage(web, Message, 1000));
        }

        [Theory, InlineData("chrome"), InlineData("firefox")]
        public void HistoryMovesBackAndForward(string type)
        {
            string web = OnPageA(type);
            // Waiting for the load here puts B in the history after A, so Back and Forward have
            // somewhere to go.
            _browser.GoURL(web, Url("b.html"), true, null, 10000);
            _browser.GoBack(web);
            Assert.Equal(1, _browser.WaitPage(web, UserInput, 5000));
            Assert.Equal("Page A", _browser.GetTitle(web));
            _browser.GoForward(web);
            Assert.Equal(1, _browser.WaitPage(web, Message, 5000));
            // Refresh is confirmed through the process's output rather than through a return
            // value.
            _browser.Refresh(web);
            _fixture.StandIns[type].WaitFor("loads " + Url("b.html"));
            // After Stop the tab still shows page B.
            _browser.Stop(web);
            Assert.Equal("Page B", _browser.GetTitle(web));
        }

        [Theory, InlineData("chrome"), InlineData("firefox")]
        public void GetHtmlGivesThePage(string type)
        {
            string web = OnPageA(type);
            // The markup comes back as the server sent it, attribute order included.
            Assert.Contains("<input id=\"user\" name=\"user\">", _browser.GetHTML(web));
        }

        [Theory, InlineData("chrome"), InlineData("firefox")]
        public void CookiesSetAreRead(string type)
        {
            string web = OnPageA(type);
            // The cookies are given as one JSON object of names and values.
            _browser.SetCookies(web, "{\"k\":\"v\",\"n\":2,\"t\":\"YQ==\"}");
            // GetCookies returns JSON holding at least the names that were set.
            var cookies = Newtonsoft.Json.Linq.JObject.Parse(_browser.GetCookies(web));
            Assert.Equal("v", (string)cookies["k"]);
            Assert.Equal("2", (string)cookies["n"]);
            Assert.Equal("YQ==", (string)cookies["t"]);
        }

        [Theory, InlineData("chrome"), InlineData("firefox")]
        public void ScrollSetIsRead(string type)
        {
            string web = OnPageA(type);
            // SetScroll and GetScroll use the same JSON shape with ScrollLeft and ScrollTop.
            _browser.SetScroll(web, "{\"ScrollLeft\":5,\"ScrollTop\":9}");
            var scroll = Newtonsoft.Json.Linq.JObject.Parse(_browser.GetScroll(web));
            Assert.Equal(5, (int)scroll["ScrollLeft"]);
            Assert.Equal(9, (int)scroll["ScrollTop"]);
        }

        [Theory, InlineData("chrome"), InlineData("firefox")]
        public void RunJsGivesTheResultOrTheScriptError(string type)
        {
            string web = OnPageA(type);
            // The script is a function expression whose return value becomes the result text.
            Assert.Equal("Page A!", _browser.RunJS(web, "function(){return document.title + '!'}", true));
            // A script that throws surfaces as an Exception with this fixed message, not the
            // script's own error text.
            Assert.Equal("Script Exception", Assert.Throws<Exception>(() => _browser.RunJS(web, "function(){throw new Error('bad')}", true)).Message);
        }

        [Theory, InlineData("chrome"), InlineData("firefox")]
        public void SwitchTabFindsTheTabByTitleOrUrl(string type)
        {
            string web = OnPageA(type);
            // SwitchTab matches either the tab's title or its URL, selected by the second
            // argument.
            Assert.True(_browser.SwitchTab(web, "title", "Page A"));
            Assert.True(_browser.SwitchTab(web, "url", Url("a.html")));
            // Confirms from the process's output that a tab was made active.
            _fixture.StandIns[type].WaitFor("is active");
            // A title that matches no tab throws instead of returning false.
            Assert.Throws<Exception>(() => _browser.SwitchTab(web, "title", "No such page"));
        }

        [Theory, InlineData("chrome"), InlineData("firefox")]
        public void TheWindowIsSizedHiddenAndShown(string type)
        {
            string web = OnPageA(type);
            var standIn = _fixture.StandIns[type];
            // The process reports each window change in its output, which the waits below check.
            _browser.SetSize(web, 800, 600, false);
            standIn.WaitFor("is 800x600");
            _browser.Hide(web);
            standIn.WaitFor("is minimized");
            _browser.Show(web);
            standIn.WaitFor("is normal");
        }

        /// <summary>
        /// Runs against chrome only.
        /// </summary>
        [Fact]
        public void DownloadWritesTheFile()
        {
            // A unique temp file name keeps runs from reading each other's downloads.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            string web = _browser.BindBrowser("chrome", 5000);
            // Given a file path, the content is written to exactly that file.
            _browser.Download(web, Url("f.txt"), file, true, 10000);
            Assert.Equal("downloaded content", File.ReadAllText(file));

            // Into a folder, the file takes the URL's last path segment, without its query.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            _browser.Download(web, Url("f.txt?v=2"), folder, true, 10000);
            // Exactly one file appears, named f.txt, so the "?v=2" query is not part of the name.
            Assert.Equal(new[] { "f.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }
    }

    /// <summary>Create launches the stand-in through its launcher, and Close ends it.</summary>
    [Collection("browser")]
    public class BrowserCreateTests : IClassFixture<PageServer>, IDisposable
    {
        /// <summary>
        /// Each class gets its own PageServer from xUnit, separate from the one BrowsersFixture
        /// holds.
        /// </summary>
        readonly PageServer _pages;

        public BrowserCreateTests(PageServer pages)
        {
            _pages = pages;
            WebBrowserExample.Program.KeepRandomSourceToTheEnd();
        }

        /// <summary>A launched browser that a failed test left running ends when its share goes.</summary>
        public void Dispose()
        {
            // Runs after every test, removing both share files whether or not the test passed.
            foreach (string type in new[] { "chrome", "firefox" })
                File.Delete(Path.Combine(Path.GetTempPath(), "eltaren_" + type + "_port"));
        }

        [Theory, InlineData("chrome"), InlineData("firefox")]
        public void CreateLaunchesTheBrowserOnTheUrlAndCloseEndsIt(string type)
        {
            var browser = new UIRobotWebBrowser();
            // JsonConvert.ToString quotes and escapes the path, so a folder with backslashes still
            // makes valid JSON.
            string option = "{\"sBrowserPath\":" + Newtonsoft.Json.JsonConvert.ToString(Path.Combine(StandIn.Folder, type)) + "}";
            // Create launches through the path given in the options and opens page B, allowing
            // 20000 ms.
            string web = browser.Create(type, _pages.Root + "/b.html", 20000, option);
            // An empty attrMap matches the first P whatever its attributes.
            Assert.Equal(1, browser.WaitPage(web, "[{\"html\":{\"tagName\":\"P\",\"attrMap\":{},\"index\":1}}]", 10000));
            Assert.Equal("Page B", browser.GetTitle(web));
            browser.Close(web);
            // The browser's share stops naming it with its last window, so another Create launches it anew.
            Assert.EndsWith("plugin is not active", Assert.Throws<Exception>(() => browser.IsRunning(web)).Message);
            // A second Create on the same type has to launch again, since the first Close ended
            // the browser.
            web = browser.Create(type, _pages.Root + "/b.html", 20000, option);
            Assert.Equal(1, browser.WaitPage(web, "[{\"html\":{\"tagName\":\"P\",\"attrMap\":{},\"index\":1}}]", 10000));

            // The share file holds the port as the first four bytes, read with BitConverter in the
            // same byte order in which WebBrowserRulesTests writes it.
            int port = BitConverter.ToInt32(File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "eltaren_" + type + "_port")), 0);
            browser.Close(web);
            // The last window closed, so the browser ends and its port refuses connections.
            var until = DateTime.Now.AddSeconds(10);
            // Polls every 200 ms for up to 10 seconds, since the process may take a moment to exit
            // after Close.
            while (DateTime.Now < until && Listens(port))
                Thread.Sleep(200);
            Assert.False(Listens(port));
        }

        static bool Listens(int port)
        {
            try
            {
                // Disposing the client closes the connection as soon as it is made.
                using (var client = new System.Net.Sockets.TcpClient())
                    client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                // A refused connection throws SocketException, which here means nothing listens on
                // the port.
                return false;
            }
        }
    }
}
