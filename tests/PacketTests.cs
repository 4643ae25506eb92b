/*
 * Tests how Packet writes and reads values and how GetPackets rebuilds packets from a byte stream.
 * The tests cover supported value types, values put in front with AddFirst, Reset, IPacketable
 * values, and size limits. Values always come back in written order, with AddFirst values ahead of
 * the rest. Bytes starts with a two-byte length prefix.
 */
using System;
using System.Linq;
using Xunit;

namespace NetworkingLibrary.Tests
{
    public class PacketTests
    {
        [Fact]
        public void BuiltPacketReadsEveryTypeBackInOrder()
        {
            // Values past the range of smaller types (200, 60000, 4000000000u) show each type
            // keeps its full width.
            Packet packet = new Packet(true, (byte) 200, (short) -300, (ushort) 60000, -70000, 4000000000u);
            packet.Add(-5000000000L, 18000000000000000000UL);
            packet.Add(1.5f, 2.25);
            // Prepended values keep their given order: 9 comes out first, then 42.
            packet.AddFirst((byte) 9, 42);

            Assert.Equal(9, packet.GetByte());
            Assert.Equal(42, packet.GetInt());
            Assert.True(packet.GetBool());
            Assert.Equal(200, packet.GetByte());
            Assert.Equal(-300, packet.GetShort());
            Assert.Equal(60000, packet.GetUShort());
            Assert.Equal(-70000, packet.GetInt());
            Assert.Equal(4000000000u, packet.GetUInt());
            Assert.Equal(-5000000000L, packet.GetLong());
            Assert.Equal(18000000000000000000UL, packet.GetULong());
            Assert.Equal(1.5f, packet.GetFloat());
            Assert.Equal(2.25, packet.GetDouble());
            // The leading ushort holds the length of everything after it.
            Assert.Equal(packet.Bytes.Length - 2, BitConverter.ToUInt16(packet.Bytes, 0));
        }

        [Fact]
        public void GetPacketsCarriesPartialPacketsToTheNextCall()
        {
            // The first packet is an int and a double, 12 bytes plus a 2-byte prefix, so 14. The
            // second is a short plus a prefix, so 4. The stream is 18 bytes.
            byte[] stream = new Packet(1, 2.5).Bytes.Concat(new Packet((short) 7).Bytes).ToArray();
            byte[] buffered = new byte[0];

            // One byte can't even hold the prefix, so it is only stored in buffered.
            Assert.Empty(Packet.GetPackets(stream.Take(1).ToArray(), ref buffered));
            Assert.Single(buffered);

            // 1 stored byte + 16 new bytes = 17. That completes the 14-byte first packet and
            // leaves 3 bytes of the second.
            var packets = Packet.GetPackets(stream.Skip(1).Take(stream.Length - 2).ToArray(), ref buffered);
            Assert.Single(packets);
            Assert.Equal(1, packets[0].GetInt());
            Assert.Equal(2.5, packets[0].GetDouble());
            Assert.Equal(3, buffered.Length);

            // The last byte completes the second packet and empties the buffer.
            packets = Packet.GetPackets(stream.Skip(stream.Length - 1).ToArray(), ref buffered);
            Assert.Equal(7, Assert.Single(packets).GetShort());
            Assert.Empty(buffered);
        }

        [Fact]
        public void BuiltAndReceivedPacketsGrowAndResetToTheFirstValue()
        {
            Packet built = new Packet(7, 2.5);
            byte[] buffered = new byte[0];
            Packet received = Packet.GetPackets(built.Bytes, ref buffered)[0];

            // A packet built locally and one parsed from bytes must read, reset and grow in the
            // same way.
            foreach (Packet packet in new[] { built, received })
            {
                Assert.Equal(7, packet.GetInt());
                packet.Reset();
                Assert.Equal(7, packet.GetInt());
                Assert.Equal(2.5, packet.GetDouble());

                packet.AddFirst((byte) 9);
                packet.Add((short) 5);
                // After AddFirst, Reset goes back to the byte added in front, not to the first
                // value of the original packet.
                packet.Reset();
                Assert.Equal(9, packet.GetByte());
                Assert.Equal(7, packet.GetInt());
                Assert.Equal(2.5, packet.GetDouble());
                Assert.Equal(5, packet.GetShort());
            }
        }

        /// <summary>
        /// Writes two ints, 3 and 4, so it adds 8 raw bytes with no marker of their own.
        /// </summary>
        private class Point : IPacketable
        {
            public byte[] GetBytes()
            {
                return BitConverter.GetBytes(3).Concat(BitConverter.GetBytes(4)).ToArray();
            }
        }

        [Fact]
        public void PacketableValuesGoInAsTheirOwnBytes()
        {
            Packet packet = new Packet(1, new Point());
            packet.Add(new Point(), (byte) 5);
            packet.AddFirst(new Point());

            // The AddFirst Point comes first, then 1 and the constructor's Point, then the Point
            // from Add, then the byte 5.
            int[] expected = { 3, 4, 1, 3, 4, 3, 4 };
            Assert.Equal(expected, expected.Select(_ => packet.GetInt()));
            Assert.Equal(5, packet.GetByte());
        }

        [Fact]
        public void OneCallMayHoldMoreThan256Bytes()
        {
            // 40 longs × 8 = 320 bytes, plus the 2-byte prefix, gives 322.
            long[] values = Enumerable.Range(0, 40).Select(i => (long) i).ToArray();
            Packet packet = new Packet(values.Cast<object>().ToArray());

            Assert.Equal(322, packet.Bytes.Length);
            Assert.Equal(values, values.Select(_ => packet.GetLong()).ToArray());
        }

        [Fact]
        public void RejectsUnknownTypesAndOversizedPackets()
        {
            // A string and a null are both refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => new Packet(1, "text"));
            Assert.Throws<ArgumentException>(() => new Packet(1, null));

            // 8191 × 8 = 65528 bytes, plus 4 + 2 + 1 = 65535, which is the ushort maximum. With
            // the prefix the total is 65537. One more byte would not fit the prefix, so it throws.
            Packet packet = new Packet(Enumerable.Repeat((object) 0L, 8191).ToArray());
            packet.Add(0, (short) 0, (byte) 0);
            Assert.Equal(65537, packet.Bytes.Length);
            Assert.Throws<Exception>(() => packet.Add((byte) 0));
        }
    }
}
