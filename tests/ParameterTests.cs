/*
 * Checks the client's parameter objects against a simulated frame held by the shared FrameFixture.
 * Each test asks the device manager for a tree or a parameter through FrameFixture.Ask and
 * compares the answer with values kept in FrameData. Stored and Store read and write those values
 * under a lock on _frame.Data, and Store can also tell the client of a change through
 * _frame.Server. The data persists from test to test, so assertions read stored values instead of
 * fixed numbers, and the range test sets its limits back to the ones the others expect.
 */
using System.Collections.Generic;
using System.Linq;
using DeviceStandIn;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Parameters;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xunit gives every class in the "Frame" collection the same FrameFixture instance and does
    /// not run them in parallel with each other, so changes made by one test are still there for
    /// the next.
    /// </summary>
    [Collection("Frame")]
    public class ParameterTests
    {
        /// <summary>
        /// The part after the colon is the device's OID, and parameter URIs append ".0.N": Device +
        /// ".0.1" is stored under "1.1.2.0.1", which is the key Stored and Store take.
        /// </summary>
        private const string Device = "127.0.0.1:1.1.2";
        private readonly FrameFixture _frame;

        public ParameterTests(FrameFixture frame)
        {
            _frame = frame;
            // xunit builds a new instance for each test, so the device is requested before every
            // test and before any of its parameters.
            FrameFixture.Ask(Device, RequestType.Device);
        }

        private object Stored(string oid, string property)
        {
            // Store locks the same object, so a read here never overlaps a write made through
            // Store.
            lock (_frame.Data)
            {
                // Objects is keyed first by OID and then by the numeric code that FrameData.Codes
                // gives for a property name.
                return _frame.Data.Objects[oid][FrameData.Codes[property]];
            }
        }

        private void Store(string oid, string property, object value, bool notify)
        {
            lock (_frame.Data)
            {
                _frame.Data.Objects[oid][FrameData.Codes[property]] = value;
            }
            // With notify false the client is not told about the change. Callers use this to
            // change several properties and then send one Notify that carries all of their codes.
            if (notify)
            {
                _frame.Server.Notify(oid, FrameData.Codes[property]);
            }
        }

        [Fact]
        public void ParameterTreeFollowsTheTopologyAndHidesFoldersOfHiddenParameters()
        {
            // The third argument names the folder whose tree is wanted.
            TreeNode<ParameterFolder> tree = (TreeNode<ParameterFolder>)FrameFixture.Ask(Device, RequestType.ParameterTree, "Video Processor");

            Assert.Equal("Video Processor", tree.Value.Name);
            // Each child's name is joined with its IsVisible flag, so order and visibility are
            // checked together. Per the test's name, Advanced is reported hidden because its
            // parameters are.
            Assert.Equal(new[] { "Video:True", "Advanced:False" }, tree.Children.Select(f => f.Value.Name + ":" + f.Value.IsVisible));
            // Asking again returns the very same node, so the tree is cached after the first
            // request.
            Assert.Same(tree, FrameFixture.Ask(Device, RequestType.ParameterTree, "Video Processor"));
        }

        [Fact]
        public void EachKindOfParameterIsAnsweredWithItsProperties()
        {
            // other tests change the values: the stand-in's stored ones are expected
            ParameterRange range = (ParameterRange)FrameFixture.Ask(Device + ".0.1", RequestType.Parameter, true);
            int gain = (int)Stored("1.1.2.0.1", "INTVALUE");
            // Decimal is 1, so DisplayValue is Value divided by 10. A stored 31, for example,
            // shows as 3.1.
            Assert.Equal(new object[] { "Gain", 0, 100, 1, "dB", gain, gain / 10.0 }, new object[] { range.Name, range.Minimum, range.Maximum, range.Decimal, range.Units, range.Value, range.DisplayValue });
            Assert.True(range.IsVisible && range.IsEnabled && !range.IsReadOnly && !range.RequiresSyncSet && !range.IsNoisy);

            ParameterEnum choice = (ParameterEnum)FrameFixture.Ask(Device + ".0.2", RequestType.Parameter, true);
            Assert.Equal(new[] { "SDI 1", "SDI 2", "HDMI" }, choice.Items.Select(i => i.Str));
            // The enum's INTVALUE is an index into Items: a stored 2 selects "HDMI".
            Assert.Equal(choice.Items.ElementAt((int)Stored("1.1.2.0.2", "INTVALUE")), choice.Value);

            ParameterString label = (ParameterString)FrameFixture.Ask(Device + ".0.3", RequestType.Parameter, true);
            Assert.Equal(Stored("1.1.2.0.3", "STRVALUE"), label.Value);

            ParameterDynamicStringList source = (ParameterDynamicStringList)FrameFixture.Ask(Device + ".0.4", RequestType.Parameter);
            Assert.Equal(ControlType.DynamicStringListControl, source.PreferControlType);
            // Items is null until the list arrives, so the condition checks for null before
            // counting.
            TestApp.WaitUntil(() => source.Items != null && source.Items.Count() == 3, "the items arrive through VALUE_METHOD");
            Assert.Equal(new[] { "Studio A", "Studio B", "Studio C" }, source.Items);

            ParameterTable table = (ParameterTable)FrameFixture.Ask(Device + ".0.6", RequestType.Parameter);
            Assert.Equal("Output routing", table.Description);
            Assert.Equal(new[] { "Output" }, table.KeyNames);
            Assert.Equal(8, table.MaxSize);
            Assert.Equal(new[] { "Output", "Level", "Label" }, table.Columns.Select(c => c.Name));
            // Cell OIDs append the column and then the row, so "1.1.2.0.6.1.0" is column 1 of row
            // 0. The notification test changes that cell, which is why row 0's level is read from
            // the data, while row 1 is expected as 75 Program.
            Assert.Equal(new[] { Stored("1.1.2.0.6.1.0", "INTVALUE") + " Monitor", "75 Program" }, table.Rows.OrderBy(r => r.RowId).Select(r => r.Parameters["1"].Value + " " + r.Parameters["2"].Value));

            // Without the refresh flag, Ask returns the cached object.
            Assert.Same(range, FrameFixture.Ask(Device + ".0.1", RequestType.Parameter));
            // With the flag set to true, a new object is built.
            Assert.NotSame(range, FrameFixture.Ask(Device + ".0.1", RequestType.Parameter, true));
        }

        [Fact]
        public void ChangingAdjustingAndPollingReachTheFrame()
        {
            ParameterRange range = (ParameterRange)FrameFixture.Ask(Device + ".0.1", RequestType.Parameter, true);
            List<string> requests = new List<string>();
            // The list is filled and read under a lock, because Received may be raised on a thread
            // other than the test's.
            System.Action<string> record = r => { lock (requests) requests.Add(r); };
            _frame.Server.Received += record;

            range.ChangeValueCommand.Execute(30);
            TestApp.WaitUntil(() => (int)range.Value == 30, "the range takes the frame's answer");
            Assert.Equal(30, Stored("1.1.2.0.1", "INTVALUE"));
            // The frame answers the Adjust by moving the value from 30 to 31, even though the
            // argument is 0.
            range.AdjustValueCommand.Execute(0);
            TestApp.WaitUntil(() => (int)range.Value == 31, "the adjusted value");
            // The value is already 31, and the expected requests below hold only one Assign for
            // this OID, so setting the current value sends nothing.
            range.ChangeValueCommand.Execute(31);

            ParameterEnum choice = (ParameterEnum)FrameFixture.Ask(Device + ".0.2", RequestType.Parameter, true);
            choice.ChangeValueCommand.Execute(choice.Items.Last());
            TestApp.WaitUntil(() => choice.IntValue == 2, "the enum takes the frame's answer");

            ParameterString label = (ParameterString)FrameFixture.Ask(Device + ".0.3", RequestType.Parameter, true);
            label.ChangeValueCommand.Execute("Camera 2");
            TestApp.WaitUntil(() => (string)label.Value == "Camera 2", "the string takes the frame's answer");

            ParameterRange temperature = (ParameterRange)FrameFixture.Ask(Device + ".0.7", RequestType.Parameter, true);
            Assert.True(temperature.IsNoisy);
            Store("1.1.2.0.7", "INTVALUE", 45, false);
            temperature.PollValueCommand.Execute(null);
            // After more than a second the value is still 41 even though 45 is stored, so the
            // first poll has not brought it in; the second poll does. The request list expects a
            // single Query for this OID.
            System.Threading.Thread.Sleep(1100);
            Assert.Equal(41, temperature.Value);
            temperature.PollValueCommand.Execute(null);
            TestApp.WaitUntil(() => (int)temperature.Value == 45, "the polled value");

            _frame.Server.Received -= record;
            lock (requests)
            {
                // The filter keeps a parameter's Query only when it ends in " 24" and drops every
                // "Query 1.0.0" request, so other reads made by the client don't disturb the
                // expected order.
                Assert.Equal(new[] { "Assign 1.1.2.0.1 24", "Adjust 1.1.2.0.1 24", "Assign 1.1.2.0.2 24", "Assign 1.1.2.0.3 26", "Query 1.1.2.0.7 24" },
                    requests.Where(r => !r.StartsWith("Query 1.1.2.0.") || r.EndsWith(" 24")).Where(r => !r.StartsWith("Query 1.0.0")));
            }
        }

        [Fact]
        public void ASyncSetParameterWaitsForTheFrameAndShowsItsError()
        {
            ParameterRange delay = (ParameterRange)FrameFixture.Ask(Device + ".0.5", RequestType.Parameter, true);
            Assert.True(delay.RequiresSyncSet);

            // While Answering is reset the server holds its answer, which keeps the sync set in
            // progress long enough to be observed.
            _frame.Server.Answering.Reset();
            delay.ChangeValueCommand.Execute(4);
            Assert.True(delay.IsSyncSetInProgress);
            _frame.Server.Answering.Set();
            TestApp.WaitUntil(() => !delay.IsSyncSetInProgress && (int)delay.Value == 4, "the sync set ends with the frame's value");

            delay.ChangeValueCommand.Execute(11);
            // 11 lies outside 0..10, so the frame refuses it and the parameter shows the frame's
            // error. The check that follows shows the stored value stays at 4.
            TestApp.WaitUntil(() => !delay.IsSyncSetInProgress && delay.ErrorData == "11 is out of range 0..10", "the frame's error shows");
            Assert.Equal(4, Stored("1.1.2.0.5", "INTVALUE"));
        }

        [Fact]
        public void RangeLimitsPrecisionEnumSelectionAndListOrderFollowTheirRules()
        {
            ParameterRange range = (ParameterRange)FrameFixture.Ask(Device + ".0.1", RequestType.Parameter, true);
            Store("1.1.2.0.1", "RANGELOW", 10, false);
            Store("1.1.2.0.1", "RANGEHIGH", 5, false);
            Store("1.1.2.0.1", "PRECISION", 2, false);
            // The limits were stored the wrong way round and are announced together with the
            // precision and the value.
            _frame.Server.Notify("1.1.2.0.1", FrameData.Codes["RANGELOW"], FrameData.Codes["RANGEHIGH"], FrameData.Codes["PRECISION"], FrameData.Codes["INTVALUE"]);
            TestApp.WaitUntil(() => range.Minimum == 5 && range.Maximum == 10, "an inverted range is swapped");
            Store("1.1.2.0.1", "INTVALUE", 42, true);
            // 42 with precision 2 is shown as 42 / 100 = 0.42.
            TestApp.WaitUntil(() => 0.42.Equals(range.DisplayValue), "the value is shown with two decimals");
            Store("1.1.2.0.1", "RANGELOW", 0, false);
            Store("1.1.2.0.1", "RANGEHIGH", -1, false);
            _frame.Server.Notify("1.1.2.0.1", FrameData.Codes["RANGELOW"], FrameData.Codes["RANGEHIGH"]);
            TestApp.WaitUntil(() => range.Minimum == 0 && range.Maximum == int.MaxValue, "a negative maximum is unlimited");
            // The limits return to 0..100 with one decimal, without a notification. The other
            // tests ask with the refresh flag and read these stored values.
            Store("1.1.2.0.1", "RANGEHIGH", 100, false);
            Store("1.1.2.0.1", "PRECISION", 1, false);

            ParameterEnum choice = (ParameterEnum)FrameFixture.Ask(Device + ".0.2", RequestType.Parameter, true);
            Store("1.1.2.0.2", "INTVALUE", 0, true);
            TestApp.WaitUntil(() => ((IParameterKeyedString)choice.Value).Str == "SDI 1", "the item of the value is selected");

            List<string> names = new List<string> { "Receiver 10", "Receiver", "Receiver 2", "Encoder" };
            // Trailing numbers sort by value, and a bare name comes before its numbered forms:
            // "Receiver 2" comes before "Receiver 10", and "Receiver" before both.
            names.Sort(new StringIndexComparer());
            Assert.Equal(new[] { "Encoder", "Receiver", "Receiver 2", "Receiver 10" }, names);
        }

        [Fact]
        public void NotificationsUpdateParametersCellsAndRows()
        {
            // Without the refresh flag this may be the cached object, and the notification updates
            // it in place.
            ParameterRange range = (ParameterRange)FrameFixture.Ask(Device + ".0.1", RequestType.Parameter);
            Store("1.1.2.0.1", "INTVALUE", 77, true);
            TestApp.WaitUntil(() => (int)range.Value == 77, "the parameter takes the notified value");

            ParameterTable table = (ParameterTable)FrameFixture.Ask(Device + ".0.6", RequestType.Parameter, true);
            Store("1.1.2.0.6.1.0", "INTVALUE", 55, true);
            TestApp.WaitUntil(() => table.Rows.Any(r => r.RowId == 0 && (int)r.Parameters["1"].Value == 55), "the cell takes the notified value");

            // Row 2's cell in column 0 carries the row's flags. With PARAMFLAGS 6 the row appears,
            // and with 7 it is removed. The OBJTYPE code is announced along with the flags.
            Store("1.1.2.0.6.0.2", "PARAMFLAGS", 6, false);
            _frame.Server.Notify("1.1.2.0.6.0.2", FrameData.Codes["OBJTYPE"], FrameData.Codes["PARAMFLAGS"]);
            TestApp.WaitUntil(() => table.Rows.Any(r => r.RowId == 2 && (string)r.Parameters["2"].Value == "Aux"), "the row is added");

            Store("1.1.2.0.6.0.2", "PARAMFLAGS", 7, false);
            _frame.Server.Notify("1.1.2.0.6.0.2", FrameData.Codes["OBJTYPE"], FrameData.Codes["PARAMFLAGS"]);
            TestApp.WaitUntil(() => table.Rows.All(r => r.RowId != 2), "the row is deleted");
        }
    }
}
