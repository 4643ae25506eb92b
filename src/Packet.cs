using System;
using System.Collections.Generic;
using System.Linq;

namespace NetworkingLibrary
{
    public enum NetSide
    {
        Server,
        Client
    }

    /// <summary>
    /// Wire format: a 2-byte little-endian payload length, then the payload values back to back
    /// with no type tags. The reader must call the Get methods in the same order the values were
    /// added.
    /// </summary>
    public class Packet
    {
        /// <summary>
        /// Which index of the Bytes array the Packet has parsed, and read to Recieve an object from
        /// </summary>
        private int _bytesOffset;

        /// <summary>
        /// Where the first value starts: after the length prefix on a built Packet, 0 on one made
        /// from received bytes
        /// </summary>
        private readonly int _valuesStart;

        /// <summary>
        /// Gets or sets the bytes of the Packet
        /// </summary>
        public byte[] Bytes { get; private set; }

        /// <summary>
        /// Used to recreate a Packet if you've calculated the Bytes yourself.
        /// <para>Useful when working with Packets that have been sent over a Network</para>
        /// </summary>
        private Packet(byte[] bytes)
        {
            // These bytes have no length prefix, since GetPackets strips it, so reading starts at
            // 0.
            Bytes = bytes;
            _bytesOffset = 0;
        }

        /// <summary>
        /// Create a Packet from one or multiple variables. 
        /// <para>This Packet's Bytes may then be sent over a Network.</para>
        /// </summary>
        public Packet(params object[] variables)
        {
            List<byte> bytes = GetBytes(variables);
            // Reserves the 2 length bytes that SetPacketLength fills in.
            bytes.InsertRange(0, new byte[2]);
            SetPacketLength(bytes);

            Bytes = bytes.ToArray();

            // Skips the length prefix so a freshly built Packet can be read straight away, and
            // again after Reset.
            _valuesStart = 2;
            _bytesOffset = 2;
        }


        /// <summary>
        /// Only the listed primitive types and IPacketable objects are accepted; anything else,
        /// including null, throws.
        /// Values use the machine's byte order through BitConverter.
        /// </summary>
        private static List<byte> GetBytes(object[] variables)
        {
            List<byte> bytes = new List<byte>();
            foreach (object variable in variables)
            {
                switch (variable)
                {
                    case bool v:
                        bytes.AddRange(BitConverter.GetBytes(v));
                        break;
                    case byte v:
                        bytes.Add(v);
                        break;
                    case short v:
                        bytes.AddRange(BitConverter.GetBytes(v));
                        break;
                    case ushort v:
                        bytes.AddRange(BitConverter.GetBytes(v));
                        break;
                    case int v:
                        bytes.AddRange(BitConverter.GetBytes(v));
                        break;
                    case uint v:
                        bytes.AddRange(BitConverter.GetBytes(v));
                        break;
                    case long v:
                        bytes.AddRange(BitConverter.GetBytes(v));
                        break;
                    case ulong v:
                        bytes.AddRange(BitConverter.GetBytes(v));
                        break;
                    case float v:
                        bytes.AddRange(BitConverter.GetBytes(v));
                        break;
                    case double v:
                        bytes.AddRange(BitConverter.GetBytes(v));
                        break;
                    case IPacketable v:
                        bytes.AddRange(v.GetBytes());
                        break;
                    default:
                        throw new ArgumentException("Invalid Variable Type.");
                }
            }

            if (bytes.Count > ushort.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(variables),
                    "Converted message length was greater than ushort.MaxValue.");

            return bytes;
        }

        private void SetPacketLength(List<byte> bytes)
        {
            // Count includes the 2 prefix bytes, which are left out of the stored length.
            if (bytes.Count - 2 > ushort.MaxValue)
                throw new Exception("The Packet can not contain more than 65535 bytes");

            byte[] packetLength = BitConverter.GetBytes((ushort) (bytes.Count - 2));
            bytes[0] = packetLength[0];
            bytes[1] = packetLength[1];
        }


        /// <summary>
        /// Add one or multiple variables to this Packet.
        /// <para>The variable order is important for being able to Recieve the Packet later.</para>
        /// </summary>
        public void Add(params object[] variables)
        {
            List<byte> bytes = Bytes.ToList();
            bytes.AddRange(GetBytes(variables));
            // A received Packet has no length prefix to update.
            if (_valuesStart > 0)
                SetPacketLength(bytes);

            Bytes = bytes.ToArray();
        }

        /// <summary>
        /// Add one or multiple variables to the beginning of the Packet.
        /// <para>The variable order is important for being able to Recieve the Packet later.</para>
        /// </summary>
        public void AddFirst(params object[] variables)
        {
            List<byte> bytes = Bytes.ToList();
            // The new values go after the length prefix, if any, and before the existing payload.
            bytes.InsertRange(_valuesStart, GetBytes(variables));
            if (_valuesStart > 0)
                SetPacketLength(bytes);

            Bytes = bytes.ToArray();
        }

        /// <summary>
        /// Reset's the Packet so it is ready to have it's bytes read again
        /// </summary>
        public void Reset()
        {
            _bytesOffset = _valuesStart;
        }


        public bool GetBool()
        {
            bool value = BitConverter.ToBoolean(Bytes, _bytesOffset);
            _bytesOffset += 1;
            return value;
        }

        public byte GetByte()
        {
            byte value = Bytes[_bytesOffset];
            _bytesOffset += 1;
            return value;
        }

        public short GetShort()
        {
            short value = BitConverter.ToInt16(Bytes, _bytesOffset);
            _bytesOffset += 2;
            return value;
        }

        public ushort GetUShort()
        {
            ushort value = BitConverter.ToUInt16(Bytes, _bytesOffset);
            _bytesOffset += 2;
            return value;
        }

        public int GetInt()
        {
            int value = BitConverter.ToInt32(Bytes, _bytesOffset);
            _bytesOffset += 4;
            return value;
        }

        public uint GetUInt()
        {
            uint value = BitConverter.ToUInt32(Bytes, _bytesOffset);
            _bytesOffset += 4;
            return value;
        }

        public long GetLong()
        {
            long value = BitConverter.ToInt64(Bytes, _bytesOffset);
            _bytesOffset += 8;
            return value;
        }

        public ulong GetULong()
        {
            ulong value = BitConverter.ToUInt64(Bytes, _bytesOffset);
            _bytesOffset += 8;
            return value;
        }

        public float GetFloat()
        {
            float value = BitConverter.ToSingle(Bytes, _bytesOffset);
            _bytesOffset += 4;
            return value;
        }

        public double GetDouble()
        {
            double value = BitConverter.ToDouble(Bytes, _bytesOffset);
            _bytesOffset += 8;
            return value;
        }


        /// <summary>
        /// Splits a TCP stream into whole packets. Leftover bytes from an earlier call come first,
        /// and any trailing partial packet, or a lone length byte, is carried back out through
        /// buffered. For example, with nothing buffered and the input 03 00 A B C 02 00 D, one
        /// 3-byte packet is returned and buffered becomes 02 00 D.
        /// </summary>
        public static List<Packet> GetPackets(byte[] bytes, ref byte[] buffered)
        {
            List<Packet> packets = new List<Packet>();

            int pos = 0;
            byte[] allBytes = new byte[bytes.Length + buffered.Length];
            Array.Copy(buffered, 0, allBytes, 0, buffered.Length);
            Array.Copy(bytes, 0, allBytes, buffered.Length, bytes.Length);
            // Both checks are needed: the first makes sure a length prefix can be read, and the
            // second makes sure the whole payload has arrived.
            while (pos + 2 <= allBytes.Length && pos + 2 + BitConverter.ToUInt16(allBytes, pos) <= allBytes.Length)
            {
                byte[] packetBytes = new byte[BitConverter.ToUInt16(allBytes, pos)];
                Array.Copy(allBytes, pos + 2, packetBytes, 0, packetBytes.Length);
                pos += packetBytes.Length + 2;

                packets.Add(new Packet(packetBytes));
            }

            if (pos < allBytes.Length)
            {
                buffered = new byte[allBytes.Length - pos];
                Array.Copy(allBytes, pos, buffered, 0, buffered.Length);
            }
            else
            {
                buffered = new byte[0];
            }

            return packets;
        }
    }
}
