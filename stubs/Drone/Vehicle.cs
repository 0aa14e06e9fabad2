// 機体(MAVLink 2 ドローン)の代替スタブ。実機はデバイスのためここでは使えない。
// 受信した電文から状態を変え、応答と毎秒のテレメトリを送るだけの最小の機体。
using MAVLink;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Drone
{
    /// <summary>
    /// 代替の機体(システム ID 1, コンポーネント ID 1)
    /// </summary>
    public class Vehicle : IDisposable
    {
        //電文生成(送信シーケンス番号を持つ)
        private readonly MavlinkParse m_Parser = new MavlinkParse();
        //送信と状態の排他制御
        private readonly object m_Lock = new object();
        //起動時刻
        private readonly DateTime m_Start = DateTime.Now;
        //TCP 待ち受け
        private TcpListener m_Listener;
        //通信ソケット
        private Socket m_Socket;
        //UDP 送信先(null は TCP)
        private EndPoint m_Remote;
        //テレメトリ送信タイマ
        private Timer m_Timer;
        //アーム状態
        private bool m_Armed;
        //飛行中
        private bool m_InAir;
        //最後に設定されたモード
        private byte m_BaseMode;
        private uint m_CustomMode;
        //位置(度 x 1e7)と高度(mm)、速度(m/s)
        private int m_Lat;
        private int m_Lon;
        private int m_Alt;
        private float m_Speed;
        //ミッション数、次に到達する項目(-1 はミッションなし)、実行中の項目
        private ushort m_MissionCount;
        private int m_MissionReached = -1;
        private ushort m_MissionCurrent;

        /// <summary>受信したメッセージ(1 行ずつ)</summary>
        public event Action<string> Received;

        /// <summary>接続が閉じられた</summary>
        public ManualResetEventSlim Closed { get; } = new ManualResetEventSlim();

        /// <summary>TCP の待ち受けポート</summary>
        public int Port { get; private set; }

        /// <summary>
        /// 127.0.0.1:port で待ち受け、プロバイダの接続を 1 つ受け付ける(port 0 は空きポート)
        /// </summary>
        public static Vehicle StartTcp(int port)
        {
            var vehicle = new Vehicle();
            vehicle.m_Listener = new TcpListener(IPAddress.Loopback, port);
            vehicle.m_Listener.Start();
            vehicle.Port = ((IPEndPoint)vehicle.m_Listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    vehicle.m_Socket = vehicle.m_Listener.AcceptSocket();
                }
                catch (SocketException)
                {
                    vehicle.Closed.Set();
                    return;
                }
                vehicle.Serve();
            }) { IsBackground = true }.Start();
            return vehicle;
        }

        /// <summary>
        /// 127.0.0.1:port(プロバイダの UDP ポート)へ送り、送信元のソケットで応答を受ける
        /// </summary>
        public static Vehicle StartUdp(int port)
        {
            var vehicle = new Vehicle();
            vehicle.m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            vehicle.m_Socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            vehicle.m_Remote = new IPEndPoint(IPAddress.Loopback, port);
            new Thread(vehicle.Serve) { IsBackground = true }.Start();
            return vehicle;
        }

        /// <summary>
        /// 毎秒のテレメトリを始め、電文を長さバイトに従って 1 フレームずつ処理する
        /// </summary>
        private void Serve()
        {
            m_Timer = new Timer(_ => SendTelemetry(), null, 0, 1000);
            byte[] buffer = new byte[4096];
            int count = 0;
            try
            {
                while (true)
                {
                    int read = m_Socket.Receive(buffer, count, buffer.Length - count, SocketFlags.None);
                    if (read == 0 && m_Remote == null)
                    {
                        break;
                    }
                    count += read;
                    int start = 0;
                    while (true)
                    {
                        int stx = Array.IndexOf(buffer, (byte)0xFD, start, count - start);
                        if (stx < 0)
                        {
                            start = count;
                            break;
                        }
                        // ヘッダ 10 + チェックサム 2 (+ 署名 13)
                        int length = count - stx < 3 ? int.MaxValue : buffer[stx + 1] + ((buffer[stx + 2] & 1) != 0 ? 25 : 12);
                        if (count - stx < length)
                        {
                            start = stx;
                            break;
                        }
                        Handle(buffer.Skip(stx).Take(length).ToArray());
                        start = stx + length;
                    }
                    Array.Copy(buffer, start, buffer, 0, count - start);
                    count -= start;
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
            m_Timer.Dispose();
            Closed.Set();
        }

        /// <summary>
        /// 受信フレーム 1 つを処理し、応答する
        /// </summary>
        private void Handle(byte[] frame)
        {
            var message = new MAVLinkMessage(frame);
            object data = message.data;
            Received?.Invoke($"{(MAVLINK_MSG_ID)message.msgid} " + (data == null ? "" :
                string.Join(", ", data.GetType().GetFields().Select(f => $"{f.Name}={f.GetValue(data)}"))));
            byte system = frame[5];
            byte component = frame[6];

            lock (m_Lock)
            {
                switch (data)
                {
                    case mavlink_command_long_t command:
                        // Each listed command is accepted without the pre-arm or mode checks a
                        // real autopilot makes; any other gets UNSUPPORTED.
                        MAV_RESULT result = Command(command) ? MAV_RESULT.MAV_RESULT_ACCEPTED : MAV_RESULT.MAV_RESULT_UNSUPPORTED;
                        Send(MAVLINK_MSG_ID.COMMAND_ACK, new mavlink_command_ack_t { command = command.command, result = (byte)result, target_system = system, target_component = component });
                        break;
                    case mavlink_set_mode_t mode:
                        m_BaseMode = mode.base_mode;
                        m_CustomMode = mode.custom_mode;
                        // The ack's result stays 0 (accepted) for any requested mode, which is
                        // stored unchecked.
                        Send(MAVLINK_MSG_ID.COMMAND_ACK, new mavlink_command_ack_t { command = (ushort)MAV_CMD.MAV_CMD_DO_SET_MODE, target_system = system, target_component = component });
                        break;
                    case mavlink_mission_count_t count:
                        m_MissionCount = count.count;
                        m_MissionReached = -1;
                        MissionNext(0, count.mission_type, system, component);
                        break;
                    case mavlink_mission_item_int_t item:
                        // Items are not stored: each just asks for seq + 1 in whatever order they
                        // come, and the item at count - 1 brings the ACK.
                        MissionNext(item.seq + 1, item.mission_type, system, component);
                        break;
                }
            }
        }

        /// <summary>
        /// COMMAND_LONG の実行(対応しないコマンドは false)。緯度・経度・高度が NaN なら現在値のまま
        /// </summary>
        private bool Command(mavlink_command_long_t command)
        {
            switch ((MAV_CMD)command.command)
            {
                case MAV_CMD.MAV_CMD_COMPONENT_ARM_DISARM:
                    m_Armed = command.param1 != 0;
                    return true;
                case MAV_CMD.MAV_CMD_DO_CHANGE_SPEED:
                    m_Speed = command.param2;
                    return true;
                case MAV_CMD.MAV_CMD_NAV_TAKEOFF:
                    m_InAir = true;
                    break;
                case MAV_CMD.MAV_CMD_NAV_LAND:
                    m_InAir = false;
                    break;
                case MAV_CMD.MAV_CMD_DO_REPOSITION:
                    if (command.param1 > 0)
                    {
                        m_Speed = command.param1;
                    }
                    break;
                default:
                    return false;
            }
            // The vehicle jumps to the new position at once, where a real one flies there: param5
            // 35.5 gives lat 355000000, param7 10 gives alt 10000 mm.
            m_Lat = float.IsNaN(command.param5) ? m_Lat : (int)Math.Round(command.param5 * 1e7);
            m_Lon = float.IsNaN(command.param6) ? m_Lon : (int)Math.Round(command.param6 * 1e7);
            m_Alt = float.IsNaN(command.param7) ? m_Alt : (int)Math.Round(command.param7 * 1000);
            return true;
        }

        /// <summary>
        /// 次のミッション項目を要求する。最後の項目の後は MISSION_ACK を返し、ミッションを始める
        /// </summary>
        private void MissionNext(int seq, byte missionType, byte system, byte component)
        {
            if (seq < m_MissionCount)
            {
                Send(MAVLINK_MSG_ID.MISSION_REQUEST_INT, new mavlink_mission_request_int_t { seq = (ushort)seq, target_system = system, target_component = component, mission_type = missionType });
                return;
            }
            Send(MAVLINK_MSG_ID.MISSION_ACK, new mavlink_mission_ack_t { target_system = system, target_component = component, type = (byte)MAV_MISSION_RESULT.MAV_MISSION_ACCEPTED, mission_type = missionType });
            m_MissionReached = m_MissionCount > 0 ? 0 : -1;
            m_MissionCurrent = 0;
        }

        /// <summary>
        /// 毎秒のテレメトリ送信
        /// </summary>
        private void SendTelemetry()
        {
            lock (m_Lock)
            {
                uint elapsedMs = (uint)(DateTime.Now - m_Start).TotalMilliseconds;
                byte baseMode = (byte)(m_Armed ? m_BaseMode | (byte)MAV_MODE_FLAG.MAV_MODE_FLAG_SAFETY_ARMED : m_BaseMode & ~(byte)MAV_MODE_FLAG.MAV_MODE_FLAG_SAFETY_ARMED);
                byte state = (byte)(m_Armed ? MAV_STATE.MAV_STATE_ACTIVE : MAV_STATE.MAV_STATE_STANDBY);
                Send(MAVLINK_MSG_ID.HEARTBEAT, new mavlink_heartbeat_t(m_CustomMode, (byte)MAV_TYPE.MAV_TYPE_QUADROTOR, (byte)MAV_AUTOPILOT.MAV_AUTOPILOT_GENERIC, baseMode, state, 3));

                // 電圧は 1 セルのみ、飛行 1 秒ごとに残量を減らす
                var voltages = Enumerable.Repeat(ushort.MaxValue, 10).ToArray();
                voltages[0] = 12600;
                // Remaining charge falls one percent per minute since start, flying or not,
                // floored at 0 (90 s gives 99), and current_consumed counts seconds since start; a
                // real battery drains by use.
                Send(MAVLINK_MSG_ID.BATTERY_STATUS, new mavlink_battery_status_t
                {
                    current_consumed = (int)(elapsedMs / 1000), energy_consumed = -1, temperature = 2500, voltages = voltages,
                    current_battery = (short)(m_InAir ? 1500 : 100), battery_function = 1, type = 1,
                    battery_remaining = (sbyte)Math.Max(0, 100 - elapsedMs / 60000), voltages_ext = new ushort[4],
                });
                Send(MAVLINK_MSG_ID.GPS_RAW_INT, new mavlink_gps_raw_int_t
                {
                    time_usec = elapsedMs * 1000UL, lat = m_Lat, lon = m_Lon, alt = m_Alt, eph = 100, epv = 100,
                    vel = (ushort)(m_InAir ? m_Speed * 100 : 0), cog = ushort.MaxValue, fix_type = 3, satellites_visible = 10,
                });
                Send(MAVLINK_MSG_ID.GLOBAL_POSITION_INT, new mavlink_global_position_int_t
                {
                    time_boot_ms = elapsedMs, lat = m_Lat, lon = m_Lon, alt = m_Alt, relative_alt = m_Alt, hdg = ushort.MaxValue,
                });
                byte landed = (byte)(m_InAir ? MAV_LANDED_STATE.MAV_LANDED_STATE_IN_AIR : MAV_LANDED_STATE.MAV_LANDED_STATE_ON_GROUND);
                Send(MAVLINK_MSG_ID.EXTENDED_SYS_STATE, new mavlink_extended_sys_state_t { landed_state = landed });

                // ミッション中は 1 秒に 1 項目ずつ到達する
                if (m_MissionReached >= 0 && m_MissionReached < m_MissionCount)
                {
                    // Waypoints are reached one per second with no flight between them; with 3
                    // items, ticks report reached 0, 1, 2 and current 1, 2, 2, then only current
                    // 2.
                    Send(MAVLINK_MSG_ID.MISSION_ITEM_REACHED, new mavlink_mission_item_reached_t { seq = (ushort)m_MissionReached });
                    m_MissionReached++;
                    m_MissionCurrent = (ushort)Math.Min(m_MissionReached, m_MissionCount - 1);
                }
                Send(MAVLINK_MSG_ID.MISSION_CURRENT, new mavlink_mission_current_t { seq = m_MissionCurrent });
            }
        }

        /// <summary>
        /// 電文送信(接続が閉じていれば送らない)
        /// </summary>
        private void Send(MAVLINK_MSG_ID id, object message)
        {
            lock (m_Lock)
            {
                // Every frame is sent as system 1, component 1, unsigned.
                byte[] packet = m_Parser.GenerateMAVLinkPacket20(id, message, false, 1, 1);
                try
                {
                    if (m_Remote != null)
                    {
                        m_Socket.SendTo(packet, m_Remote);
                    }
                    else
                    {
                        m_Socket.Send(packet);
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// 停止
        /// </summary>
        public void Dispose()
        {
            m_Listener?.Stop();
            m_Socket?.Close();
            Closed.Wait(5000);
        }
    }
}
