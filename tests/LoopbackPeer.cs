/*
 * Stands in for vehicle 1/1 on a loopback TCP port. After Accept, one thread writes a HEARTBEAT
 * every 0.5 s and another appends every received byte to m_Received. Tests search that buffer with
 * WaitFor and inject frames with Write. The lock on m_Parser is shared by frame building, Write
 * and Dispose, so a heartbeat never lands inside a multi-part Write and nothing is sent once
 * closed.
 */
using MAVLink;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CaoProv.Tests
{
    /// <summary>
    /// テスト用のループバック TCP 相手: 0.5 秒ごとに HEARTBEAT を送り、受信バイトを溜める
    /// </summary>
    internal sealed class LoopbackPeer : IDisposable
    {
        /// <summary>
        /// Port 0 makes the OS pick a free port, which Port reads back once Start has run.
        /// </summary>
        private readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly MavlinkParse m_Parser = new MavlinkParse();
        /// <summary>
        /// Every byte received from the controller is kept here and never cleared, so WaitFor can
        /// also match bytes that arrived earlier.
        /// </summary>
        private readonly List<byte> m_Received = new List<byte>();
        private Socket m_Socket;
        private bool m_Closed;

        public LoopbackPeer()
        {
            m_Listener.Start();
        }

        public int Port => ((IPEndPoint)m_Listener.LocalEndpoint).Port;

        /// <summary>コントローラの接続を受け付ける</summary>
        public void Accept()
        {
            m_Socket = m_Listener.AcceptSocket();
            // 閉じるときは RST を送る
            m_Socket.LingerState = new LingerOption(true, 0);
            // RuleTests relies on this RST to make the vehicle reset the connection. The heartbeat
            // loop ends once m_Closed is set, and Write sends nothing after Dispose.
            new Thread(() =>
            {
                while (!m_Closed)
                {
                    Write(Frame(MAVLINK_MSG_ID.HEARTBEAT, new mavlink_heartbeat_t(0, 2, 0, 0, 3, 3)));
                    Thread.Sleep(500);
                }
            }) { IsBackground = true }.Start();
            new Thread(() =>
            {
                byte[] buffer = new byte[1024];
                int read;
                try
                {
                    // Receive returns 0 when the controller closes normally, which ends the loop.
                    // The exceptions from a closed or disposed socket are swallowed, so the thread
                    // simply ends.
                    while ((read = m_Socket.Receive(buffer)) > 0)
                    {
                        lock (m_Received)
                        {
                            m_Received.AddRange(buffer.Take(read));
                        }
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>機体(1/1)からの電文</summary>
        public byte[] Frame(MAVLINK_MSG_ID id, object message)
        {
            // The heartbeat thread builds frames with the same parser, so building is serialized
            // with Write and Dispose.
            lock (m_Parser)
            {
                return m_Parser.GenerateMAVLinkPacket20(id, message, false, 1, 1);
            }
        }

        /// <summary>各部分を 0.3 秒おきに別々に書く(その間 HEARTBEAT は入らない)</summary>
        public void Write(params byte[][] parts)
        {
            lock (m_Parser)
            {
                // Holding the lock through the sleeps keeps heartbeats out. For example, Write(a,
                // b, c) sends a at once, b after 0.3 s and c after 0.6 s, and it stops early if
                // Dispose has set m_Closed.
                for (int i = 0; i < parts.Length && !m_Closed; i++)
                {
                    Thread.Sleep(i == 0 ? 0 : 300);
                    m_Socket.Send(parts[i]);
                }
            }
        }

        /// <summary>バイト列を受信するまで待つ</summary>
        public bool WaitFor(byte[] bytes, int seconds)
        {
            // Polls every 50 ms until the deadline, sliding a window over the whole buffer. It
            // returns false if the bytes never show up within the given seconds.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50))
            {
                lock (m_Received)
                {
                    for (int i = 0; i + bytes.Length <= m_Received.Count; i++)
                    {
                        if (m_Received.Skip(i).Take(bytes.Length).SequenceEqual(bytes))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public void Dispose()
        {
            lock (m_Parser)
            {
                // This runs under the lock so that no Write is partway through sending. m_Socket
                // is null if Accept was never called.
                m_Closed = true;
                m_Socket?.Close();
                m_Listener.Stop();
            }
        }
    }
}
