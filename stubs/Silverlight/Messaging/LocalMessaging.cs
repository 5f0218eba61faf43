// Stand-in for Silverlight's System.Windows.Messaging: named string messages between processes of
// this machine. A receiver listens on a Unix domain socket named after it in a temp folder; a
// sender connects to that socket, writes the message and reads the receiver's response.
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.Windows.Messaging
{
    public class MessageReceivedEventArgs : EventArgs
    {
        public string Message { get; private set; }
        public string Response { get; set; }

        internal MessageReceivedEventArgs(string message)
        {
            Message = message;
        }
    }

    public class SendCompletedEventArgs : EventArgs
    {
        public string Message { get; internal set; }
        public string Response { get; internal set; }
        public Exception Error { get; internal set; }
    }

    public class ListenFailedException : InvalidOperationException
    {
        public ListenFailedException(string message) : base(message) { }
    }

    public class SendFailedException : InvalidOperationException
    {
        public SendFailedException(string message, Exception inner) : base(message, inner) { }
    }

    internal static class LocalMessageChannel
    {
        public static string PathOf(string receiverName)
        {
            string folder = Path.Combine(Path.GetTempPath(), "silverlight-local-messaging");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, receiverName.Replace('/', '_') + ".sock");
        }

        public static void Write(Stream stream, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text ?? "");
            byte[] length = BitConverter.GetBytes(body.Length);
            stream.Write(length, 0, 4);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        public static string Read(Stream stream)
        {
            byte[] length = new byte[4];
            stream.ReadExactly(length, 0, 4);
            byte[] body = new byte[BitConverter.ToInt32(length, 0)];
            stream.ReadExactly(body, 0, body.Length);
            return Encoding.UTF8.GetString(body);
        }
    }

    public sealed class LocalMessageReceiver : IDisposable
    {
        private Socket _listener;

        public string ReceiverName { get; private set; }
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Names here are machine-wide and any sender may reach them; Silverlight's one-argument
        /// constructor scopes the name to the application's domain.
        /// </summary>
        public LocalMessageReceiver(string receiverName)
        {
            ReceiverName = receiverName;
        }

        /// <summary>
        /// Starts listening; a name another receiver of this machine listens on fails.
        /// </summary>
        public void Listen()
        {
            string path = LocalMessageChannel.PathOf(ReceiverName);
            if (File.Exists(path))
            {
                using (Socket probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
                {
                    try
                    {
                        probe.Connect(new UnixDomainSocketEndPoint(path));
                        throw new ListenFailedException("A receiver already listens on " + ReceiverName);
                    }
                    catch (SocketException)
                    {
                        File.Delete(path); // left by a receiver that has ended
                    }
                }
            }
            Socket listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                listener.Bind(new UnixDomainSocketEndPoint(path));
            }
            catch (SocketException ex)
            {
                listener.Dispose();
                throw new ListenFailedException(ex.Message);
            }
            listener.Listen(16);
            _listener = listener;
            new Thread(() => AcceptLoop(listener, path)) { IsBackground = true }.Start();
        }

        private void AcceptLoop(Socket listener, string path)
        {
            try
            {
                while (true)
                {
                    using (Socket client = listener.Accept())
                    using (NetworkStream stream = new NetworkStream(client))
                    {
                        try
                        {
                            MessageReceivedEventArgs args = new MessageReceivedEventArgs(LocalMessageChannel.Read(stream));
                            EventHandler<MessageReceivedEventArgs> handler = MessageReceived;
                            if (handler != null)
                            {
                                // Raised here on the background accept thread; Silverlight raises
                                // MessageReceived on the UI thread.
                                handler(this, args);
                            }
                            LocalMessageChannel.Write(stream, args.Response);
                        }
                        catch (IOException) { }
                    }
                }
            }
            catch (Exception) when (_listener == null)
            {
                // disposed
            }
        }

        public void Dispose()
        {
            Socket listener = _listener;
            _listener = null;
            if (listener != null)
            {
                listener.Dispose();
                File.Delete(LocalMessageChannel.PathOf(ReceiverName));
            }
        }
    }

    public sealed class LocalMessageSender
    {
        private Task _last = Task.CompletedTask;

        public string ReceiverName { get; private set; }
        public event EventHandler<SendCompletedEventArgs> SendCompleted;

        public LocalMessageSender(string receiverName)
        {
            ReceiverName = receiverName;
        }

        /// <summary>
        /// Sends in the order of the calls; SendCompleted tells the response or the error.
        /// </summary>
        public void SendAsync(string message)
        {
            // No checks here: a null message is sent as empty text and any length goes through,
            // whereas Silverlight's SendAsync rejects null and messages over 40 kilobytes with an
            // exception.
            lock (this)
            {
                _last = _last.ContinueWith(_ => Send(message));
            }
        }

        private void Send(string message)
        {
            SendCompletedEventArgs args = new SendCompletedEventArgs { Message = message };
            try
            {
                using (Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
                {
                    socket.Connect(new UnixDomainSocketEndPoint(LocalMessageChannel.PathOf(ReceiverName)));
                    using (NetworkStream stream = new NetworkStream(socket))
                    {
                        LocalMessageChannel.Write(stream, message);
                        args.Response = LocalMessageChannel.Read(stream);
                    }
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                args.Error = new SendFailedException("No receiver listens on " + ReceiverName, ex);
            }
            EventHandler<SendCompletedEventArgs> handler = SendCompleted;
            if (handler != null)
            {
                // Raised here on a thread-pool thread; Silverlight raises SendCompleted on the UI
                // thread.
                handler(this, args);
            }
        }
    }
}
