// Stand-in for the desktop log server: prints the log messages the clients send over local
// messaging, and sends each line typed on standard input (Start, Stop, Filter@<mask>, Dump,
// Turn Probe On, Turn Probe Off) as a command to every client it has heard from.
using System;
using System.Collections.Generic;
using System.Windows.Messaging;

static class Program
{
    static readonly SortedSet<string> Clients = new SortedSet<string>();

    static int Main()
    {
        LocalMessageReceiver receiver = new LocalMessageReceiver("LogServer");
        receiver.MessageReceived += (s, e) =>
        {
            // instanceId|messageId|frameUri|category|text; message id 0 introduces a client
            string[] parts = e.Message.Split('|', 5);
            if (parts.Length < 5)
            {
                Console.WriteLine("? " + e.Message);
                return;
            }
            lock (Clients)
            {
                Clients.Add(parts[0]);
            }
            Console.WriteLine(parts[1] == "0"
                ? string.Format("client {0} connected (frame {1})", parts[0], parts[2])
                : string.Format("[{0}] #{1} {2}: {3}", parts[0], parts[1], parts[3], parts[4]));
        };
        receiver.Listen();
        Console.WriteLine("log server listening");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0)
            {
                continue;
            }
            List<string> clients;
            lock (Clients)
            {
                clients = new List<string>(Clients);
            }
            foreach (string client in clients)
            {
                LocalMessageSender sender = new LocalMessageSender("LogClient_" + client);
                sender.SendCompleted += (s, e) => Console.WriteLine(e.Error == null
                    ? string.Format("sent '{0}' to client {1}", e.Message, client)
                    : string.Format("client {0} gone", client));
                sender.SendAsync(line.Trim());
            }
        }
        receiver.Dispose();
        return 0;
    }
}
