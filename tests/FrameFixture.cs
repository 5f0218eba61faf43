using System;
using System.Collections.Concurrent;
using System.IO;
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
        public static readonly Application Current = Application.Current ?? new Application();

        /// <summary>
        /// Waits until the condition holds (checked on the dispatcher, after what is queued there).
        /// </summary>
        public static void WaitUntil(Func<bool> condition, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (DateTime.Now < end)
            {
                ManualResetEventSlim idle = new ManualResetEventSlim();
                bool holds = false;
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
        public readonly FrameData Data;
        public readonly CcspServer Server;
        public readonly IConnection Connection;
        public readonly FileServer Files;
        public const string Host = "127.0.0.1";

        public FrameFixture()
        {
            Application app = TestApp.Current;
            Data = FrameData.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "frame.json")));
            Server = new CcspServer(Data);
            Server.Start(0);
            Files = new FileServer(Path.Combine(Path.GetTempPath(), "frame-files-" + Guid.NewGuid().ToString("N")));
            Files.Start(4518, 4519);
            DeviceManager.CcspPort = Server.Port;
            Connection = (IConnection)Ask(DeviceManager.Instance, Host, RequestType.Connect);
        }

        /// <summary>
        /// Sends a request as the program does and returns the answer, which must arrive on the
        /// dispatcher.
        /// </summary>
        public static object Ask(IProtocalAdapter adapter, string uri, RequestType type, object arg1 = null, string command = null)
        {
            BlockingCollection<object> answers = new BlockingCollection<object>();
            adapter.Request(new RequestContext(new RequestArguments(uri, type, command, arg1, null), (args, response, token) =>
            {
                Assert.True(TestApp.Current.Dispatcher.CheckAccess());
                answers.Add(response ?? "null");
            }, new object()));
            Assert.True(answers.TryTake(out object answer, 10000), "no answer to " + type + " " + uri);
            return answer;
        }

        public static object Ask(string uri, RequestType type, object arg1 = null, string command = null)
        {
            return Ask(DeviceManager.Instance, uri, type, arg1, command);
        }

        public void Dispose()
        {
            Server.Stop();
            Files.Stop();
        }
    }

    [CollectionDefinition("Frame")]
    public class FrameCollection : ICollectionFixture<FrameFixture>
    {
    }
}
