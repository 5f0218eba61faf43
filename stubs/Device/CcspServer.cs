// Stand-in for a frame's CCS-P service: answers each request from the frame's data and keeps the
// values assigned to it; it can also send notifications and drop its connections.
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
    public class CcspServer
    {
        private const byte Query = 0x04, Invoke = 0x08, Assign = 0x40, Adjust = 0x41;
        private const byte Status = 0x12, Response = 0x13;
        private const byte SystemTopology = 0x60, FrameTopology = 0x61;
        private const byte RangeLow = 0x2A, RangeHigh = 0x2B;

        private readonly FrameData _data;
        private readonly List<Stream> _clients = new List<Stream>();
        private TcpListener _listener;

        public int Port { get; private set; }

        /// <summary>
        /// Each request as "command object property" (e.g. "Query 1.0.0 0F").
        /// </summary>
        public event Action<string> Received;

        /// <summary>
        /// Requests are answered while this is set; a reset holds the answers back.
        /// </summary>
        public readonly ManualResetEventSlim Answering = new ManualResetEventSlim(true);

        public int ClientCount
        {
            get { lock (_clients) { return _clients.Count; } }
        }

        public CcspServer(FrameData data)
        {
            _data = data;
        }

        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            CloseConnections();
        }

        public void CloseConnections()
        {
            lock (_clients)
            {
                foreach (Stream client in _clients)
                {
                    client.Dispose();
                }
                _clients.Clear();
            }
        }

        /// <summary>
        /// Sends the current values of the named properties of an object to every client.
        /// </summary>
        public void Notify(string oid, params byte[] properties)
        {
            Dictionary<byte, object> values;
            lock (_data)
            {
                Dictionary<byte, object> obj = _data.Find(oid);
                values = properties.ToDictionary(p => p, p => obj[p]);
            }
            byte[] message = Reply(0, oid, Status, values, null);
            lock (_clients)
            {
                foreach (Stream client in _clients)
                {
                    lock (client)
                    {
                        client.Write(message, 0, message.Length);
                    }
                }
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    NetworkStream stream = client.GetStream();
                    lock (_clients)
                    {
                        _clients.Add(stream);
                    }
                    new Thread(() => Serve(stream)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException)
            {
                // stopped
            }
        }

        private void Serve(Stream stream)
        {
            int txn = 0;
            int[] oid = null;
            byte cmd = 0;
            try
            {
                while (true)
                {
                    byte[] header = ReadExactly(stream, 4);
                    object value = ReadValue(stream, header[2], header[3]);
                    switch (header[1])
                    {
                        case 0x07: txn = (int)value; break;
                        case 0x02: oid = (int[])value; break;
                        case 0x03: cmd = header[2]; break;
                        case 0x04:
                            Received?.Invoke(string.Format("{0} {1} {2:X2}", cmd == Query ? "Query" : cmd == Invoke ? "Invoke" : cmd == Assign ? "Assign" : cmd == Adjust ? "Adjust" : cmd.ToString(), string.Join(".", oid), header[2]));
                            Answering.Wait();
                            byte[] reply = Answer(txn, string.Join(".", oid), cmd, header[2], value);
                            lock (stream)
                            {
                                stream.Write(reply, 0, reply.Length);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is EndOfStreamException)
            {
                lock (_clients)
                {
                    _clients.Remove(stream);
                }
            }
        }

        private byte[] Answer(int txn, string oid, byte cmd, byte property, object argument)
        {
            lock (_data)
            {
                Dictionary<byte, object> obj = _data.Find(oid);
                Dictionary<byte, object> values = new Dictionary<byte, object>();
                string error = null;
                if (cmd == Invoke && property == SystemTopology)
                {
                    values[property] = new[] { UnitRecords(oid) };
                }
                else if (cmd == Invoke && property == FrameTopology)
                {
                    values[property] = new[] { DeviceRecords(oid) };
                }
                else if (obj == null)
                {
                    error = "No object " + oid;
                }
                else if (cmd == Query && property == 0)
                {
                    foreach (KeyValuePair<byte, object> p in obj.Where(p => p.Key < 0x60))
                    {
                        values[p.Key] = p.Value;
                    }
                }
                else if ((cmd == Query || cmd == Invoke) && obj.ContainsKey(property))
                {
                    values[property] = obj[property];
                }
                else if (cmd == Invoke && _data.Presets.Invoke(obj, property, argument) is Dictionary<byte, object> answer)
                {
                    values = answer;
                }
                else if (cmd == Assign && argument is int && obj.ContainsKey(RangeLow) && ((int)argument < (int)obj[RangeLow] || (int)argument > (int)obj[RangeHigh]))
                {
                    error = string.Format("{0} is out of range {1}..{2}", argument, obj[RangeLow], obj[RangeHigh]);
                }
                else if (cmd == Assign && argument != null)
                {
                    values[property] = obj[property] = argument;
                }
                else if (cmd == Adjust && argument is int && obj.ContainsKey(property))
                {
                    values[property] = obj[property] = (int)obj[property] + (int)argument;
                }
                else
                {
                    error = string.Format("Object {0} has no property 0x{1:X2}", oid, property);
                }
                return Reply(txn, oid, Response, values, error);
            }
        }

        /// <summary>
        /// SYSTEM_TOPOLOGY: per unit below oid, unit id (i32), 6 reserved bytes, name length (u16),
        /// name. A unit has no sub-units, so it answers an empty record list.
        /// </summary>
        private byte[] UnitRecords(string oid)
        {
            MemoryStream records = new MemoryStream();
            if (oid.Split('.').Length == 1)
            {
                foreach (KeyValuePair<int, Dictionary<byte, object>> unit in _data.Children(oid))
                {
                    WriteInt(records, unit.Key);
                    records.Write(new byte[6], 0, 6);
                    WriteString(records, Name(unit.Value));
                }
            }
            return records.ToArray();
        }

        /// <summary>
        /// FRAME_TOPOLOGY: per device below a unit, frame id, device id, property mask and capability
        /// mask (i32 each), an empty property block (u16 0), name length (u16), name.
        /// </summary>
        private byte[] DeviceRecords(string oid)
        {
            MemoryStream records = new MemoryStream();
            int frameId = int.Parse(oid.Split('.').Last());
            foreach (KeyValuePair<int, Dictionary<byte, object>> device in _data.Children(oid))
            {
                WriteInt(records, frameId);
                WriteInt(records, device.Key);
                WriteInt(records, 0);
                WriteInt(records, 0);
                records.WriteByte(0);
                records.WriteByte(0);
                WriteString(records, Name(device.Value));
            }
            return records.ToArray();
        }

        private static string Name(Dictionary<byte, object> obj)
        {
            object name;
            return obj.TryGetValue(0x02, out name) ? (string)name : "";
        }

        /// <summary>
        /// A reply (or, with transaction 0 and Status, a notification): transaction, object,
        /// command, the properties or an error, and the flush that ends it.
        /// </summary>
        public static byte[] Reply(int txn, string oid, byte cmd, Dictionary<byte, object> values, string error)
        {
            MemoryStream message = new MemoryStream();
            Frame(message, 0x07, 0x00, txn);
            Frame(message, 0x02, 0xFF, oid.Split('.').Select(int.Parse).ToArray());
            message.Write(new byte[] { 0, 0x03, cmd, 0 }, 0, 4);
            if (error != null)
            {
                Frame(message, 0xFF, 0x01, error);
            }
            else
            {
                foreach (KeyValuePair<byte, object> p in values)
                {
                    Frame(message, 0x04, p.Key, p.Value);
                }
            }
            message.Write(new byte[] { 0, 0x04, 0, 0 }, 0, 4);
            return message.ToArray();
        }

        private static void Frame(Stream stream, byte msgType, byte code, object value)
        {
            stream.WriteByte(0);
            stream.WriteByte(msgType);
            stream.WriteByte(code);
            if (value is int)
            {
                stream.WriteByte(0x04);
                WriteInt(stream, (int)value);
            }
            else if (value is string)
            {
                stream.WriteByte(0x10);
                WriteString(stream, (string)value);
            }
            else if (value is byte[])
            {
                stream.WriteByte(0x10);
                WriteBytes(stream, (byte[])value);
            }
            else if (value is int[])
            {
                int[] list = (int[])value;
                stream.WriteByte(0x84);
                WriteShort(stream, list.Length);
                foreach (int item in list)
                {
                    WriteInt(stream, item);
                }
            }
            else
            {
                byte[][] list = (byte[][])value;
                stream.WriteByte(0x90);
                WriteShort(stream, list.Length);
                foreach (byte[] item in list)
                {
                    WriteBytes(stream, item);
                }
            }
        }

        private static void WriteShort(Stream stream, int value)
        {
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }

        private static void WriteInt(Stream stream, int value)
        {
            WriteShort(stream, value >> 16);
            WriteShort(stream, value);
        }

        private static void WriteBytes(Stream stream, byte[] bytes)
        {
            WriteShort(stream, bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteString(Stream stream, string text)
        {
            WriteBytes(stream, Encoding.UTF8.GetBytes(text));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        private static int ReadShort(Stream stream)
        {
            byte[] b = ReadExactly(stream, 2);
            return (b[0] << 8) | b[1];
        }

        private static int ReadInt(Stream stream)
        {
            byte[] b = ReadExactly(stream, 4);
            return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        }

        /// <summary>
        /// The value of a frame by its data type: Int16 and Int32 as int, String as string (or
        /// byte[] for codes from 0x60), the lists as int[] and byte[][].
        /// </summary>
        private static object ReadValue(Stream stream, byte code, byte dataType)
        {
            switch (dataType)
            {
                case 0x00: return null;
                case 0x02: return ReadShort(stream);
                case 0x04: return ReadInt(stream);
                case 0x10:
                    byte[] bytes = ReadExactly(stream, ReadShort(stream));
                    return code < 0x60 ? (object)Encoding.UTF8.GetString(bytes) : bytes;
                case 0x82: return Enumerable.Range(0, ReadShort(stream)).Select(i => ReadShort(stream)).ToArray();
                case 0x84: return Enumerable.Range(0, ReadShort(stream)).Select(i => ReadInt(stream)).ToArray();
                case 0x90: return Enumerable.Range(0, ReadShort(stream)).Select(i => ReadExactly(stream, ReadShort(stream))).ToArray();
                default: throw new IOException("Unknown data type " + dataType);
            }
        }
    }
}
