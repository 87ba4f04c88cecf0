// Replacement for LumiSoft.Net.RTP, which the registry does not serve: RTP (RFC 3550) over UDP.
// A session binds its RTP address, raises NewReceiveStream for the first packet of each new
// SSRC and, in SendReceive mode, sends its send streams' packets to every target. RTCP is not
// sent.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace LumiSoft.Net.RTP
{
    public enum RTP_StreamMode
    {
        Receive,
        SendReceive
    }

    public static class RTP_Utils
    {
        /// <summary>
        /// A canonical name for RTCP (RFC 3550 6.5.1): user@host.
        /// </summary>
        public static string GenerateCNAME()
        {
            return Environment.UserName + "@" + Dns.GetHostName();
        }

        internal static uint Random32()
        {
            byte[] bytes = new byte[4];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }
    }

    /// <summary>
    /// An IP address with its RTP and RTCP ports; as no RTCP is sent, only the RTP port is used.
    /// </summary>
    public class RTP_Address
    {
        public RTP_Address(IPAddress ip, int dataPort, int controlPort)
        {
            DataEndPoint = new IPEndPoint(ip, dataPort);
        }

        internal IPEndPoint DataEndPoint { get; private set; }
    }

    /// <summary>
    /// The media clock: baseValue plus rate ticks a second since the clock was made.
    /// </summary>
    public class RTP_Clock
    {
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        private readonly int baseValue;
        private readonly int rate;

        public RTP_Clock(int baseValue, int rate)
        {
            this.baseValue = baseValue;
            this.rate = rate;
        }

        internal uint RtpTimestamp
        {
            get { return (uint)(baseValue + elapsed.ElapsedMilliseconds * rate / 1000); }
        }
    }

    /// <summary>
    /// Makes the sessions of one participant; cname would name it in RTCP, which is not sent.
    /// </summary>
    public class RTP_MultimediaSession
    {
        public RTP_MultimediaSession(string cname)
        {
        }

        /// <summary>
        /// A session bound to localEP's RTP port.
        /// </summary>
        public RTP_Session CreateSession(RTP_Address localEP, RTP_Clock clock)
        {
            return new RTP_Session(localEP, clock);
        }
    }

    public class RTP_ReceiveStreamEventArgs : EventArgs
    {
        internal RTP_ReceiveStreamEventArgs(RTP_ReceiveStream stream)
        {
            Stream = stream;
        }

        public RTP_ReceiveStream Stream { get; private set; }
    }

    public class RTP_Session
    {
        private readonly UdpClient socket;
        private readonly RTP_Clock clock;
        private readonly List<IPEndPoint> targets = new List<IPEndPoint>();
        private readonly Dictionary<uint, RTP_ReceiveStream> receiveStreams = new Dictionary<uint, RTP_ReceiveStream>();
        private volatile bool closed;

        internal RTP_Session(RTP_Address localEP, RTP_Clock clock)
        {
            this.clock = clock;
            socket = new UdpClient(localEP.DataEndPoint);
        }

        public event EventHandler<RTP_ReceiveStreamEventArgs> NewReceiveStream;

        /// <summary>
        /// The payload type of the packets that this session sends.
        /// </summary>
        public int Payload { get; set; }

        public RTP_StreamMode StreamMode { get; set; }

        internal bool IsClosed
        {
            get { return closed; }
        }

        internal uint RtpTimestamp
        {
            get { return clock.RtpTimestamp; }
        }

        public void AddTarget(RTP_Address target)
        {
            lock (targets)
                targets.Add(target.DataEndPoint);
        }

        public void RemoveTargets()
        {
            lock (targets)
                targets.Clear();
        }

        /// <summary>
        /// Starts receiving.
        /// </summary>
        public void Start()
        {
            new Thread(ReceiveLoop) { IsBackground = true, Name = "RTP receive" }.Start();
        }

        public RTP_SendStream CreateSendStream()
        {
            return new RTP_SendStream(this);
        }

        /// <summary>
        /// Stops the session and frees its port.
        /// </summary>
        public void Close(string closeReason)
        {
            closed = true;
            socket.Close();
        }

        internal void Send(byte[] packet)
        {
            // A receive-only session sends nothing.
            if (StreamMode != RTP_StreamMode.SendReceive)
                return;
            lock (targets)
            {
                foreach (IPEndPoint target in targets)
                {
                    try
                    {
                        socket.Send(packet, packet.Length, target);
                    }
                    catch (Exception)
                    {
                        // The session was closed meanwhile, or the target refused: the packet is lost, as
                        // UDP may lose it.
                    }
                }
            }
        }

        private void ReceiveLoop()
        {
            while (!closed)
            {
                IPEndPoint remote = null;
                byte[] packet;
                try
                {
                    packet = socket.Receive(ref remote);
                }
                catch (Exception)
                {
                    continue;
                }
                // An RTP packet has version 2 and a 12-byte fixed header.
                if (packet.Length < 12 || packet[0] >> 6 != 2)
                    continue;
                uint ssrc = (uint)(packet[8] << 24 | packet[9] << 16 | packet[10] << 8 | packet[11]);
                RTP_ReceiveStream stream;
                if (!receiveStreams.TryGetValue(ssrc, out stream))
                {
                    stream = new RTP_ReceiveStream();
                    receiveStreams.Add(ssrc, stream);
                    if (NewReceiveStream != null)
                        NewReceiveStream(this, new RTP_ReceiveStreamEventArgs(stream));
                }
                stream.Receive(packet);
            }
        }
    }

    /// <summary>
    /// The packets of one SSRC that the session receives.
    /// </summary>
    public class RTP_ReceiveStream
    {
        /// <summary>
        /// Raised with each packet's payload type and payload.
        /// </summary>
        internal event Action<int, byte[]> PacketReceived;

        internal void Receive(byte[] packet)
        {
            // The payload follows the fixed header, the CSRC list and any header extension.
            int offset = 12 + 4 * (packet[0] & 0x0F);
            if ((packet[0] & 0x10) != 0 && packet.Length >= offset + 4)
                offset += 4 + 4 * (packet[offset + 2] << 8 | packet[offset + 3]);
            if (offset > packet.Length || PacketReceived == null)
                return;
            byte[] payload = new byte[packet.Length - offset];
            Array.Copy(packet, offset, payload, 0, payload.Length);
            PacketReceived(packet[1] & 0x7F, payload);
        }
    }

    /// <summary>
    /// A source of this session: its packets carry its SSRC, the session's payload type, a
    /// sequence number and a timestamp on the session clock.
    /// </summary>
    public class RTP_SendStream
    {
        private readonly RTP_Session session;
        private readonly uint ssrc = RTP_Utils.Random32();
        private ushort sequence = (ushort)RTP_Utils.Random32();

        internal RTP_SendStream(RTP_Session session)
        {
            this.session = session;
        }

        internal RTP_Session Session
        {
            get { return session; }
        }

        internal void Send(byte[] payload)
        {
            byte[] packet = new byte[12 + payload.Length];
            uint timestamp = session.RtpTimestamp;
            packet[0] = 0x80;
            packet[1] = (byte)(session.Payload & 0x7F);
            sequence++;
            Write(packet, 2, sequence, 2);
            Write(packet, 4, timestamp, 4);
            Write(packet, 8, ssrc, 4);
            Array.Copy(payload, 0, packet, 12, payload.Length);
            session.Send(packet);
        }

        private static void Write(byte[] packet, int offset, uint value, int length)
        {
            for (int i = length - 1; i >= 0; i--, value >>= 8)
                packet[offset + i] = (byte)value;
        }
    }
}
