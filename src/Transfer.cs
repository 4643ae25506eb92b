using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetworkingLibrary
{
    /// <summary>
    /// Sends and receives raw Packet bytes; TCP framing comes from the length prefix Packet adds.
    /// </summary>
    public static class Transfer
    {
        /// <summary>
        /// Sends a Packet's bytes to a Socket, retrying up to tries times while the Socket is busy
        /// </summary>
        public static void SendTCP(Packet packet, Socket sendTo, int tries)
        {
            byte[] bytes = packet.Bytes;
            SendTCP(bytes, sendTo, tries, bytes.Length);
        }


        /// <summary>
        /// Sends size bytes to a Socket, retrying up to tries times while the Socket is busy
        /// </summary>
        public static void SendTCP(byte[] bytes, Socket sendTo, int tries, int size)
        {
            // Only the busy socket errors use up a try. If every try fails, it throws, since the
            // bytes were not all sent.
            int tryIndex = 0;
            int sent = 0;
            while (tryIndex < tries)
            {
                try
                {
                    // A non-blocking socket may take only part of the bytes, so the rest goes from
                    // where it stopped, on this try or the next.
                    while (sent < size)
                        sent += sendTo.Send(bytes, sent, size - sent, SocketFlags.None);
                }
                catch (SocketException e)
                {
                    if (e.SocketErrorCode == SocketError.WouldBlock || e.SocketErrorCode == SocketError.IOPending ||
                        e.SocketErrorCode == SocketError.NoBufferSpaceAvailable)
                    {
                        //Need to wait for the tcp to be ready
                        Thread.Sleep(30);
                    }
                    else
                    {
                        throw e;
                    }

                    tryIndex++;
                    continue;
                }

                return;
            }

            throw new Exception("Tcp send error");
        }


        /// <summary>
        /// Sends a Udp packet
        /// </summary>
        public static void SendUDP(Packet packet, UdpClient sendWith, IPEndPoint sendTo)
        {
            byte[] bytes = packet.Bytes;
            // A UDP datagram carries the length prefix too, so GetPackets can parse it the same
            // way.
            int sentBytes = sendWith.Send(bytes, bytes.Length, sendTo);

            if (sentBytes != bytes.Length)
                throw new Exception("Udp send error");
        }

        /// <summary>
        /// Sends a Udp packet of length bytes
        /// </summary>
        public static void SendUDP(byte[] bytes, int length, UdpClient sendWith, IPEndPoint sendTo)
        {
            int sentBytes = sendWith.Send(bytes, length, sendTo);

            if (sentBytes != length)
                throw new Exception("Udp send error");
        }


        /// <summary>
        /// Blocking
        /// <para>Returns the complete Packets received on a Socket, or null if the Socket was busy;
        /// throws a SocketException once the other side has closed the connection</para>
        /// </summary>
        public static List<Packet> Receive(Socket receiveFrom, ref byte[] buffered)
        {
            try
            {
                // Allocates a new buffer sized to the socket's receive buffer on every call.
                byte[] buffer = new byte[receiveFrom.ReceiveBufferSize];
                int received = receiveFrom.Receive(buffer);
                if (received == 0)
                    throw new SocketException((int) SocketError.ConnectionReset);
                byte[] receivedMessage = new byte[received];
                Array.Copy(buffer, 0, receivedMessage, 0, received);

                return Packet.GetPackets(receivedMessage, ref buffered);
            }
            catch (SocketException e)
            {
                if (e.SocketErrorCode == SocketError.WouldBlock || e.SocketErrorCode == SocketError.IOPending ||
                    e.SocketErrorCode == SocketError.NoBufferSpaceAvailable)
                {
                    Thread.Sleep(30);
                    return null;
                }

                throw e;
            }
        }
    }
}
