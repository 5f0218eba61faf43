/*
 * Checks preset and method requests against the frame fixture's device. Preset sends an argument
 * and a command name through FrameFixture.Ask as a Preset request. Preset lists live under the
 * device URI at ".Slot", ".System" and ".AllDevice", and a single preset's URI appends its Id to
 * its list's URI. The first test takes one saved preset through rename, load, metadata and delete
 * in order. The second checks client data storage and named method calls.
 */
using System.Linq;
using System.Text;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Xunit;

namespace Tests
{
    [Collection("Frame")]
    public class PresetTests
    {
        private const string Device = "127.0.0.1:1.1.2";
        private readonly FrameFixture _frame;

        public PresetTests(FrameFixture frame)
        {
            _frame = frame;
            FrameFixture.Ask(Device, RequestType.Device);
        }

        private static object Preset(string uri, string command, object arg = null)
        {
            // The argument comes before the command name. For List, an argument of true forces a
            // fresh list, while no argument returns the cached one.
            return FrameFixture.Ask(uri, RequestType.Preset, arg, command);
        }

        [Fact]
        public void PresetsAreListedSavedRenamedLoadedDescribedAndDeleted()
        {
            PresetList listed = (PresetList)Preset(Device + ".Slot", PresetCommand.List, true);
            Assert.Equal(new[] { "1 Studio", "2 Outdoor" }, listed.Select(p => p.Id + " " + p.Name));
            Assert.Equal(Device + ".Slot.2", listed[1].Uri);
            Assert.Same(listed, Preset(Device + ".Slot", PresetCommand.List));
            Assert.Equal(new[] { "Morning show" }, ((PresetList)Preset(Device + ".System", PresetCommand.List, true)).Select(p => p.Name));
            Assert.Equal(new[] { "All modules" }, ((PresetList)Preset(Device + ".AllDevice", PresetCommand.List, true)).Select(p => p.Name));

            // Save answers with a list that holds exactly the new preset.
            Preset saved = ((PresetList)Preset(Device + ".Slot", PresetCommand.Save, "Night")).Single();
            Assert.Equal("Night", saved.Name);
            Assert.Contains("Night", ((PresetList)Preset(Device + ".Slot", PresetCommand.List, true)).Select(p => p.Name));

            string uri = Device + ".Slot." + saved.Id;
            Assert.Equal("Late night", ((PresetList)Preset(uri, PresetCommand.Rename, "Late night")).Single().Name);
            Assert.Equal("Late night", ((PresetList)Preset(uri, PresetCommand.Load)).Single().Name);
            Preset described = ((PresetList)Preset(uri, PresetCommand.Metadata)).Single();
            Assert.Equal(uri, described.Uri);
            // The metadata starts with the id, the name and a description, each followed by a
            // comma and a newline.
            Assert.StartsWith(saved.Id + ",\nLate night,\nSaved from the client,\n", described.Metadata);

            Preset((string)uri, PresetCommand.Delete);
            Assert.DoesNotContain(saved.Id, ((PresetList)Preset(Device + ".Slot", PresetCommand.List, true)).Select(p => p.Id));

            // Once the preset is deleted, Load answers with an error string instead of a
            // PresetList.
            Assert.StartsWith("Failed to load the preset.", (string)Preset(uri, PresetCommand.Load));
        }

        [Fact]
        public void ClientPresetsAndMethodsReachTheDevice()
        {
            byte[] blob = { 9, 8, 7 };
            // A successful ClientWrite answers with the string "null", and the next ClientRead
            // returns the same bytes.
            Assert.Equal("null", Preset(Device, PresetCommand.ClientWrite, blob));
            Assert.Equal(blob, Preset(Device, PresetCommand.ClientRead));

            // For a Method request the method name goes in the command position. The answer maps
            // binding names to byte arrays, and here the first array is UTF-8 text.
            PropertyDictionary recalled = (PropertyDictionary)FrameFixture.Ask(Device, RequestType.Method, null, "FACTORYRECALL_METHOD");
            Assert.True(recalled.TryGetValue(BindingDictionary.Device.FactoryRecall, out byte[][] answer));
            Assert.Equal("Factory settings recalled", Encoding.UTF8.GetString(answer[0]));
            Assert.True(((PropertyDictionary)FrameFixture.Ask(Device, RequestType.Method, null, "VALUE_METHOD")).ContainsKey(BindingDictionary.ParameterDynamicStringList.Items));

            // A method that fails answers with a message string, while a request with no method
            // name at all answers with a CcspError.
            Assert.Equal("Method call failed: PREVIEW_METHOD.", FrameFixture.Ask(Device, RequestType.Method, null, "PREVIEW_METHOD"));
            Assert.Equal("The method name is missing.", ((CcspError)FrameFixture.Ask(Device, RequestType.Method)).Message);
        }
    }
}
