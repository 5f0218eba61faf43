// Stand-in for a frame (the device). Usage: Device <ccsp-port> [data-file] [folder] [web-folder]
// Serves CCS-P on 127.0.0.1:<ccsp-port> from the data file (frame.json beside the program by
// default), and file transfer on 127.0.0.1:4518 and 4519 over the folder (files beside the
// program by default, which holds the frame's user/users.xml), and its web service on
// 127.0.0.1:8080 over the web folder (web beside the program by default). Lines on standard input: "set <oid> <PROPERTY> <value>" changes a property and notifies
// the clients; "close" drops the clients' connections. It serves until it is stopped.
using System;
using System.IO;
using DeviceStandIn;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Device <ccsp-port> [data-file]");
            return 2;
        }
        string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "frame.json");
        FrameData data = FrameData.Parse(File.ReadAllText(dataFile));
        CcspServer ccsp = new CcspServer(data);
        ccsp.Start(int.Parse(args[0]));
        Console.WriteLine("CCS-P on 127.0.0.1:{0}, {1} objects from {2}", ccsp.Port, data.Objects.Count, dataFile);
        string folder = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "files");
        new FileServer(folder).Start(4518, 4519);
        Console.WriteLine("file transfer on 127.0.0.1:4518 and 4519 over {0}", folder);
        string web = args.Length > 3 ? args[3] : Path.Combine(AppContext.BaseDirectory, "web");
        new WebServer(web).Start(8080);
        Console.WriteLine("web service on 127.0.0.1:8080 over {0}", web);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Trim().Split(' ', 4);
            if (words[0] == "set" && words.Length == 4)
            {
                byte code = FrameData.Codes[words[2]];
                int number;
                lock (data)
                {
                    data.Objects[words[1]][code] = int.TryParse(words[3], out number) ? (object)number : words[3];
                }
                ccsp.Notify(words[1], code);
                Console.WriteLine("notified {0} {1}={2}", words[1], words[2], words[3]);
            }
            else if (words[0] == "close")
            {
                ccsp.CloseConnections();
                Console.WriteLine("connections closed");
            }
        }
        // Without a console it serves until it is stopped.
        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        return 0;
    }
}
