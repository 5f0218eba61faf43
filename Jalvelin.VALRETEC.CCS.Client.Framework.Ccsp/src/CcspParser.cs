/*
 * Decodes a stream of CCSP messages kept in one reusable byte buffer with a small state machine,
 * and raises Update with a transaction number, an object id path and a property dictionary. Reset
 * hands out the buffer and asks for a 4-byte header at its start. The caller fills the requested
 * bytes and calls Parse, which runs the current state delegate on them. Each state reads its
 * bytes, stores the next state in state and the byte count it needs in count, and returns where
 * those bytes go. That is 0 after a complete value, so each message starts over at the buffer
 * start, or the end of the current bytes while a value is still being gathered. Decoded values
 * pass through the parsePacket overloads and parsePayload, which track the current transaction,
 * object and command and collect properties until a terminator or a new transaction flushes them.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    public class CcspParser
    {
        /// <summary>
        /// Holds one message at a time: the 4-byte header at positions 0 to 3, then its value
        /// bytes; list elements are appended one after another, so a whole list must fit.
        /// </summary>
        private byte[] buf;
        /// <summary>
        /// Current transaction number; 0 until a Transaction message sets it, and set back to 0 by
        /// an unrecognised message type.
        /// </summary>
        private int txn = 0;
        /// <summary>
        /// Object id path of the current target, set by an Object message whose byte 2 is 255;
        /// while it is null, Payload properties are ignored.
        /// </summary>
        private int[] obj = null;
        /// <summary>
        /// Command of the current object; Payload properties are collected only while this and obj
        /// are both set.
        /// </summary>
        private CmdType? cmd = null;
        /// <summary>
        /// Collected properties; after each Update a new dictionary replaces it rather than
        /// clearing it, so a handler may keep the one it received.
        /// </summary>
        private Dictionary<PropType, object> properties = new Dictionary<PropType, object>();
        /// <summary>
        /// Next step of the state machine: it gets the buffer, the start of its bytes and their
        /// length, and returns where the next bytes go, or -1 to stop; null means stopped until
        /// Reset.
        /// </summary>
        private Func<byte[], int, int, int> state;
        /// <summary>
        /// Bytes the next state needs; Parse turns it into the end position those bytes must reach.
        /// </summary>
        private int count = 0;
        /// <summary>
        /// Position of the next element while a list is being filled.
        /// </summary>
        private int index = 0;
        /// <summary>
        /// Start of the bytes the next state reads.
        /// </summary>
        private int lastOffset = 0;
        /// <summary>
        /// List under construction; it holds strings or byte arrays depending on the property byte.
        /// </summary>
        private Object[] array;

        /// <summary>
        /// Event of parsed data after parsing from binary byte.
        /// </summary>
        public event Action<int, int[], Dictionary<PropType, object>> Update;

        /// <summary>
        /// Constructor of CcspParser
        /// </summary>
        /// <param name="bufferSize">buffer size of binray data</param>
        public CcspParser(int bufferSize)
        {
            // The size caps a single message, including a whole list; Parse stops when a state
            // asks for bytes past the end.
            buf = new byte[bufferSize];
        }

        /// <summary>
        /// parse ccsp packet data
        /// </summary>
        /// <param name="offset">offset of ccsp packet data</param>
        /// <param name="length">length of ccsp packet data</param>
        /// <returns>
        ///  1: one parsing step completed
        ///  0: parsing stopped or nothing pending
        ///  negative: count of bytes still missing, negated
        /// </returns>
        public int Parse(ref int offset, ref int length)
        {
            // The pending state runs only once length equals count, the end position of the bytes
            // it needs; for example, after a header that announces an Int16, count is 6, so Parse
            // must get length 6 and the state reads buffer[4] and buffer[5].
            if(state != null && count == length)
            {
                // The state receives only the bytes since lastOffset; earlier bytes such as the
                // header stay readable at their fixed positions.
                offset = state(buf, lastOffset, length - lastOffset);
                // A next request that would not fit behind offset in the buffer stops the parser,
                // which then returns 0 just like a failed state.
                if(offset >= 0 && (count < 0 || count > buf.Length - offset))
                {
                    state = null;
                    offset = -1;
                }
                // On success, offset and length tell the caller where to write the next bytes and
                // how many; count becomes their end, which is the value the next Parse call must
                // pass as length.
                lastOffset = offset;
                length = count;
                count += offset;
                return offset >= 0 ? 1 : 0;
            }
            else if(state != null && length < count)
            {
                // Negated shortfall: with count 6 and length 5 the result is -1.
                return length - count;
            }
            // Reached when stopped, or when length is past count.
            return 0;
        }

        /// <summary>
        /// reset parser context
        /// </summary>
        /// <param name="offset">starting offset of buf array</param>
        /// <param name="length">length to be parsed of buf array</param>
        /// <returns>the buf array handed to parser</returns>
        public byte[] Reset(out int offset, out int length)
        {
            txn = 0;
            obj = null;
            cmd = null;
            // A new dictionary, so one handed to an earlier Update is left alone.
            properties = new Dictionary<PropType, object>();
            // Every message starts with a 4-byte header at buffer position 0.
            state = parseHeader;
            count = 4;
            lastOffset = 0;
            offset = 0;
            length = 4;
            return buf;
        }
#region Private methods
        /// <summary>
        /// Applies a decoded value to the current context according to the message type in
        /// buffer[1]: a property of a Payload, an error, or, for any other type, dropping the
        /// transaction and object. It returns 0, which makes the next header start at buffer
        /// position 0.
        /// </summary>
        private int parsePayload(byte[] buffer, object value)
        {
            switch((MsgType)buffer[1])
            {
            case MsgType.Payload:
                if(obj != null && cmd != null)
                {
                    // Property byte 0 ends a property set and flushes the collected properties;
                    // other bytes are property ids, and a repeated id keeps its last value.
                    switch(buffer[2])
                    {
                    case 0:
                        if (properties.Count > 0)
                        {
                            Update(txn, obj, properties);
                            properties = new Dictionary<PropType, object>();
                        }
                        break;
                    default:
                        properties[(PropType)buffer[2]] = value;
                        break;
                    }
                }
                break;
            case MsgType.Error:
                // Error details are stored whether or not an object and command are current, and
                // go out with the next flush.
                properties[PropType.ERROR] = buffer[2];
                properties[PropType.ERRORDATA] = value;
                break;
            default:
                // Any other message type drops the context, so later properties are ignored until
                // an Object message sets an object again.
                txn = 0;
                obj = null;
                break;
            }
            return 0;
        }

        /// <summary>
        /// Handles a header-only message (DataType.Null): a Command sets the current command when
        /// an object is current, and any other type goes to parsePayload with a null value.
        /// </summary>
        private int parsePacket(byte[] buffer)
        {
            switch((MsgType)buffer[1])
            {
            case MsgType.Command:
                switch((CmdType)buffer[2])
                {
                // Reply-type commands start a fresh property set and discard the properties
                // gathered so far.
                case CmdType.Status:
                case CmdType.Response:
                case CmdType.InvokeResponse:
                    if(obj != null)
                    {
                        cmd = (CmdType)buffer[2];
                        properties.Clear();
                    }
                    break;
                // Request-type commands keep the collected properties.
                case CmdType.Query:
                case CmdType.Invoke:
                case CmdType.Assign:
                case CmdType.Adjust:
                    if(obj != null) cmd = (CmdType)buffer[2];
                    break;
                default:
                    // An unrecognised command clears cmd, which stops property collection.
                    if(obj != null) cmd = null;
                    break;
                }
                break;
            default:
                parsePayload(buffer, null);
                break;
            }
            return 0;
        }

        /// <summary>
        /// Handles an Int16 or Int32 value: a Transaction message switches the transaction number,
        /// and other types pass the boxed value to parsePayload.
        /// </summary>
        private int parsePacket(byte[] buffer, int value)
        {
            switch((MsgType)buffer[1])
            {
            case MsgType.Transaction:
                // Pending properties are flushed under the old number before switching; a repeated
                // number changes nothing.
                if(txn != value)
                {
                    if(properties.Count > 0)
                    {
                        Update(txn, obj, properties);
                        properties = new Dictionary<PropType, object>();
                    }
                    txn = value;
                }
                break;
            default:
                parsePayload(buffer, value);
                break;
            }
            return 0;
        }

        /// <summary>
        /// Handles an integer list: an Object message selects the object id path, and other types
        /// pass the list to parsePayload.
        /// </summary>
        private int parsePacket(byte[] buffer, int[] value)
        {
            switch((MsgType)buffer[1])
            {
            case MsgType.Object:
                // Only byte 2 equal to 255 selects the path; any other value clears the object.
                // Either way the command is reset, so a new Command message must follow before
                // properties are kept.
                obj = buffer[2] == 255 ? value : null;
                cmd = null;
                break;
            default:
                parsePayload(buffer, value);
                break;
            }
            return 0;
        }

        /// <summary>
        /// Reads the header in buffer[0..3]: byte 0 must be 0, byte 1 is the message type, byte 2 a
        /// command or property id, and byte 3 the data type, which picks the next state.
        /// </summary>
        private int parseHeader(byte[] buffer, int offset, int length)
        {
            if(buffer[0] != 0)
            {
                state = null;
                return -1;
            }
            // Returning offset + length places the value directly after the header, at position 4.
            switch((DataType)buffer[3])
            {
            case DataType.Null:
                // A Null data type carries no value, so the message is handled now and the next
                // header goes to position 0.
                state = parseHeader;
                count = 4;
                return parsePacket(buffer);
            case DataType.Int16:
                state = parseInt16;
                count = 2;
                break;
            case DataType.Int32:
                state = parseInt32;
                count = 4;
                break;
            case DataType.String:
            case DataType.Int16List:
            case DataType.Int32List:
            case DataType.StringList:
                // Strings and lists first read a 2-byte big-endian count.
                state = parseCount;
                count = 2;
                break;
            default:
                // An unknown data type stops the parser.
                state = null;
                return -1;
            }
            return offset + length;
        }

        private int parseInt16(byte[] buffer, int offset, int length)
        {
            // Big-endian without sign extension: bytes 0x01 0x02 give 258, and 0xFF 0xFF give
            // 65535.
            int value = (buffer[4] << 8) + buffer[5];
            state = parseHeader;
            count = 4;
            return parsePacket(buffer, value);
        }

        private int parseInt32(byte[] buffer, int offset, int length)
        {
            // Big-endian; a first byte of 0x80 or more yields a negative number, and bytes 0x00
            // 0x00 0x01 0x00 give 256.
            int value = (buffer[4] << 24);
            value += (buffer[5] << 16);
            value += (buffer[6] << 8);
            value += buffer[7];
            state = parseHeader;
            count = 4;
            return parsePacket(buffer, value);
        }

        /// <summary>
        /// Turns the 2-byte count at buffer[4..5] into the next request: a string asks for that
        /// many bytes, an Int16 list for two per element and an Int32 list for four, so a count of
        /// 3 for an Int32 list asks for 12 bytes.
        /// </summary>
        private int parseCount(byte[] buffer, int offset, int length)
        {
            switch((DataType)buffer[3])
            {
            case DataType.String:
                state = parseString;
                count = ((buffer[4] << 8) + buffer[5]);
                break;
            case DataType.Int16List:
                state = parseInt16List;
                count = ((buffer[4] << 8) + buffer[5]) << 1;
                break;
            case DataType.Int32List:
                state = parseInt32List;
                count = ((buffer[4] << 8) + buffer[5]) << 2;
                break;
            case DataType.StringList:
                // Property ids below 0x60 carry text and ids of 0x60 or more carry raw bytes;
                // parseString uses the same split.
                if(buffer[2] < 0x60)
                {
                    array = new string[(buffer[4] << 8) + buffer[5]];
                    state = parseStringCount;
                }
                else
                {
                    array = new byte[(buffer[4] << 8) + buffer[5]][];
                    state = parseBufferCount;
                }
                // Each list element is preceded by its own 2-byte length.
                if(array.Length > 0)
                {
                    index = 0;
                    count = 2;
                }
                else
                {
                    // An empty list is delivered at once, and the next message starts over at
                    // position 0.
                    state = parseHeader;
                    count = 4;
                    return parsePayload(buffer, array);
                }
                break;
            default:
                state = null;
                return -1;
            }
            return offset + length;
        }

        private int parseString(byte[] buffer, int offset, int length)
        {
            if(buffer[2] < 0x60)
            {
                // Decodes every byte from offset as UTF-8; a count of zero yields an empty string.
                string value = Encoding.UTF8.GetString(buffer, offset, length);
                state = parseHeader;
                count = 4;
                return parsePayload(buffer, value);
            }
            else
            {
                // A copy is taken because buf is overwritten by the next message.
                byte[] value = new byte[length];
                Buffer.BlockCopy(buffer, offset, value, 0, length);
                state = parseHeader;
                count = 4;
                return parsePayload(buffer, value);
            }
        }

        private int parseInt16List(byte[] buffer, int offset, int length)
        {
            // length is the element count times two, so length >> 1 restores the count; each
            // element is read big-endian.
            int[] value = new int[length>>1];
            for(int i = 0; i < value.Length; ++i)
            {
                value[i] = buffer[offset++] << 8;
                value[i] += buffer[offset++];
            }
            state = parseHeader;
            count = 4;
            return parsePacket(buffer, value);
        }

        private int parseInt32List(byte[] buffer, int offset, int length)
        {
            // length >> 2 restores the element count; each element is four big-endian bytes.
            int[] value = new int[length>>2];
            for(int i = 0; i < value.Length; ++i)
            {
                value[i] = buffer[offset++] << 24;
                value[i] += buffer[offset++] << 16;
                value[i] += buffer[offset++] << 8;
                value[i] += buffer[offset++];
            }
            state = parseHeader;
            count = 4;
            return parsePacket(buffer, value);
        }

        /// <summary>
        /// Reads an element's 2-byte length at the current position and asks for that many bytes
        /// right after it.
        /// </summary>
        private int parseBufferCount(byte[] buffer, int offset, int length)
        {
            state = parseBufferList;
            count = ((buffer[offset] << 8) + buffer[offset + 1]);
            return offset + length;
        }

        private int parseBufferList(byte[] buffer, int offset, int length)
        {
            // Copies the element out of buf, so later messages cannot change it.
            array[index] = new byte[length];
			Buffer.BlockCopy(buffer, offset, (byte[])array[index++], 0, length);
            // More elements follow: ask for the next 2-byte length right behind this element, so
            // the list keeps growing in buf until it ends and the next header goes back to 0.
            if(index < array.Length)
            {
                state = parseBufferCount;
                count = 2;
                return offset + length;
            }
            state = parseHeader;
            count = 4;
            return parsePayload(buffer, array);
        }

        private int parseStringCount(byte[] buffer, int offset, int length)
        {
            state = parseStringList;
            count = ((buffer[offset] << 8) + buffer[offset + 1]);
            return offset + length;
        }

        private int parseStringList(byte[] buffer, int offset, int length)
        {
            // Works like parseBufferList, except that each element is decoded as UTF-8.
            array[index++] = Encoding.UTF8.GetString(buffer, offset, length);
            if(index < array.Length)
            {
                state = parseStringCount;
                count = 2;
                return offset + length;
            }
            state = parseHeader;
            count = 4;
            return parsePayload(buffer, array);
        }
        #endregion
    }
}
