using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Xunit;

namespace Tests
{
    [Collection("Frame")]
    public class WebResourceTests
    {
        private readonly FrameFixture _frame;
        private readonly Device _device;
        private readonly string _web;

        public WebResourceTests(FrameFixture frame)
        {
            _frame = frame;
            _device = (Device)FrameFixture.Ask("127.0.0.1:1.1.1", RequestType.Device);
            _web = "http://127.0.0.1:" + frame.WebPort;
        }

        private string Put(string path, string text)
        {
            string file = Path.Combine(_frame.WebFolder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void GetAnswersAZipEntryOrAPlainTextFromTheCacheAfterwardsAndAnErrorForNothing()
        {
            Put("manual/intro.html", "<p>intro</p>");
            Put("manual/other.html", "<p>other</p>");
            Assert.Equal("<p>intro</p>", FrameFixture.Ask(_web + "/manual.zip/intro.html", RequestType.HttpGetResource, _device));
            Assert.Equal("", FrameFixture.Ask(_web + "/manual.zip/missing.html", RequestType.HttpGetResource, _device));

            string notes = Put("notes.txt", "first notes");
            Assert.Equal("first notes", FrameFixture.Ask(_web + "/notes.txt/notes.txt", RequestType.HttpGetResource, _device));
            File.WriteAllText(notes, "changed notes");
            Assert.Equal("first notes", FrameFixture.Ask(_web + "/notes.txt/notes.txt", RequestType.HttpGetResource, _device));

            Assert.IsType<HttpError>(FrameFixture.Ask(_web + "/nothing.txt/nothing.txt", RequestType.HttpGetResource, _device));
        }

        [Fact]
        public void PostAnswersTheFramesReply()
        {
            Assert.Equal("Received 5 bytes: hello", FrameFixture.Ask(_web + "/settings", RequestType.HttpPostResource, "hello"));
        }

        private string Xap(string name, bool withManifest)
        {
            string file = Path.Combine(_frame.WebFolder, name);
            using (ZipArchive xap = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                if (withManifest)
                {
                    using (StreamWriter manifest = new StreamWriter(xap.CreateEntry("AppManifest.xaml").Open()))
                    {
                        manifest.Write("<Deployment xmlns=\"http://schemas.microsoft.com/client/2007/deployment\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" EntryPointAssembly=\"Contracts\">"
                            + "<Deployment.Parts><AssemblyPart x:Name=\"Contracts\" Source=\"Contracts.dll\" /></Deployment.Parts></Deployment>");
                    }
                }
                xap.CreateEntryFromFile(typeof(IDevice).Assembly.Location, "Contracts.dll");
            }
            return _web + "/" + name;
        }

        [Fact]
        public void LoadXapLoadsTheAssembliesOfItsManifest()
        {
            IXapDescription loaded = (IXapDescription)FrameFixture.Ask(Xap("module.xap", true), RequestType.LoadXap, _device);
            Assert.Equal(new[] { "Contracts.dll" }, loaded.LoadedDllNames);
            Assert.Equal("Contracts", loaded.EntryDllName);

            object refused = FrameFixture.Ask(Xap("bare.xap", false), RequestType.LoadXap, _device);
            Assert.Equal("The package has no application manifest.", Assert.IsType<HttpError>(refused).Message);
        }

        [Fact]
        public void FeaturePathsPointAtTheFramesWebService()
        {
            Assert.Equal(_web + "/readme.txt", _device.PropertyMap[BindingDictionary.Device.ThumbnailPath]);
            Assert.Equal("http://127.0.0.1/help", _device.PropertyMap[BindingDictionary.Device.HelpPath]);
            Put("readme.txt", "read me");
            Assert.Equal("read me", FrameFixture.Ask(_device.PropertyMap[BindingDictionary.Device.ThumbnailPath] + "/readme.txt", RequestType.HttpGetResource, _device));
        }
    }
}
