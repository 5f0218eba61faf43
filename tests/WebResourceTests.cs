/*
 * Checks the client's HTTP resource requests and XAP loading against the frame fixture's web
 * server, which serves files from WebFolder on WebPort. Put writes a text file there. Xap zips an
 * optional manifest and DLL entries into a package, building the manifest with Manifest and the
 * DLLs with Dll. Requests pass device 1.1.1 as their argument. The XAP test checks that parts
 * loaded from a package resolve each other, and that loading the same parts a second time still
 * succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;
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
            // The files sit in a manual folder, and asking for manual.zip/intro.html answers with
            // that entry's text.
            Assert.Equal("<p>intro</p>", FrameFixture.Ask(_web + "/manual.zip/intro.html", RequestType.HttpGetResource, _device));
            // A missing entry answers with an empty string, not with an error.
            Assert.Equal("", FrameFixture.Ask(_web + "/manual.zip/missing.html", RequestType.HttpGetResource, _device));

            string notes = Put("notes.txt", "first notes");
            // A plain file is asked for as its name followed by the entry name.
            Assert.Equal("first notes", FrameFixture.Ask(_web + "/notes.txt/notes.txt", RequestType.HttpGetResource, _device));
            File.WriteAllText(notes, "changed notes");
            // The file has changed, yet the old text comes back, so the second request is served
            // from a cache.
            Assert.Equal("first notes", FrameFixture.Ask(_web + "/notes.txt/notes.txt", RequestType.HttpGetResource, _device));

            // A path that matches nothing answers with an HttpError.
            Assert.IsType<HttpError>(FrameFixture.Ask(_web + "/nothing.txt/nothing.txt", RequestType.HttpGetResource, _device));
        }

        [Fact]
        public void PostAnswersTheFramesReply()
        {
            // The reply gives the body's length: "hello" is 5 bytes.
            Assert.Equal("Received 5 bytes: hello", FrameFixture.Ask(_web + "/settings", RequestType.HttpPostResource, "hello"));

            // two at once, each with its own body
            BlockingCollection<string> answers = new BlockingCollection<string>();
            foreach (string body in new[] { "first body", "second body 7" })
            {
                // The URI ends with the body's length so each callback can tell which post it
                // answers. The callbacks may run on other threads, which is why a
                // BlockingCollection collects them.
                DeviceManager.Instance.Request(new RequestContext(new RequestArguments(_web + "/settings/" + body.Length, RequestType.HttpPostResource, null, body, null),
                    (a, response, token) => answers.Add(a.Uri.Split('/').Last() + ": " + response), null));
            }
            Assert.True(answers.TryTake(out string one, 10000), "a post is answered");
            Assert.True(answers.TryTake(out string other, 10000), "the other post is answered");
            // Sorting by length ("10: …" is the shorter line) makes the check independent of which
            // post is answered first.
            Assert.Equal(new[] { "10: Received 10 bytes: first body", "13: Received 13 bytes: second body 7" }, new[] { one, other }.OrderBy(a => a.Length));

            // FreePort gives a port nothing listens on, so the connection is refused.
            object failed = FrameFixture.Ask("http://127.0.0.1:" + FrameFixture.FreePort() + "/settings", RequestType.HttpPostResource, "nobody listens");
            Assert.Contains("refused", Assert.IsType<HttpError>(failed).Message);
        }

        private string Xap(string name, string manifest, params (string Name, byte[] Dll)[] parts)
        {
            string file = Path.Combine(_frame.WebFolder, name);
            using (ZipArchive xap = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                // With a null manifest the package has no AppManifest.xaml entry, which the loader
                // rejects.
                if (manifest != null)
                {
                    using (StreamWriter writer = new StreamWriter(xap.CreateEntry("AppManifest.xaml").Open()))
                    {
                        writer.Write(manifest);
                    }
                }
                foreach ((string Name, byte[] Dll) part in parts)
                {
                    using (Stream stream = xap.CreateEntry(part.Name + ".dll").Open())
                    {
                        // Each part is stored as NAME.dll, the name the manifest's Source
                        // attribute uses.
                        stream.Write(part.Dll);
                    }
                }
            }
            return _web + "/" + name;
        }

        private static string Manifest(string entryPoint, params string[] parts)
        {
            // A null entryPoint leaves out the EntryPointAssembly attribute. Each part becomes an
            // AssemblyPart whose x:Name is the part's name and whose Source is that name plus
            // .dll.
            return "<Deployment xmlns=\"http://schemas.microsoft.com/client/2007/deployment\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"" + (entryPoint == null ? "" : " EntryPointAssembly=\"" + entryPoint + "\"") + ">"
                + "<Deployment.Parts>" + string.Concat(parts.Select(p => "<AssemblyPart x:Name=\"" + p + "\" Source=\"" + p + ".dll\" />")) + "</Deployment.Parts></Deployment>";
        }

        /// <summary>
        /// An assembly with one class NAME.Part whose static Text() returns what the body leaves.
        /// </summary>
        private static byte[] Dll(string name, Action<ILGenerator> body)
        {
            // Builds the assembly in memory against the runtime's core library so it can be saved
            // as bytes.
            PersistedAssemblyBuilder assembly = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
            // An abstract sealed type is a static class, so Text is called with no instance.
            TypeBuilder type = assembly.DefineDynamicModule(name).DefineType(name + ".Part", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            ILGenerator il = type.DefineMethod("Text", MethodAttributes.Public | MethodAttributes.Static, typeof(string), Type.EmptyTypes).GetILGenerator();
            body(il);
            // Ret is appended after the body, so the body must leave exactly one string on the
            // stack.
            il.Emit(OpCodes.Ret);
            type.CreateType();
            MemoryStream stream = new MemoryStream();
            assembly.Save(stream);
            return stream.ToArray();
        }

        [Fact]
        public void LoadXapLoadsTheAssembliesOfItsManifest()
        {
            (string, byte[]) contracts = ("Contracts", File.ReadAllBytes(typeof(IDevice).Assembly.Location));
            // The package carries the assembly that defines IDevice under the part name Contracts.
            IXapDescription loaded = (IXapDescription)FrameFixture.Ask(Xap("module.xap", Manifest("Contracts", "Contracts"), contracts), RequestType.LoadXap, _device);
            Assert.Equal(new[] { "Contracts.dll" }, loaded.LoadedDllNames);
            Assert.Equal("Contracts", loaded.EntryDllName);

            object refused = FrameFixture.Ask(Xap("bare.xap", null, contracts), RequestType.LoadXap, _device);
            Assert.Equal("The package has no application manifest.", Assert.IsType<HttpError>(refused).Message);
            refused = FrameFixture.Ask(Xap("noentry.xap", Manifest(null, "Contracts"), contracts), RequestType.LoadXap, _device);
            Assert.Equal("The application manifest names no entry point assembly.", Assert.IsType<HttpError>(refused).Message);

            // the entry part calls the helper part of its package; a second package carries the same parts
            byte[] helper = Dll("XapHelper", il => il.Emit(OpCodes.Ldstr, "from the helper part"));
            // The helper is loaded into a separate collectible context only to get a MethodInfo
            // for the emitted call. At run time the entry resolves XapHelper to the copy loaded
            // from the package.
            MethodInfo helperText = new AssemblyLoadContext("reference", true).LoadFromStream(new MemoryStream(helper)).GetType("XapHelper.Part").GetMethod("Text");
            (string, byte[])[] parts = { ("XapEntry", Dll("XapEntry", il => il.Emit(OpCodes.Call, helperText))), ("XapHelper", helper) };
            // The second package carries the same parts, and loading it must still succeed.
            foreach (string name in new[] { "two-parts.xap", "same-parts.xap" })
            {
                loaded = (IXapDescription)FrameFixture.Ask(Xap(name, Manifest("XapEntry", "XapEntry", "XapHelper"), parts), RequestType.LoadXap, _device);
                Assert.Equal("XapEntry", loaded.EntryDllName);
            }
            Assembly entry = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "XapEntry");
            // Invoking the entry's Text returns the helper's string, so the call crossed from one
            // loaded part to the other.
            Assert.Equal("from the helper part", entry.GetType("XapEntry.Part").GetMethod("Text").Invoke(null, null));
        }

        [Fact]
        public void FeaturePathsPointAtTheFramesWebService()
        {
            // The thumbnail path points at the fixture's web service, while the help path has only
            // the host.
            Assert.Equal(_web + "/readme.txt", _device.PropertyMap[BindingDictionary.Device.ThumbnailPath]);
            Assert.Equal("http://127.0.0.1/help", _device.PropertyMap[BindingDictionary.Device.HelpPath]);
            Put("readme.txt", "read me");
            // As with notes.txt, the file is asked for as the path followed by the entry name.
            Assert.Equal("read me", FrameFixture.Ask(_device.PropertyMap[BindingDictionary.Device.ThumbnailPath] + "/readme.txt", RequestType.HttpGetResource, _device));
        }
    }
}
