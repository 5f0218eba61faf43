/*
 * xUnit tests in the Frame collection for the CCSP adapter. They cover connecting, refused and
 * lost connections, system topology, device discovery and caching, state codes, rediscovery after
 * a device turns inactive, keep-alives, and the cancelling and terminating of requests. Most tests
 * go through the fixture's shared adapter with FrameFixture.Ask. The tests that break or close
 * connections start their own CcspServer over the same frame data, plus their own adapter, so the
 * shared connection stays up. Tests that change the shared frame data or state codes put the
 * original values back before they end.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.SystemTree;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Xunit;

namespace Tests
{
    using CcspAdapter = Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.CcspAdapter;

    [Collection("Frame")]
    public class CcspTests
    {
        private readonly FrameFixture _frame;

        public CcspTests(FrameFixture frame)
        {
            _frame = frame;
        }

        [Fact]
        public void ConnectAnswersTheConnectionAndAFrameNotListeningAnswersNotConnected()
        {
            // The fixture connects once for the whole collection.
            Assert.True(_frame.Connection.IsConnected);

            // A refused connection is still answered as an IConnection carrying the socket error
            // name, not as an error object.
            IConnection refused = (IConnection)FrameFixture.Ask(new CcspAdapter(FrameFixture.FreePort()), FrameFixture.Host, RequestType.Connect);
            Assert.False(refused.IsConnected);
            Assert.Equal("ConnectionRefused", refused.Message);
        }

        [Fact]
        public void SystemTopologyAnswersUnitsAndDevicesAndDiscoversEachDevice()
        {
            IObjectIdTree tree = (IObjectIdTree)FrameFixture.Ask("127.0.0.1:1", RequestType.SystemTopology);

            // The root's children are the units, and their children are the devices.
            Assert.Equal(new[] { "Frame A", "Frame B" }, tree.Root.Children.Select(u => u.Name));
            IObjectIdTreeNode device = tree.FindNode(new[] { 1, 1, 2 });
            Assert.Equal("Video Processor", device.Name);
            Assert.Equal(ObjectType.Device, device.NodeObjectType);
            // Devices are discovered after the topology is answered, so their node values fill in
            // asynchronously.
            TestApp.WaitUntil(() => tree.Root.Children.SelectMany(u => u.Children).All(d => d.Value is IDevice),
                "every device node holds its discovered device");

            // a node set to another value and back keeps the last one
            ObjectIdTreeNode node = (ObjectIdTreeNode)device;
            object value = node.Value;
            // Setting null and then the same object again must leave the node holding that object.
            node.Value = null;
            node.Value = value;
            TestApp.WaitUntil(() => node.Value == value, "the node keeps the value set last");
        }

        [Fact]
        public void DeviceAnswersTheDiscoveredDeviceAndThenTheModel()
        {
            Device device = (Device)FrameFixture.Ask("127.0.0.1:1.1.1", RequestType.Device);

            Assert.Equal("Frame Controller", device.Name);
            Assert.Equal("Studio controller", device.CustomName);
            Assert.Equal("1.4.2", device.Version);
            Assert.Equal("KEY-0001", device.LicenseKey);
            Assert.Equal(new[] { "Redundancy", "GPI" }, device.Options);
            Assert.Equal(1, device.ProductFamily);
            Assert.Equal(10, device.ProductId);
            Assert.Equal(DeviceState.Active, device.State);
            Assert.Equal(new[] { 1, 2 }, device.ActiveChannels);
            // Device 1.1.1 reports its version as SWVersion, while device 1.1.2 gives an empty
            // string.
            Assert.Equal("1.4.2", device.SWVersion);
            Assert.Equal("", ((Device)FrameFixture.Ask("127.0.0.1:1.1.2", RequestType.Device)).SWVersion);

            int queries = 0;
            // Received is raised on the server's thread, so the count is incremented with
            // Interlocked.
            System.Action<string> count = r => { if (r.Contains("1.1.1")) Interlocked.Increment(ref queries); };
            _frame.Server.Received += count;
            Assert.Same(device, FrameFixture.Ask("127.0.0.1:1.1.1", RequestType.Device));
            _frame.Server.Received -= count;
            // No request naming 1.1.1 reached the frame, so the second answer came from the cached
            // device.
            Assert.Equal(0, queries);

            // a custom name the frame notifies renames the device
            foreach (string customName in new[] { "Main controller", "Studio controller" })
            {
                // The lock is shared with the server while the stored custom name is changed.
                lock (_frame.Data)
                {
                    _frame.Data.Objects["1.1.1"][FrameData.Codes["CUSTOMNAME"]] = customName;
                }
                _frame.Server.Notify("1.1.1", FrameData.Codes["CUSTOMNAME"]);
                // The display name is "Slot 01 - " plus the custom name plus the product name in
                // brackets. The loop ends on the original name, which restores the shared data.
                TestApp.WaitUntil(() => device.DisplayName == "Slot 01 - " + customName + " (Frame Controller)", "the display name shows " + customName);
            }
        }

        [Fact]
        public void ADiscoveryErrorReachesTheCaller()
        {
            // The frame's reply for 1.2 lacks an object type, and the resulting CcspError is
            // passed to the caller as the answer.
            object answer = FrameFixture.Ask("127.0.0.1:1.2", RequestType.Device);
            CcspError error = Assert.IsType<CcspError>(answer);
            Assert.Equal("The reply has no object type.", error.Message);
        }

        [Fact]
        public void DeviceStatesFollowTheFrameStateCodes()
        {
            Device device = (Device)FrameFixture.Ask("127.0.0.1:1.1.2", RequestType.Device);
            // Each frame state code is paired with the state it should map to. The list ends on 4,
            // Active, so the shared device is left active.
            foreach (var (code, state) in new[] { (1, DeviceState.LocalActive), (7, DeviceState.FailSafe), (9, DeviceState.LoadingPreset),
                (10, DeviceState.Activating), (11, DeviceState.FailoverRequired), (4, DeviceState.Active) })
            {
                _frame.SetState("1.1.2", code);
                TestApp.WaitUntil(() => device.State == state, "state " + code + " reads " + state);
            }
        }

        [Fact]
        public void ADeviceTurningInactiveLeavesTheTreeAndIsDiscoveredWhenActiveAgain()
        {
            IObjectIdTree tree = (IObjectIdTree)FrameFixture.Ask("127.0.0.1:1", RequestType.SystemTopology);
            Device device = (Device)FrameFixture.Ask("127.0.0.1:1.2.3", RequestType.Device);
            TestApp.WaitUntil(() => tree.FindNode(new[] { 1, 2, 3 }).Value == device, "the tree holds the discovered device");

            _frame.SetState("1.2.3", 0);
            // Once inactive, the device is also removed from the tree, so FindNode gives null.
            TestApp.WaitUntil(() => device.State == DeviceState.InActive && tree.FindNode(new[] { 1, 2, 3 }) == null, "the device is inactive and out of the tree");

            _frame.SetState("1.2.3", 2);
            TestApp.WaitUntil(() => tree.FindNode(new[] { 1, 2, 3 })?.Value is IDevice found && found.State == DeviceState.Active, "the device is discovered again");
            // Rediscovery builds a new Device object rather than reusing the inactive one.
            Assert.NotSame(device, FrameFixture.Ask("127.0.0.1:1.2.3", RequestType.Device));
        }

        [Fact]
        public void KeepAliveRunsAndAClosedConnectionIsReported()
        {
            // Port 0 lets the system choose a free port, which is read back from server.Port after
            // Start.
            CcspServer server = new CcspServer(_frame.Data);
            server.Start(0);
            BlockingCollection<string> received = new BlockingCollection<string>();
            server.Received += received.Add;
            CcspAdapter adapter = new CcspAdapter(server.Port);

            IConnection connection = (IConnection)FrameFixture.Ask(adapter, FrameFixture.Host, RequestType.Connect);
            Assert.True(connection.IsConnected);
            // The first request after connecting is the keep-alive query for 1.0.0.
            Assert.True(received.TryTake(out string keepAlive, 5000));
            Assert.Equal("Query 1.0.0 0F", keepAlive);

            server.CloseConnections();
            TestApp.WaitUntil(() => !connection.IsConnected, "the closed connection is reported");

            // a new connection starts afresh, and its loss is reported again
            Assert.True(((IConnection)FrameFixture.Ask(adapter, FrameFixture.Host, RequestType.Connect)).IsConnected);
            Assert.True(received.TryTake(out keepAlive, 5000));
            Assert.Equal("Query 1.0.0 0F", keepAlive);
            // A count of one shows that the earlier closed connection is no longer held by the
            // server.
            Assert.Equal(1, server.ClientCount);
            server.CloseConnections();
            TestApp.WaitUntil(() => !connection.IsConnected, "the second loss is reported");
            server.Stop();

            // a reply the client did not ask for ends the connection, reported as a loss
            System.Net.Sockets.TcpListener frame = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            frame.Start();
            CcspAdapter strayed = new CcspAdapter(((System.Net.IPEndPoint)frame.LocalEndpoint).Port);
            IConnection stray = (IConnection)FrameFixture.Ask(strayed, FrameFixture.Host, RequestType.Connect);
            using (System.Net.Sockets.TcpClient client = frame.AcceptTcpClient())
            {
                byte[] reply = CcspServer.Reply(4242, "1.0.0", 0x13, new System.Collections.Generic.Dictionary<byte, object> { [0x0F] = 2 }, null);
                client.GetStream().Write(reply, 0, reply.Length);
                TestApp.WaitUntil(() => !stray.IsConnected, "the stray reply is reported as a lost connection");
            }
            frame.Stop();
        }

        [Fact]
        public void CancelDropsAQueuedRequestAndTerminateCloses()
        {
            CcspServer server = new CcspServer(_frame.Data);
            server.Start(0);
            CcspAdapter adapter = new CcspAdapter(server.Port);
            IConnection connection = (IConnection)FrameFixture.Ask(adapter, FrameFixture.Host, RequestType.Connect);
            Assert.True(connection.IsConnected);

            // a topology asked with an object id that is not a number doesn't hold up the next one
            adapter.Request(new RequestContext(new RequestArguments("127.0.0.1:1.x", RequestType.SystemTopology, null), null, null));
            Assert.IsAssignableFrom<IObjectIdTree>(FrameFixture.Ask(adapter, "127.0.0.1:1", RequestType.SystemTopology));

            // Holding answers back keeps both device requests queued, so the first one can be
            // cancelled before it is sent or answered.
            server.Answering.Reset();
            object cancelled = new object(), kept = new object();
            BlockingCollection<object> answers = new BlockingCollection<object>();
            // The third argument is the request's token: CancelRequest looks it up, and it comes
            // back as t in the callback.
            adapter.Request(new RequestContext(new RequestArguments("127.0.0.1:1.1.2", RequestType.Device, null), (a, r, t) => answers.Add(t), cancelled));
            adapter.Request(new RequestContext(new RequestArguments("127.0.0.1:1.1.2", RequestType.Device, null), (a, r, t) => answers.Add(t), kept));
            adapter.CancelRequest(cancelled);
            server.Answering.Set();

            Assert.True(answers.TryTake(out object answered, 5000));
            Assert.Same(kept, answered);
            // Half a second with no further answer shows that the cancelled request was dropped.
            Assert.False(answers.TryTake(out _, 500));

            // Terminate closes the socket: the server's count drops to zero and the old connection
            // reports itself closed, yet the same adapter can still connect again.
            adapter.Terminate();
            TestApp.WaitUntil(() => server.ClientCount == 0, "the frame sees the connection closed");
            Assert.False(connection.IsConnected);
            Assert.True(((IConnection)FrameFixture.Ask(adapter, FrameFixture.Host, RequestType.Connect)).IsConnected);
            TestApp.WaitUntil(() => server.ClientCount == 1, "the frame sees the new connection");
            server.Stop();
        }
    }
}
