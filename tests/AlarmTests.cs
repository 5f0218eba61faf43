/*
 * xUnit tests in the Frame collection that drive the alarms of one device through the shared
 * FrameFixture. Each test asks for the device first, and usually for its alarm topology, before it
 * asks for alarms. Several tests edit the fixture's frame data under its lock and then send
 * notifications, waiting with TestApp.WaitUntil while alarm values and row colours are updated
 * asynchronously. The fixture, its server and DeviceManager.Instance are shared across the
 * collection, so any test that holds back answers or changes a device's state restores it before
 * it ends.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using DeviceStandIn;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Alarms;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.SystemTree;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Xunit;

namespace Tests
{
    [Collection("Frame")]
    public class AlarmTests
    {
        private const string Device = "127.0.0.1:1.1.1";
        private readonly FrameFixture _frame;

        public AlarmTests(FrameFixture frame)
        {
            _frame = frame;
            // xUnit builds a new instance for every test, so each test starts with the device
            // already answered.
            FrameFixture.Ask(Device, RequestType.Device);
        }

        private List<IAlarm> Topology()
        {
            // The alarm topology is answered as a List<IAlarm> in alarm id order, here ids 0 and
            // 2.
            return (List<IAlarm>)FrameFixture.Ask(Device, RequestType.AlarmTopology);
        }

        [Fact]
        public void TopologyAndQueryAnswerTheAlarmsOfTheDevice()
        {
            List<IAlarm> alarms = Topology();
            Assert.Equal(new[] { Device + ".1.0", Device + ".1.2" }, alarms.Select(a => a.Uri));
            Assert.Equal(new[] { 0, 2 }, alarms.Select(a => a.Id));

            Alarm fan = (Alarm)FrameFixture.Ask(Device + ".1.0", RequestType.Alarm);
            Assert.Equal("Fan failure", fan.Name);
            Assert.True(fan.Active);
            Assert.Equal(7, fan.Priority);
            Assert.Equal(3.5, fan.Trigger);
            Assert.Equal(2.0, fan.Clear);
            Assert.Equal(3, fan.Count);
            Assert.Equal("Fan 2 stopped", fan.Data);
            Assert.Equal("127.0.0.1:1.1.1.0.1", fan.RefParamUri);
            Assert.Equal(AlarmLevel.Major, fan.ErrorLevel);

            // a cached alarm is answered once; one the topology lacks is asked of the frame
            BlockingCollection<object> again = new BlockingCollection<object>();
            // The manager is called directly rather than through Ask so that every answer the
            // callback gets can be counted; r is the result.
            DeviceManager.Instance.Request(new RequestContext(new RequestArguments(Device + ".1.0", RequestType.Alarm, null), (a, r, t) => again.Add(r), null));
            Assert.True(again.TryTake(out object cached, 5000));
            Assert.Same(fan, cached);
            // One second with no second answer shows that the cached alarm was answered only once.
            Assert.False(again.TryTake(out _, 1000), "the cached alarm is answered twice");
            // No callback is given, so the answer for alarm 5 is not examined here.
            DeviceManager.Instance.Request(new RequestContext(new RequestArguments(Device + ".1.5", RequestType.Alarm, null), null, null));

            Alarm temperature = (Alarm)FrameFixture.Ask(Device + ".1.2", RequestType.Alarm);
            Assert.False(temperature.Active);
            Assert.Equal(AlarmLevel.Minor, temperature.ErrorLevel);
            // The ?. and == true let the wait keep polling while AlarmRowColor is still null.
            TestApp.WaitUntil(() => fan.AlarmRowColor?.Color.Equals(Colors.Red) == true && temperature.AlarmRowColor?.Color.Equals(Colors.Transparent) == true,
                "an active unacknowledged major alarm is red, an inactive one transparent");

            // a device turning inactive ends its pending topology query at once
            IObjectIdTree tree = (IObjectIdTree)FrameFixture.Ask("127.0.0.1:1", RequestType.SystemTopology);
            object audio = FrameFixture.Ask("127.0.0.1:1.2.3", RequestType.Device);
            // The pending query below needs device 1.2.3 to be in the tree first.
            TestApp.WaitUntil(() => tree.FindNode(new[] { 1, 2, 3 }).Value == audio, "the tree holds the discovered device");
            BlockingCollection<string> received = new BlockingCollection<string>();
            // The handler is added before the request so that the frame's receipt of the query can
            // be seen.
            _frame.Server.Received += received.Add;
            BlockingCollection<object> answers = new BlockingCollection<object>();
            // With answers held back, the topology query stays pending until the device turns
            // inactive.
            _frame.Server.Answering.Reset();
            try
            {
                DeviceManager.Instance.Request(new RequestContext(new RequestArguments("127.0.0.1:1.2.3", RequestType.AlarmTopology, null), (a, r, t) => answers.Add(r), null));
                // Skips other requests, such as keep-alives, until the query for 1.2.3 arrives, or
                // until 5 s pass with nothing received.
                while (received.TryTake(out string request, 5000) && !request.StartsWith("Query 1.2.3"))
                {
                }
                // State code 0 makes the device inactive, as the CCSP tests show.
                _frame.SetState("1.2.3", 0);
                Assert.True(answers.TryTake(out object answer, 4000), "the pending topology query is answered");
                Assert.Equal("The device is inactive.", Assert.IsType<CcspError>(answer).Message);
            }
            finally
            {
                // Restores answering and removes the handler even when an assertion fails, because
                // later tests share this server.
                _frame.Server.Answering.Set();
                _frame.Server.Received -= received.Add;
            }
            // State 2 makes the device active again, leaving the shared frame as this test found
            // it.
            _frame.SetState("1.2.3", 2);
            TestApp.WaitUntil(() => tree.FindNode(new[] { 1, 2, 3 })?.Value is IDevice found && found.State == DeviceState.Active, "the device is discovered again");
        }

        [Fact]
        public void AnAlarmBeforeItsDevicesTopologyIsRefused()
        {
            // The device is answered, but its alarm topology is deliberately never asked for.
            FrameFixture.Ask("127.0.0.1:1.2.3", RequestType.Device);
            object answer = FrameFixture.Ask("127.0.0.1:1.2.3.1.0", RequestType.Alarm);
            Assert.Equal("The alarm topology of the device has not been queried.", Assert.IsType<CcspError>(answer).Message);
        }

        [Fact]
        public void AlarmPropertiesAreAssignedByTheirBindingNames()
        {
            // The alarm request below is refused unless the topology has been asked for first.
            Topology();
            Alarm fan = (Alarm)FrameFixture.Ask(Device + ".1.0", RequestType.Alarm);
            IProtocalAdapter adapter = DeviceManager.Instance;

            adapter.Assign(fan.Uri, 1, false, BindingDictionary.Alarm.Acknowledge);
            // The frame keeps 45 and 25 as they were sent, while the alarm reads them back as 4.5
            // and 2.5, a factor of ten.
            adapter.Assign(fan.Uri, 45, false, BindingDictionary.Alarm.Trigger);
            adapter.Assign(fan.Uri, 25, false, BindingDictionary.Alarm.Clear);
            adapter.Assign(fan.Uri, 9, false, BindingDictionary.Alarm.Priority);
            adapter.Assign(fan.Uri, 1, false, BindingDictionary.Alarm.Mute);
            adapter.Assign(fan.Uri, 1, false, BindingDictionary.Alarm.Disable);
            TestApp.WaitUntil(() => fan.Acknowledge && fan.Trigger == 4.5 && fan.Clear == 2.5 && fan.Priority == 9 && fan.Mute && fan.Disable,
                "the alarm takes the frame's answers");
            // The alarm is still active from the frame data, and acknowledging it changes red to
            // orange.
            TestApp.WaitUntil(() => fan.AlarmRowColor.Color.Equals(Colors.Orange), "an acknowledged active alarm is orange");
            // The lock keeps the server from changing the stored values while they are read.
            lock (_frame.Data)
            {
                Dictionary<byte, object> stored = _frame.Data.Objects["1.1.1.1.0"];
                // The codes are listed in the order of the assignments above, so the raw values
                // line up: 1, 45, 25, 9, 1, 1.
                Assert.Equal(new object[] { 1, 45, 25, 9, 1, 1 }, new[] { "ALARMACK", "HYSTRIGGER", "HYSCLEAR", "EVENTPRIORITY", "MUTEOBJECT", "DISABLEALARM" }.Select(p => stored[FrameData.Codes[p]]));
            }
        }

        [Fact]
        public void TheAlarmMonitorHearsAlarmNotifications()
        {
            Topology();
            Alarm temperature = (Alarm)FrameFixture.Ask(Device + ".1.2", RequestType.Alarm);
            // A MonitorObject request for alarm notifications on the device answers an
            // AlarmMonitor.
            AlarmMonitor monitor = (AlarmMonitor)FrameFixture.Ask(Device, RequestType.MonitorObject, NotificationType.Alarm);
            List<string> heard = new List<string>();
            // The expected entry pairs the node's name, Frame Controller, with the alarm's name.
            monitor.OnObjectChanged = (node, alarm) => heard.Add(node.Name + ": " + alarm.Name);
            FrameFixture.Ask("127.0.0.1:1", RequestType.SystemTopology);

            lock (_frame.Data)
            {
                // The frame data is changed first, and the notification below names the changed
                // property codes.
                _frame.Data.Objects["1.1.1.1.2"][FrameData.Codes["ALARMACTIVE"]] = 1;
                _frame.Data.Objects["1.1.1.1.2"][FrameData.Codes["ALARMDATA"]] = "72 C";
            }
            _frame.Server.Notify("1.1.1.1.2", FrameData.Codes["ALARMACTIVE"], FrameData.Codes["ALARMDATA"]);
            TestApp.WaitUntil(() => temperature.Active && temperature.Data == "72 C" && heard.Contains("Frame Controller: Temperature high"), "the monitor hears the change");
            // TimeIssued is filled in when the alarm turns active.
            Assert.NotEqual("", temperature.TimeIssued);
            // Alarm 2 is minor, so turning it active and unacknowledged gives yellow, where the
            // major fan alarm gives red.
            TestApp.WaitUntil(() => temperature.AlarmRowColor.Color.Equals(Colors.Yellow), "an alarm turning active takes its colour");

            lock (_frame.Data)
            {
                _frame.Data.Objects["1.1.1.1.2"][FrameData.Codes["ALARMACTIVE"]] = 0;
            }
            // Only the active flag is changed back; the data text stays "72 C".
            _frame.Server.Notify("1.1.1.1.2", FrameData.Codes["ALARMACTIVE"]);
            TestApp.WaitUntil(() => !temperature.Active && temperature.AlarmRowColor.Color.Equals(Colors.Transparent), "a cleared alarm turns transparent");
        }
    }
}
