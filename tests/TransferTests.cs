/*
 * Runs Transfer over real loopback sockets. Over TCP it checks that packets arrive whole and that
 * large packets get through small buffers on a non-blocking socket. It also checks that an idle
 * non-blocking read gives null, that a send which cannot go out throws, and that a closed
 * connection ends in a SocketException. Over UDP it checks that each datagram parses into one
 * packet. The TCP steps share one connection and one buffer, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace NetworkingLibrary.Tests
{
    public class TransferTests
    {
        [Fact]
        public void TcpPacketsArriveWholeAndAnIdleNonBlockingSocketGivesNull()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (TcpClient client = new TcpClient())
            {
                // A small send buffer keeps the later large packets from going out in one write.
                client.Client.SendBufferSize = 4096;
                client.Connect(IPAddress.Loopback, ((IPEndPoint) listener.LocalEndpoint).Port);
                using (Socket accepted = listener.AcceptSocket())
                {
                    Transfer.SendTCP(new Packet(11, true), client.Client, 3);
                    byte[] bytes = new Packet(2.5, (ushort) 12).Bytes;
                    // Bytes already holds the length prefix, so it can be sent directly with its
                    // length.
                    Transfer.SendTCP(bytes, client.Client, 3, bytes.Length);

                    List<Packet> packets = new List<Packet>();
                    byte[] buffered = new byte[0];
                    // A read may return fewer than two packets, so the loop runs until both have
                    // arrived.
                    while (packets.Count < 2)
                        packets.AddRange(Transfer.Receive(accepted, ref buffered));

                    Assert.Equal(11, packets[0].GetInt());
                    Assert.True(packets[0].GetBool());
                    Assert.Equal(2.5, packets[1].GetDouble());
                    Assert.Equal(12, packets[1].GetUShort());

                    // A non-blocking socket with a small, filling buffer takes big packets in parts.
                    client.Client.Blocking = false;
                    // 8000 longs make 64002 bytes, far more than the 4096-byte buffer, so the
                    // packet has to go through in many parts.
                    accepted.ReceiveBufferSize = 4096;
                    // The timeout limits how long a blocking receive can wait if data stops
                    // coming.
                    accepted.ReceiveTimeout = 5000;
                    Packet big = new Packet(Enumerable.Repeat((object) 7L, 8000).ToArray());
                    Thread sending = new Thread(() =>
                    {
                        Transfer.SendTCP(big, client.Client, 1000);
                        Transfer.SendTCP(big, client.Client, 1000);
                    });
                    sending.Start();
                    // Lets the sender fill both buffers before any read starts.
                    Thread.Sleep(100);
                    packets.Clear();
                    while (packets.Count < 2)
                        packets.AddRange(Transfer.Receive(accepted, ref buffered));
                    sending.Join();
                    // Received packets hold the sent bytes without the 2-byte prefix.
                    Assert.All(packets, packet => Assert.Equal(big.Bytes.Skip(2), packet.Bytes));

                    accepted.Blocking = false;
                    // A non-blocking socket with nothing to read gives null instead of waiting.
                    Assert.Null(Transfer.Receive(accepted, ref buffered));

                    // Nothing reads now, so the buffer fills and every try finds the socket busy.
                    Assert.Throws<Exception>(() =>
                    {
                        for (int i = 0; i < 100; i++)
                            Transfer.SendTCP(big, client.Client, 2);
                    });

                    // Once the rest has been read, the closed connection is reported.
                    client.Close();
                    // The remaining bytes are read first. Only after that does a call throw, so
                    // the loop allows up to 1000 calls.
                    Assert.Throws<SocketException>(() =>
                    {
                        for (int i = 0; i < 1000; i++)
                            Transfer.Receive(accepted, ref buffered);
                    });
                }
            }
            listener.Stop();
        }

        [Fact]
        public void UdpDatagramsParseBackIntoPackets()
        {
            using (UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (UdpClient sender = new UdpClient())
            {
                IPEndPoint to = (IPEndPoint) receiver.Client.LocalEndPoint;
                // The packet overload and the byte-array-and-length overload should deliver the
                // same result.
                Transfer.SendUDP(new Packet(21, 1.25f), sender, to);
                byte[] bytes = new Packet(-4L).Bytes;
                Transfer.SendUDP(bytes, bytes.Length, sender, to);

                IPEndPoint from = null;
                byte[] buffered = new byte[0];
                // Each datagram holds one whole packet, so each call gives exactly one packet and
                // leaves nothing in buffered.
                Packet first = Assert.Single(Packet.GetPackets(receiver.Receive(ref from), ref buffered));
                Assert.Equal(21, first.GetInt());
                Assert.Equal(1.25f, first.GetFloat());
                Packet second = Assert.Single(Packet.GetPackets(receiver.Receive(ref from), ref buffered));
                Assert.Equal(-4L, second.GetLong());
            }
        }
    }
}
