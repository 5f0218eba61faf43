using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Messaging;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Plays the log server: listens as LogServer and keeps what arrives.
    /// </summary>
    public class LogServerFixture : IDisposable
    {
        public readonly BlockingCollection<string[]> Messages = new BlockingCollection<string[]>();
        /// <summary>
        /// Listens under the name the log client sends to.
        /// </summary>
        private readonly LocalMessageReceiver _receiver = new LocalMessageReceiver(LogDictionary.ServerName);
        public string ClientId;

        public LogServerFixture()
        {
            _ = TestApp.Current; // the program's application, whose dispatcher the adapters use
            // At most five fields, so any | inside the text stays in field 4; the tests read field
            // 0 as client id, 2 as address, 3 as category and 4 as text.
            _receiver.MessageReceived += (s, e) => Messages.Add(e.Message.Split('|', 5));
            _receiver.Listen();
            Log.Initialize("http://127.0.0.1/", "127.0.0.1");
            // Initialize sends a first message whose field 0 is the id used to reach the client.
            ClientId = Next()[0];
        }

        public string[] Next()
        {
            // Waits up to 5 s for the next message.
            Assert.True(Messages.TryTake(out string[] message, 5000), "no message reached the log server");
            return message;
        }

        public void SendCommand(string command)
        {
            // Commands go to the client's receiver, named from the client name and its id.
            LocalMessageSender sender = new LocalMessageSender(LogDictionary.ClientName + ClientId);
            ManualResetEventSlim done = new ManualResetEventSlim();
            // The send must complete without error within 5 s.
            sender.SendCompleted += (s, e) => { Assert.Null(e.Error); done.Set(); };
            sender.SendAsync(command);
            Assert.True(done.Wait(5000));
        }

        public void Dispose()
        {
            _receiver.Dispose();
        }
    }

    public class LogTests : IClassFixture<LogServerFixture>
    {
        private readonly LogServerFixture _server;

        public LogTests(LogServerFixture server)
        {
            _server = server;
            // xUnit builds a new instance for each test, so each starts with logging on and the
            // widest filter, whatever the last test left.
            Log.OnReceiveCommand(LogDictionary.Command.Start);
            Log.OnReceiveCommand(LogDictionary.Command.Filter + "@" + uint.MaxValue);
        }

        [Fact]
        public void WriteReachesTheServerOnlyWhenEnabledAndTheCategoryPasses()
        {
            Log.Write(LogDictionary.Category.FlexShell, "test a");
            // Filter@32 drops the FlexShell line b and passes the LogonShell line c; Stop then
            // drops d and Start lets e through.
            Log.OnReceiveCommand("Filter@32");
            Log.Write(LogDictionary.Category.FlexShell, "test b");
            Log.Write(LogDictionary.Category.LogonShell, "test c");
            Log.OnReceiveCommand("Stop");
            Log.Write(LogDictionary.Category.LogonShell, "test d");
            Log.OnReceiveCommand("Start");
            Log.Write(LogDictionary.Category.LogonShell, "test e");

            // Other parts of the process log too: only this test's lines count.
            List<string[]> lines = new List<string[]>();
            // Ends once test e has arrived; if it never does, Next fails after 5 s.
            while (lines.Count == 0 || lines[lines.Count - 1][4] != "test e")
            {
                string[] line = _server.Next();
                if (line[4].StartsWith("test "))
                {
                    lines.Add(line);
                }
            }
            // Field 1 is left unchecked.
            Assert.Equal(new[] { _server.ClientId, "127.0.0.1", "FlexShell", "test a" }, new[] { lines[0][0], lines[0][2], lines[0][3], lines[0][4] });
            Assert.Equal(new[] { "test a", "test c", "test e" }, lines.Select(l => l[4]));
        }

        private class Probe : IProbe
        {
            public readonly ManualResetEventSlim Dumped = new ManualResetEventSlim();
            public void Dump() { Dumped.Set(); }
        }

        [Fact]
        public void CommandsFromTheServerAct()
        {
            Probe probe = new Probe();
            // Registered so that the Dump command below reaches it.
            Log.AddProbe("test probe", probe);

            _server.SendCommand("Filter@2");
            // Checked straight after each send, with no further wait: the command must be applied
            // by the time the send completes.
            Assert.True(Log.CanWrite(LogDictionary.Category.CcspAdapter));
            Assert.False(Log.CanWrite(LogDictionary.Category.CcsFtpAdapter));
            _server.SendCommand("Stop");
            Assert.False(Log.CanWrite(LogDictionary.Category.CcspAdapter));
            _server.SendCommand("Start");
            Assert.True(Log.CanWrite(LogDictionary.Category.CcspAdapter));
            // A live CcspAdapter, created with 0, so that the dump below includes it.
            new Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.CcspAdapter(0);
            _server.SendCommand("Dump");
            Assert.True(probe.Dumped.IsSet);
            List<string> dumped = new List<string>();
            while (!dumped.Contains("Dumping CcspParameterSyncSetHelper"))
            {
                // Keeps the first line of each message, the dump heading, until the helper's
                // heading arrives; a missing heading fails Next after 5 s.
                dumped.Add(_server.Next()[4].Split('\n')[0]);
            }
            Assert.Contains("Dumping CcspAdapter", dumped);
            Assert.Contains("Dumping CcspAlarmTopologyDiscoveryHelper", dumped);
            // Turn Probe On and Turn Probe Off set and clear DebugProbe.
            _server.SendCommand("Turn Probe On");
            Assert.True(Log.DebugProbe);
            _server.SendCommand("Turn Probe Off");
            Assert.False(Log.DebugProbe);
            Log.RemoveProbe("test probe");
        }

        [Fact]
        public void CategoryFilterAndEmptyCommand()
        {
            // Under Filter@10, CcspAdapter and DeviceManagement pass, CcsFtpAdapter and None do
            // not, and All does.
            Log.OnReceiveCommand("Filter@10");
            Assert.True(Log.CanWrite(LogDictionary.Category.CcspAdapter));
            Assert.True(Log.CanWrite(LogDictionary.Category.DeviceManagement));
            Assert.False(Log.CanWrite(LogDictionary.Category.CcsFtpAdapter));
            Assert.False(Log.CanWrite(LogDictionary.Category.None));
            Assert.True(Log.CanWrite(LogDictionary.Category.All));

            // Empty and null commands leave the filter as it was.
            Log.OnReceiveCommand("");
            Log.OnReceiveCommand(null);
            Assert.True(Log.CanWrite(LogDictionary.Category.CcspAdapter));
        }
    }

    public class AppCommunicatorTests
    {
        private static string Received(BlockingCollection<string> inbox)
        {
            Assert.True(inbox.TryTake(out string message, 5000), "no app message arrived");
            return message;
        }

        [Fact]
        public void RetryModeDeliversToThePeer()
        {
            // Fresh names keep these pairs apart from other runs; the using declaration disposes
            // of both at the end of the test.
            string a = "A" + Guid.NewGuid().ToString("N"), b = "B" + Guid.NewGuid().ToString("N");
            using AppCommunicator first = new AppCommunicator(), second = new AppCommunicator();
            BlockingCollection<string> inbox = new BlockingCollection<string>();
            second.OnReceiveAppMessage += (s, e) => inbox.Add(e.Message);

            // Own name first, peer second: first sends to b, and second below listens as b.
            Assert.True(first.Initialize("web", "frame", a, b, true));
            first.Send("sent before the peer listens");
            first.Send("and the next one");
            Thread.Sleep(200); // the first try finds no receiver
            Assert.True(second.Initialize("web", "frame", b, a, true));
            // Both messages sent before the peer existed arrive, in the order sent.
            Assert.Equal("sent before the peer listens", Received(inbox));
            Assert.Equal("and the next one", Received(inbox));
        }

        [Fact]
        public void PoolModeSendsThroughTheChosenSender()
        {
            string a = "A" + Guid.NewGuid().ToString("N"), b = "B" + Guid.NewGuid().ToString("N");
            AppCommunicator first = new AppCommunicator(), second = new AppCommunicator(), third = new AppCommunicator();
            BlockingCollection<string> inbox2 = new BlockingCollection<string>(), inbox3 = new BlockingCollection<string>();
            second.OnReceiveAppMessage += (s, e) => inbox2.Add(e.Message);
            third.OnReceiveAppMessage += (s, e) => inbox3.Add(e.Message);

            // Pool mode with 2; second and third both register under b.
            Assert.True(first.Initialize("web", "frame", a, b, false, 2));
            Assert.True(second.Initialize("web", "frame", b, a, false, 2));
            Assert.True(third.Initialize("web", "frame", b, a, false, 2));

            // Sent before any sender is chosen, so neither inbox gets it.
            first.Send("dropped: no sender chosen");
            Assert.True(first.SetCurrentSender(2));
            // 1 is refused and sender 2 stays chosen, which reaches the third instance and not the
            // second.
            Assert.False(first.SetCurrentSender(1));
            first.Send("to the second instance");
            Assert.Equal("to the second instance", Received(inbox3));
            Assert.Empty(inbox2);

            third.Dispose();
            AppCommunicator fourth = new AppCommunicator();
            // Once third is disposed, a new instance can register under the same names.
            Assert.True(fourth.Initialize("web", "frame", b, a, false, 2));
            first.Dispose();
            second.Dispose();
            fourth.Dispose();
        }
    }
}
