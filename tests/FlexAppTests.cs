using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.IO.IsolatedStorage;
using Jalvelin.VALRETEC.CCS.Client.FlexAppSettings;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceContracts;
using Jalvelin.VALRETEC.CCS.Client.Framework.Serialization;
using Jalvelin.VALRETEC.CCS.Client.Modules.Infrastructure;
using Xunit;

namespace Tests
{
    public class FlexAppTests
    {
        [Fact]
        public void TheEnvironmentFollowsTheAddress()
        {
            FlexAppEnvironment environment = FlexAppEnvironment.Instance;
            // With a bare address, port 80 is assumed and the bin address is ClientBin under the
            // site root.
            environment.Initialize("127.0.0.1");
            Assert.Equal("127.0.0.1", environment.WebServiceComputerName);
            Assert.Equal("http://127.0.0.1:80/", environment.WebSiteUri);
            Assert.Equal("http://127.0.0.1:80/ClientBin/", environment.WebSiteBinUri);

            // localhost, or no address, stands for this machine
            environment.Initialize("");
            Assert.Equal("127.0.0.1", environment.WebServiceComputerName);
            // A full URI keeps its port, 8080 here; only its host is replaced.
            environment.Initialize("http://localhost:8080/");
            Assert.Equal("http://127.0.0.1:8080/", environment.WebSiteUri);
        }

        /// <summary>
        /// Starts a program of this checkout as built beside the tests, with a temp folder of its
        /// own, so that its local messages stay apart from this process's.
        /// </summary>
        private static Process Run(string project, string temp)
        {
            string bin = AppContext.BaseDirectory;
            // Four levels up from the tests' output folder is the checkout root, and the
            // configuration is the output folder's parent name; e.g. base
            // tests/bin/Release/net10.0/ with project stubs/LogServer gives
            // stubs/LogServer/bin/Release/net10.0/LogServer.dll.
            string dll = Path.Combine(bin, "../../../..", project, "bin", new DirectoryInfo(bin).Parent.Name, "net10.0", Path.GetFileName(project) + ".dll");
            // Runs the dll through dotnet with the path quoted so spaces survive; all three
            // streams are redirected so output can be read and errors checked.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.GetFullPath(dll) + "\"") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["TMPDIR"] = temp;
            return Process.Start(start);
        }

        private static string Line(Process process)
        {
            Task<string> line = process.StandardOutput.ReadLineAsync();
            // Bounded at 10 s; the failure names the process by its arguments, the dll path.
            Assert.True(line.Wait(10000), "no line from " + process.StartInfo.Arguments);
            return line.Result;
        }

        [Fact]
        public void TheStartWithNoFrameAddressOnlyLogsThat()
        {
            // Removes the file FlexSettingsSerializer saves to, so the host starts without one.
            string file = FlexSettingsSerializer.GetApplicationDataPath();
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            string temp = Directory.CreateTempSubdirectory().FullName;
            // Both children get the same temp folder, so the host's log messages reach this log
            // server.
            Process logServer = Run("stubs/LogServer", temp), host = null;
            try
            {
                // The host is started only once the log server reports it is listening.
                Assert.Equal("log server listening", Line(logServer));
                host = Run("examples/FlexHost", temp);
                Assert.Equal("Started; press Enter to stop.", Line(host));
                Assert.Equal("client 1 connected (frame )", Line(logServer));
                // The client reports an empty frame, and its first message is the missing-address
                // notice.
                Assert.Equal("[1] #1 FlexShell: No frame address: give ControllerIP in the init parameters", Line(logServer));
            }
            finally
            {
                // host is null if the first check failed before it was started.
                host?.Kill();
                logServer.Kill();
            }
            // Read after both are killed: the host must have written nothing to its error stream.
            Assert.Equal("", host.StandardError.ReadToEnd());
        }

        [Fact]
        public void TheStoredThemeSelectsTheStyle()
        {
            // User, domain and assembly scope; the theme entry storagesettings is removed so the
            // import starts from 0.
            IsolatedStorageFile store = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Domain | IsolatedStorageScope.Assembly, null, null);
            if (store.FileExists("storagesettings"))
            {
                store.DeleteFile("storagesettings");
            }
            Assert.Equal(0, ThemeSerializer.ImportThemeSettings());

            // 1 selects the generic style and White; 2 below selects a style whose path contains
            // DarkStyle, and Dark.
            ThemeSerializer.ExportThemeSettings(1);
            Assert.Equal(1, ThemeSerializer.ImportThemeSettings());
            Assert.Equal("/Jalvelin.VALRETEC.CCS.Client.Style;component/Themes/Generic.xaml", ThemeSerializer.ImportStyleResources().Source.OriginalString);
            Assert.Equal(HostAppTheme.White, FlexInfo.Instance.Theme);

            ThemeSerializer.ExportThemeSettings(2);
            Assert.Contains("DarkStyle", ThemeSerializer.ImportStyleResources().Source.OriginalString);
            Assert.Equal(HostAppTheme.Dark, FlexInfo.Instance.Theme);
        }

        [Fact]
        public void TheAddressHistoryIsSavedAndLoaded()
        {
            string file = FlexSettingsSerializer.GetApplicationDataPath();
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            // With no file, Load returns an empty list.
            Assert.Empty(FlexSettingsSerializer.Load());

            FlexSettingsSerializer.Save(new List<string> { "127.0.0.1", "127.0.0.2" });
            // The list comes back in the order saved; the file is then deleted so no later test
            // finds it.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, FlexSettingsSerializer.Load());
            File.Delete(file);
        }
    }
}
