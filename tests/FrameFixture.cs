using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using DeviceStandIn;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The one application of the test process, with its dispatcher.
    /// </summary>
    public static class TestApp
    {
        /// <summary>
        /// WPF allows one Application per AppDomain, so an existing one is reused; the static field
        /// is set once for the whole test process.
        /// </summary>
        public static readonly Application Current = Application.Current ?? new Application();

        /// <summary>
        /// Waits until the condition holds (checked on the dispatcher, after what is queued there).
        /// </summary>
        public static void WaitUntil(Func<bool> condition, string what)
        {
            // A 10 s deadline, with a 50 ms pause between polls.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (DateTime.Now < end)
            {
                ManualResetEventSlim idle = new ManualResetEventSlim();
                bool holds = false;
                // Running the condition on the dispatcher means it sees what callbacks queued
                // before it have done; the wait for it is bounded at 5 s.
                Current.Dispatcher.BeginInvoke(() => { holds = condition(); idle.Set(); });
                idle.Wait(5000);
                if (holds)
                {
                    return;
                }
                Thread.Sleep(50);
            }
            Assert.Fail("timed out waiting until " + what);
        }
    }

    /// <summary>
    /// A frame stand-in started in-process, the program's DeviceManager connected to it.
    /// </summary>
    public class FrameFixture : IDisposable
    {
        /// <summary>
        /// Passed to the CCSP server; SetState writes to it under a lock on itself.
        /// </summary>
        public readonly FrameData Data;
        public readonly CcspServer Server;
        public readonly IConnection Connection;
        public readonly FileServer Files;
        public readonly WebServer Web;
        public readonly string WebFolder = Path.Combine(Path.GetTempPath(), "frame-web-" + Guid.NewGuid().ToString("N"));
        public readonly int WebPort;
        public const string Host = "127.0.0.1";

        public FrameFixture()
        {
            Application app = TestApp.Current;
            Data = FrameData.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "frame.json")));
            Server = new CcspServer(Data);
            // Port 0 lets the OS choose; Server.Port hands the chosen one to DeviceManager below.
            Server.Start(0);
            Files = new FileServer(Path.Combine(Path.GetTempPath(), "frame-files-" + Guid.NewGuid().ToString("N")));
            // Fixed ports 4518 and 4519; the transfer tests open kept connections to 4518.
            Files.Start(4518, 4519);
            WebPort = FreePort();
            Web = new WebServer(WebFolder);
            Web.Start(WebPort);
            // Rewrites every 8080 in the DEVFEATURE_INFO entries of object 1.1.1 to the web port
            // chosen above, so a feature text holding :8080 now carries that port.
            byte[][] features = (byte[][])Data.Objects["1.1.1"][FrameData.Codes["DEVFEATURE_INFO"]];
            Data.Objects["1.1.1"][FrameData.Codes["DEVFEATURE_INFO"]] = features.Select(f => FrameData.Bytes(Encoding.UTF8.GetString(f).Replace("8080", WebPort.ToString()))).ToArray();
            // CcspPort and the feature patch are in place before the Connect request, whose answer
            // is kept as the fixture's connection.
            DeviceManager.CcspPort = Server.Port;
            Connection = (IConnection)Ask(DeviceManager.Instance, Host, RequestType.Connect);
        }

        /// <summary>
        /// Sends a request as the program does and returns the answer, which must arrive on the
        /// dispatcher.
        /// </summary>
        public static int FreePort()
        {
            // Binding port 0 on loopback makes the OS pick a free port; the listener stops at once
            // so the web server can take it.
            System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static object Ask(IProtocalAdapter adapter, string uri, RequestType type, object arg1 = null, string command = null)
        {
            BlockingCollection<object> answers = new BlockingCollection<object>();
            // The callback must run on the dispatcher; a null response is stored as the string
            // "null", and each request gets a fresh token object.
            adapter.Request(new RequestContext(new RequestArguments(uri, type, command, arg1, null), (args, response, token) =>
            {
                Assert.True(TestApp.Current.Dispatcher.CheckAccess());
                answers.Add(response ?? "null");
            }, new object()));
            // Waits up to 10 s and returns only the first answer.
            Assert.True(answers.TryTake(out object answer, 10000), "no answer to " + type + " " + uri);
            return answer;
        }

        public static object Ask(string uri, RequestType type, object arg1 = null, string command = null)
        {
            return Ask(DeviceManager.Instance, uri, type, arg1, command);
        }

        /// <summary>
        /// Sets a device's state in the frame's data and notifies the program of it.
        /// </summary>
        public void SetState(string oid, int state)
        {
            // The write happens under a lock on Data, and the DEVSTATE notification for that
            // object follows after the lock is released.
            lock (Data)
            {
                Data.Objects[oid][FrameData.Codes["DEVSTATE"]] = state;
            }
            Server.Notify(oid, FrameData.Codes["DEVSTATE"]);
        }

        public void Dispose()
        {
            Server.Stop();
            Files.Stop();
            Web.Stop();
        }
    }

    /// <summary>
    /// xUnit creates one FrameFixture for all classes in this collection, disposes of it after the
    /// last, and does not run those classes in parallel.
    /// </summary>
    [CollectionDefinition("Frame")]
    public class FrameCollection : ICollectionFixture<FrameFixture>
    {
    }
}
