using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using ServerPlugins;
using WebSocketSharp;
using Xunit;

namespace UIRobot.Tests
{
    /// <summary>
    /// DeputyServer started as DeputyServerHost starts it, in a working folder with a support
    /// folder of plug-in modules and a lang folder.
    /// </summary>
    public class DeputyServerFixture : IDisposable
    {
        public readonly int Port;

        public DeputyServerFixture()
        {
            string dir = Path.Combine(Path.GetTempPath(), "deputy-" + Guid.NewGuid().ToString("N"));
            string module = typeof(SampleModule.SampleSupport).Assembly.Location;
            AddModule(dir, "sample", "{\"mod_filename\":\"SampleModule.dll\",\"key_classes\":[\"Sample*\"],\"process_filter\":\"sample.exe\",\"selector_field\":\"ctrl\",\"mod_lang\":\"dotnet\",\"on_off\":1}", module);
            AddModule(dir, "off", "{\"mod_filename\":\"SampleModule.dll\",\"key_classes\":[],\"process_filter\":\"off.exe\",\"selector_field\":\"ctrl\",\"mod_lang\":\"dotnet\",\"on_off\":0}", module);
            AddModule(dir, "nokey", "{\"mod_filename\":\"SampleModule.dll\",\"key_classes\":[],\"process_filter\":\"nokey.exe\",\"mod_lang\":\"dotnet\",\"on_off\":1}", module);
            Directory.CreateDirectory(Path.Combine(dir, "lang", "en"));
            Environment.CurrentDirectory = dir;
            Port = Start();
        }

        // DeputyServer reads the support folder when its type is set up, which the runtime may do
        // as soon as a method naming it is compiled: so only after the working folder is set.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static int Start()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
#pragma warning disable 618
            Assert.True(DeputyServer.Instance.OnStart(AppDomain.GetCurrentThreadId(), port, 100));
#pragma warning restore 618
            return port;
        }

        static void AddModule(string dir, string name, string config, string module)
        {
            string d = Path.Combine(dir, "support", name);
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, "config.json"), config);
            File.Copy(module, Path.Combine(d, "SampleModule.dll"));
        }

        public void Dispose()
        {
            DeputyServer.Instance.OnStop();
            // Its finalizer writes to a console that the runner has closed by then.
            GC.SuppressFinalize(DeputyServer.Instance);
        }
    }

    public class DeputyServerTests : IClassFixture<DeputyServerFixture>, IDisposable
    {
        readonly WebSocket _client;
        readonly BlockingCollection<JObject> _replies = new BlockingCollection<JObject>();

        public DeputyServerTests(DeputyServerFixture fixture)
        {
            _client = new WebSocket("ws://127.0.0.1:" + fixture.Port + "/Recorder");
            _client.OnMessage += (s, e) => _replies.Add(JObject.Parse(e.Data));
            _client.Connect();
        }

        public void Dispose()
        {
            _client.Close();
            DeputyServer.Instance.OnRecordEnd();
        }

        JObject Ask(string request)
        {
            _client.Send(request);
            return Reply();
        }

        JObject Reply()
        {
            JObject reply;
            Assert.True(_replies.TryTake(out reply, 10000), "no reply");
            return reply;
        }

        [Fact]
        public void ProcessIdAnswersWithThisProcess()
        {
            var reply = Ask("{\"Method\":\"ProcessId\",\"ReqId\":7}");
            Assert.Equal(7, (int)reply["ReqId"]);
            Assert.Equal(0, (int)reply["Status"]);
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, (int)reply["PID"]);
        }

        [Fact]
        public void LanguageWithoutItsFolderFails()
        {
            var reply = Ask("{\"Method\":\"Language\",\"ReqId\":8,\"Param\":[\"xx\"]}");
            Assert.Equal("lang", (string)reply["Action"]);
            Assert.Equal(1, (int)reply["Status"]);
        }

        [Fact]
        public void BadRequestsGetTheErrorReply()
        {
            var reply = Ask("not json");
            Assert.Equal(65535, (int)reply["ReqId"]);
            Assert.Equal("error", (string)reply["Action"]);

            // So does a scrape request without its arguments, which fails on the worker thread.
            reply = Ask("{\"Method\":\"GetHtmlTableInfo\",\"ReqId\":10}");
            Assert.Equal("error", (string)reply["Action"]);

            // A recording request while one runs is refused as busy.
            DeputyServer.Instance.OnRecordBegin();
            reply = Ask("{\"Method\":\"AutoRecord\",\"ReqId\":9}");
            Assert.Equal("error", (string)reply["Action"]);
            Assert.Empty(DeputyServer.Instance._msgq);
        }

        [Fact]
        public void EscEndsTheQueuedRequestWithTheExitReply()
        {
            _client.Send("{\"Method\":\"StepRecordWindow\",\"ReqId\":11}");
            // Here the start message cannot reach a host thread, which the client hears as an
            // error; the request stays queued.
            Assert.Equal("error", (string)Reply()["Action"]);
            Assert.Single(DeputyServer.Instance._msgq);

            // The reply goes out before the stop message to the host thread, which fails here.
            Assert.IsType<EntryPointNotFoundException>(Record.Exception(() => DeputyServer.Instance.OnKey(27)));
            var reply = Reply();
            Assert.Equal(11, (int)reply["ReqId"]);
            Assert.Equal("StepRecordWindow", (string)reply["Method"]);
            Assert.Equal("exit", (string)reply["Action"]);
            Assert.Equal(0, (int)reply["Status"]);
        }

        [Fact]
        public void OnlyCompleteSwitchedOnModulesAreLoaded()
        {
            var modules = (List<PluginModule>)typeof(DeputyServer).GetField("_pluginModules", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var module = Assert.Single(modules);
            Assert.Equal("sample.exe", module.ProcessFilter);
            Assert.Equal(new[] { "Sample*" }, module.KeyClasses);
            Assert.Equal("{\"x\":3,\"y\":4,\"width\":10,\"height\":5}", module.ElementRectFromPoint(IntPtr.Zero, 3, 4));
        }
    }
}
