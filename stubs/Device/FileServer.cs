// Stand-in for a frame's file-transfer service: frames of a 4-byte key, a 4-byte big-endian
// length and a value, acting on a folder of this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    public class FileServer
    {
        private const int Chunk = 65536;
        private static readonly byte[] Empty = new byte[4];

        private readonly string _root;
        private readonly List<TcpListener> _listeners = new List<TcpListener>();

        public FileServer(string root)
        {
            _root = root;
            Directory.CreateDirectory(root);
        }

        public void Start(params int[] ports)
        {
            foreach (int port in ports)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                _listeners.Add(listener);
                new Thread(() => AcceptLoop(listener)) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            foreach (TcpListener listener in _listeners)
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// The local path of a frame path such as "/user/users.xml".
        /// </summary>
        public string PathOf(string framePath)
        {
            return Path.Combine(_root, framePath.TrimStart('/'));
        }

        private void AcceptLoop(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client.GetStream())) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // stopped
            }
        }

        private void Serve(NetworkStream stream)
        {
            string putPath = null;
            int putSize = 0;
            MemoryStream putData = null;
            try
            {
                while (true)
                {
                    byte[] header = new byte[8];
                    stream.ReadExactly(header, 0, 8);
                    string key = Encoding.ASCII.GetString(header, 0, 4).TrimEnd('\0');
                    int length = (header[4] << 24) | (header[5] << 16) | (header[6] << 8) | header[7];
                    byte[] value = new byte[length];
                    stream.ReadExactly(value, 0, length);
                    string text = Encoding.UTF8.GetString(value);
                    switch (key)
                    {
                        case "Rst":
                            putPath = null;
                            Write(stream, "Ack", Empty);
                            break;
                        case "Name":
                            putPath = PathOf(text);
                            putData = new MemoryStream();
                            Write(stream, "Ack", Empty);
                            break;
                        case "Size":
                            putSize = BigEndian(value);
                            Write(stream, "Ack", Empty);
                            break;
                        case "Data":
                            putData.Write(value, 0, length);
                            if (putData.Length == putSize)
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(putPath));
                                File.WriteAllBytes(putPath, putData.ToArray());
                            }
                            Write(stream, "Ack", Empty);
                            break;
                        case "FGet":
                            SendFile(stream, PathOf(text));
                            break;
                        case "List":
                            SendList(stream, PathOf(text));
                            break;
                        case "Dele":
                            Answer(stream, File.Exists(PathOf(text)), () => File.Delete(PathOf(text)));
                            break;
                        case "MDir":
                            Answer(stream, true, () => Directory.CreateDirectory(PathOf(text)));
                            break;
                        case "Cmd":
                            SendOutput(stream, text);
                            break;
                        default:
                            Write(stream, "Nack", Empty);
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is EndOfStreamException || ex is ObjectDisposedException)
            {
                // the client closed the connection
            }
        }

        private static void Answer(Stream stream, bool possible, Action action)
        {
            if (possible)
            {
                action();
            }
            Write(stream, possible ? "Ack" : "Nack", Empty);
        }

        /// <summary>
        /// Size, the data in chunks, Opts (8 when the file is read-only, else 6), then Ack; Nack
        /// for a missing file.
        /// </summary>
        private static void SendFile(Stream stream, string path)
        {
            if (!File.Exists(path))
            {
                Write(stream, "Nack", Empty);
                return;
            }
            byte[] data = File.ReadAllBytes(path);
            Write(stream, "Size", BigEndian(data.Length));
            for (int offset = 0; offset < data.Length; offset += Chunk)
            {
                Write(stream, "Data", data.Skip(offset).Take(Chunk).ToArray());
            }
            bool readOnly = (File.GetUnixFileMode(path) & UnixFileMode.UserWrite) == 0;
            Write(stream, "Opts", BigEndian(readOnly ? 8 : 6));
            Write(stream, "Ack", Empty);
        }

        private static void SendList(Stream stream, string path)
        {
            if (!Directory.Exists(path))
            {
                Write(stream, "Nack", Empty);
                return;
            }
            foreach (string dir in Directory.GetDirectories(path).OrderBy(d => d))
            {
                Write(stream, "Dir", Encoding.UTF8.GetBytes(Path.GetFileName(dir)));
            }
            foreach (string file in Directory.GetFiles(path).OrderBy(f => f))
            {
                Write(stream, "File", Encoding.UTF8.GetBytes(Path.GetFileName(file)));
            }
            Write(stream, "Ack", Empty);
        }

        /// <summary>
        /// The commands it knows: "ls [path]" lists a folder, "echo text" answers the text. The
        /// output comes as Size and Data before the Ack; an unknown command is refused.
        /// </summary>
        private void SendOutput(Stream stream, string command)
        {
            string[] words = command.Split(' ', 2);
            string output;
            if (words[0] == "ls")
            {
                string path = PathOf(words.Length > 1 ? words[1] : "/");
                output = string.Join("\n", Directory.GetFileSystemEntries(path).Select(Path.GetFileName).OrderBy(n => n));
            }
            else if (words[0] == "echo")
            {
                output = words.Length > 1 ? words[1] : "";
            }
            else
            {
                Write(stream, "Nack", Empty);
                return;
            }
            byte[] data = Encoding.UTF8.GetBytes(output);
            Write(stream, "Size", BigEndian(data.Length));
            if (data.Length > 0)
            {
                Write(stream, "Data", data);
            }
            Write(stream, "Ack", Empty);
        }

        private static void Write(Stream stream, string key, byte[] value)
        {
            byte[] frame = new byte[8 + value.Length];
            Encoding.ASCII.GetBytes(key).CopyTo(frame, 0);
            BigEndian(value.Length).CopyTo(frame, 4);
            value.CopyTo(frame, 8);
            stream.Write(frame, 0, frame.Length);
        }

        private static byte[] BigEndian(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static int BigEndian(byte[] value)
        {
            return (value[0] << 24) | (value[1] << 16) | (value[2] << 8) | value[3];
        }
    }
}
