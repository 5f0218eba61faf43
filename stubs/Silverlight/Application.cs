// Stand-in for Silverlight's System.Windows.Application: the one application object of the process,
// with its UI dispatcher. An exception that a dispatched delegate throws is raised as
// UnhandledException, as in Silverlight.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; private set; }
        public bool Handled { get; set; }

        public ApplicationUnhandledExceptionEventArgs(Exception exception)
        {
            ExceptionObject = exception;
        }
    }

    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class Application
    {
        public static Application Current { get; private set; }

        public Dispatcher Dispatcher { get; private set; }

        public ResourceDictionary Resources { get; private set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public event StartupEventHandler Startup;

        public Application()
        {
            Dispatcher = new Dispatcher(OnUnhandledException);
            Resources = new ResourceDictionary();
            Current = this;
        }

        /// <summary>
        /// The host's part: raises Startup on the dispatcher with the page's init parameters.
        /// </summary>
        public void RaiseStartup(IDictionary<string, string> initParams)
        {
            Dispatcher.BeginInvoke(() =>
            {
                StartupEventHandler handler = Startup;
                if (handler != null)
                {
                    handler(this, new StartupEventArgs(initParams));
                }
            });
        }

        /// <summary>
        /// A part of a zip package (such as a downloaded XAP); null when the package has no such
        /// part.
        /// </summary>
        public static StreamResourceInfo GetResourceStream(StreamResourceInfo zipPackageStreamResourceInfo, Uri uriResource)
        {
            Stream package = zipPackageStreamResourceInfo.Stream;
            if (!package.CanSeek)
            {
                // a download: kept in memory, so that each part can be read
                MemoryStream buffer = new MemoryStream();
                package.CopyTo(buffer);
                package = zipPackageStreamResourceInfo.Stream = buffer;
            }
            package.Position = 0;
            using (ZipArchive archive = new ZipArchive(package, ZipArchiveMode.Read, true))
            {
                ZipArchiveEntry entry = archive.GetEntry(uriResource.OriginalString.TrimStart('/'));
                if (entry == null)
                {
                    return null;
                }
                MemoryStream part = new MemoryStream();
                using (Stream stream = entry.Open())
                {
                    stream.CopyTo(part);
                }
                part.Position = 0;
                return new StreamResourceInfo(part, null);
            }
        }

        /// <summary>
        /// Loads the XAML at "/Assembly;component/Path.xaml" onto the component, as the generated
        /// InitializeComponent of a XAML class does.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(";component/");
            System.Reflection.Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == parts[0]);
            Dictionary<string, object> names = new Dictionary<string, object>();
            XamlLoader.Fill(component, XamlLoader.Load(assembly, parts[1]), names);
            ((FrameworkElement)component).NameScope = names;
        }

        private void OnUnhandledException(Exception exception)
        {
            EventHandler<ApplicationUnhandledExceptionEventArgs> handler = UnhandledException;
            if (handler != null)
            {
                handler(this, new ApplicationUnhandledExceptionEventArgs(exception));
            }
            else
            {
                Console.Error.WriteLine("Unhandled exception on the dispatcher: " + exception);
            }
        }
    }
}
