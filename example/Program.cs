/*
 * Runs one loopback session that sends two packets over TCP and one over UDP, reads them back and
 * prints what was read, logging each step through NetLogger. The TCP receiver keeps calling
 * Transfer.Receive because a read can return any number of packets, and it keeps unfinished bytes
 * between calls. Each packet's values are read back in the order they were written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NetworkingLibrary;

namespace Example
{
    /// <summary>
    /// A caller's part on loopback: two packets over TCP, one over UDP, each step logged.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            NetLogger.Init(NetSide.Server);

            // Port 0 lets the system choose a free port, and the next lines read that port back
            // from LocalEndpoint to connect.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint) listener.LocalEndpoint).Port);
            Socket accepted = listener.AcceptSocket();
            NetLogger.Log("Connected", accepted.RemoteEndPoint);

            Packet greeting = new Packet(1, true);
            Packet position = new Packet(1.5f, 2.5f);
            position.Add(3.5f);
            // AddFirst puts the byte in front of the three floats, so the reader below takes
            // GetByte before the floats.
            position.AddFirst((byte) 2);
            Transfer.SendTCP(greeting, client.Client, 3);
            Transfer.SendTCP(position, client.Client, 3);
            NetLogger.Log("Sent TCP", greeting.Bytes.Length, position.Bytes.Length);

            List<Packet> packets = new List<Packet>();
            byte[] buffered = new byte[0];
            // One Receive call may return zero, one or both packets, so the loop runs until two
            // have arrived. Bytes of an unfinished packet stay in buffered for the next call.
            while (packets.Count < 2)
                packets.AddRange(Transfer.Receive(accepted, ref buffered));
            Console.WriteLine("TCP packet 1: id {0}, ready {1}", packets[0].GetInt(), packets[0].GetBool());
            Console.WriteLine("TCP packet 2: id {0}, position {1} {2} {3}", packets[1].GetByte(),
                packets[1].GetFloat(), packets[1].GetFloat(), packets[1].GetFloat());
            NetLogger.Log("Received TCP", packets.Count);

            UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            UdpClient sender = new UdpClient();
            Transfer.SendUDP(new Packet(3, 42L), sender, (IPEndPoint) receiver.Client.LocalEndPoint);
            NetLogger.Log("Sent UDP");
            IPEndPoint from = null;
            byte[] udpBuffered = new byte[0];
            // A new, empty buffer is used here because TCP leftovers must not mix with UDP data.
            // The single datagram gives exactly one packet.
            Packet datagram = Packet.GetPackets(receiver.Receive(ref from), ref udpBuffered)[0];
            Console.WriteLine("UDP packet: id {0}, score {1}", datagram.GetInt(), datagram.GetLong());
            NetLogger.Log("Received UDP", from);

            sender.Close();
            receiver.Close();
            accepted.Close();
            client.Close();
            listener.Stop();
            // Exit comes after the sockets are closed so that every logged step goes into the
            // file.
            NetLogger.Exit();
            Console.WriteLine("Log written to " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetLogs"));
        }
    }
}
