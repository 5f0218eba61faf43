/*
 * Serializes protocol messages into byte arrays. Every packet starts with a four-byte header: a
 * zero byte, the message type, a byte carrying the command or property code (0 for transactions,
 * 0xFF for identifiers), and the data type. Scalars follow as big-endian values. Strings, byte
 * blobs and lists follow as a two-byte big-endian count, then their elements. The object overload
 * chooses a typed overload from the payload's runtime type, so callers holding an untyped value
 * can still encode it.
 */
using System;
using System.Text;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    public static class CcspEncoder
    {
        /// <summary>
        /// Six bytes: the header, then the value high byte first. For example, 0x1234 gives 00,
        /// Transaction, 00, Int16, 0x12, 0x34.
        /// </summary>
        public static byte[] TransactionPacket(Int16 transaction)
        {
            var data = new byte[]
            {
                0, (byte)MsgType.Transaction, 0, (byte)DataType.Int16
                , (byte)(transaction >> 8), (byte)(transaction)
            };
            return data;
        }

        /// <summary>
        /// Same layout as the Int16 overload, but with a four-byte value written most significant
        /// byte first; 0x01020304 ends with 01 02 03 04.
        /// </summary>
        public static byte[] TransactionPacket(int transaction)
        {
            var data = new byte[]
            {
                0, (byte)MsgType.Transaction, 0, (byte)DataType.Int32
                , (byte)(transaction >> 24), (byte)(transaction >> 16), (byte)(transaction >> 8), (byte)(transaction)
            };
            return data;
        }

        public static byte[] IdentifierPacket(Int16[] identifier)
        {
            // Six bytes of header and count, plus two bytes per identifier. An empty array gives a
            // six-byte packet with a zero count.
            var data = new byte[6 + (identifier.Length * 2)];
            data[0] = 0x00;
            data[1] = (byte)MsgType.Object;
            data[2] = 0xFF;
            data[3] = (byte)DataType.Int16List;
            // The element count is stored in two bytes, so only its low 16 bits reach the packet.
            data[4] = (byte)(identifier.Length >> 8);
            data[5] = (byte)(identifier.Length);
            int identifierDataOffset = 6;
            for (int i = 0; i < identifier.Length; i++)
            {
                // Shifting a negative Int16 sign-extends it, but the byte cast keeps only the low
                // eight bits, so -1 is written as FF FF.
                data[identifierDataOffset++] = (byte)(identifier[i] >> 8);
                data[identifierDataOffset++] = (byte)(identifier[i]);
            }
            return data;
        }

        public static byte[] IdentifierPacket(int[] identifier)
        {
            // Shifting the length left by two reserves four bytes per element.
            var data = new byte[6 + (identifier.Length << 2)];
            data[0] = 0x00;
            data[1] = (byte)MsgType.Object;
            data[2] = 0xFF;
            data[3] = (byte)DataType.Int32List;
            data[4] = (byte)(identifier.Length >> 8);
            data[5] = (byte)(identifier.Length);
            int identifierDataOffset = 6;
            for (int i = 0; i < identifier.Length; i++)
            {
                data[identifierDataOffset++] = (byte)(identifier[i] >> 24);
                data[identifierDataOffset++] = (byte)(identifier[i] >> 16);
                data[identifierDataOffset++] = (byte)(identifier[i] >> 8);
                data[identifierDataOffset++] = (byte)(identifier[i]);
            }
            return data;
        }

        /// <summary>
        /// The command code goes in the third header byte, and the packet carries no data.
        /// </summary>
        public static byte[] CommandPacket(CmdType command)
        {
            var data = new byte[]
            {
                0, (byte)MsgType.Command, (byte)command, (byte)DataType.Null
            };
            return data;
        }

        /// <summary>
        /// Header only, with DataType.Null. The object overload uses this for a null payload.
        /// </summary>
        public static byte[] PayloadPacket(PropType property)
        {
            var data = new byte[]
            {
                0, (byte)MsgType.Payload, (byte)property, (byte)DataType.Null
            };
            return data;
        }

        /// <summary>
        /// A bool is sent as an Int16 of 0 or 1, so it has the same wire form as a numeric 0 or 1.
        /// </summary>
        public static byte[] PayloadPacket(PropType property, bool payload)
        {
            var data = new byte[]
            {
                0, (byte)MsgType.Payload, (byte)property, (byte)DataType.Int16
                , 0, (byte)(payload ? 1 : 0)
            };
            return data;
        }

        public static byte[] PayloadPacket(PropType property, Int16 payload)
        {
            var data = new byte[]
            {
                0, (byte)MsgType.Payload, (byte)property, (byte)DataType.Int16
                , (byte)(payload >> 8), (byte)(payload)
            };
            return data;
        }

        public static byte[] PayloadPacket(PropType property, int payload)
        {
            var data = new byte[]
            {
                0, (byte)MsgType.Payload, (byte)property, (byte)DataType.Int32
                , (byte)(payload >> 24), (byte)(payload >> 16), (byte)(payload >> 8), (byte)(payload)
            };
            return data;
        }

        public static byte[] PayloadPacket(PropType property, String payload)
        {
            // The UTF-8 byte count, not the character count, sizes both the buffer and the header,
            // because non-ASCII characters take more than one byte. For example, "é" is one
            // character but two bytes, giving an 8-byte packet with count 00 02. A null string
            // throws ArgumentNullException here.
            int payloadLen = Encoding.UTF8.GetByteCount(payload);
            var data = new byte[6 + (payloadLen)];
            data[0] = 0x00;
            data[1] = (byte)MsgType.Payload;
            // Casting the property to byte keeps only the low eight bits of its value.
            data[2] = (byte)property;
            data[3] = (byte)DataType.String;
            data[4] = (byte)(payloadLen >> 8);
            data[5] = (byte)(payloadLen);
            Encoding.UTF8.GetBytes(payload, 0, payload.Length, data, 6);
            return data;
        }

        public static byte[] PayloadPacket(PropType property, byte[] payload)
        {
            var data = new byte[6 + payload.Length];
            data[0] = 0x00;
            data[1] = (byte)MsgType.Payload;
            data[2] = (byte)property;
            // Raw bytes get the same String data type and length-prefixed layout as the UTF-8
            // overload. They are copied unchanged, with no encoding.
            data[3] = (byte)DataType.String;
            data[4] = (byte)(payload.Length >> 8);
            data[5] = (byte)(payload.Length);
            payload.CopyTo(data, 6);
            return data;
        }

        public static byte[] PayloadPacket(PropType property, Int16[] payload)
        {
            var data = new byte[6 + (payload.Length << 1)];
            data[0] = 0x00;
            data[1] = (byte)MsgType.Payload;
            data[2] = (byte)property;
            data[3] = (byte)DataType.Int16List;
            data[4] = (byte)(payload.Length >> 8);
            data[5] = (byte)(payload.Length);
            int payloadDataOffset = 6;
            for (int i = 0; i < payload.Length; i++)
            {
                data[payloadDataOffset++] = (byte)(payload[i] >> 8);
                data[payloadDataOffset++] = (byte)(payload[i]);
            }
            return data;
        }

        public static byte[] PayloadPacket(PropType property, int[] payload)
        {
            var data = new byte[6 + (payload.Length << 2)];
            data[0] = 0x00;
            data[1] = (byte)MsgType.Payload;
            data[2] = (byte)property;
            data[3] = (byte)DataType.Int32List;
            data[4] = (byte)(payload.Length >> 8);
            data[5] = (byte)(payload.Length);
            int payloadDataOffset = 6;
            for (int i = 0; i < payload.Length; i++)
            {
                data[payloadDataOffset++] = (byte)(payload[i] >> 24);
                data[payloadDataOffset++] = (byte)(payload[i] >> 16);
                data[payloadDataOffset++] = (byte)(payload[i] >> 8);
                data[payloadDataOffset++] = (byte)(payload[i]);
            }
            return data;
        }

        public static byte[] PayloadPacket(PropType property, String[] payload)
        {
            // The size starts as header, count and a two-byte length prefix per element, then adds
            // each element's UTF-8 byte count. A null element makes GetByteCount throw before any
            // buffer is allocated.
            int len = 6 + (payload.Length << 1);

            for (int i = payload.Length; --i >= 0; )
            {
                len += Encoding.UTF8.GetByteCount(payload[i]);
            }

            var data = new byte[len];
            data[0] = 0x00;
            data[1] = (byte)MsgType.Payload;
            data[2] = (byte)property;
            data[3] = (byte)DataType.StringList;
            data[4] = (byte)(payload.Length >> 8);
            data[5] = (byte)(payload.Length);
            int payloadDataOffset = 6;
            for (int i = 0; i < payload.Length; i++)
            {
                // Each string is encoded two bytes past the current offset, leaving room for its
                // length. The returned byte count is then written into those two bytes, and the
                // offset moves past the data. For ["ab", "é"] the buffer is 14 bytes: the header,
                // 00 02, then 00 02 'a' 'b', then 00 02 C3 A9.
                len = Encoding.UTF8.GetBytes(payload[i], 0, payload[i].Length, data, payloadDataOffset + 2);
                data[payloadDataOffset++] = (byte)(len >> 8);
                data[payloadDataOffset++] = (byte)(len);
                payloadDataOffset += len;
            }
            return data;
        }

        public static byte[] PayloadPacket(PropType property, byte[][] payload)
        {
            int len = 6 + (payload.Length << 1);

            for (int i = payload.Length; --i >= 0; )
            {
                len += payload[i].Length;
            }

            var data = new byte[len];
            data[0] = 0x00;
            data[1] = (byte)MsgType.Payload;
            data[2] = (byte)property;
            data[3] = (byte)DataType.StringList;
            data[4] = (byte)(payload.Length >> 8);
            data[5] = (byte)(payload.Length);
            int payloadDataOffset = 6;
            for (int i = 0; i < payload.Length; i++)
            {
                // Same per-element layout as the String[] overload: a two-byte length, then the
                // element's bytes copied unchanged.
                data[payloadDataOffset++] = (byte)(payload[i].Length >> 8);
                data[payloadDataOffset++] = (byte)(payload[i].Length);
                payload[i].CopyTo(data, payloadDataOffset);
                payloadDataOffset += payload[i].Length;
            }
            return data;
        }

        public static byte[] PayloadPacket(PropType property, Object payload)
        {
            byte[] data;
            // The checks test the payload's runtime type against each supported type in turn, and
            // the supported types do not overlap.
            if (payload == null)
            {
                data = PayloadPacket(property);
            }
            else if (payload is bool)
            {
                data = PayloadPacket(property, (bool)payload);
            }
            else if (payload is Int16)
            {
                data = PayloadPacket(property, (Int16)payload);
            }
            else if (payload is int)
            {
                data = PayloadPacket(property, (int)payload);
            }
            else if (payload is String)
            {
                data = PayloadPacket(property, (String)payload);
            }
            else if (payload is byte[])
            {
                data = PayloadPacket(property, (byte[])payload);
            }
            else if (payload is Int16[])
            {
                data = PayloadPacket(property, (Int16[])payload);
            }
            else if (payload is int[])
            {
                data = PayloadPacket(property, (int[])payload);
            }
            else if (payload is String[])
            {
                data = PayloadPacket(property, (String[])payload);
            }
            else if (payload is byte[][])
            {
                data = PayloadPacket(property, (byte[][])payload);
            }
            else
            {
                // Any other payload type, such as a boxed long or a double, is rejected rather
                // than converted.
                throw new ArgumentException("Type of payload not supported", "payload");
            }
            return data;
        }

    }
}
