// Does the Silverlight host's part: creates the application with the init parameters given on the
// command line (key=value, e.g. ControllerIP=127.0.0.1), raises Startup, and lets the dispatcher
// run until Enter is pressed or, without a console input, until the process is stopped.
using System;
using System.Linq;
using System.Threading;
using Jalvelin.VALRETEC.CCS.Client.FlexAppSettings;

static class Program
{
    static void Main(string[] args)
    {
        App app = new App();
        app.UnhandledException += (s, e) => Console.Error.WriteLine("Unhandled: " + e.ExceptionObject.Message);
        app.RaiseStartup(args.Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : ""));
        Console.WriteLine("Started; press Enter to stop.");
        if (Console.ReadLine() == null)
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
