// MAVLink C# ライブラリの代替(どのレジストリにもないため): MAVLink 2 フレームの生成。
// 公開の MAVLink 2 プロトコルによる。署名には対応しない。
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MAVLink
{
    /// <summary>
    /// MAVLink 2 フレームの生成
    /// </summary>
    public class MavlinkParse
    {
        /// <summary>
        /// メッセージ ID ごとの構造体と CRC_EXTRA
        /// </summary>
        internal static readonly Dictionary<uint, (Type Type, byte CrcExtra)> Messages = new Dictionary<uint, (Type, byte)>
        {
            // Only these 15 IDs are known: indexing Messages for any other ID throws
            // KeyNotFoundException, while the real library has an entry for each message.
            [(uint)MAVLINK_MSG_ID.HEARTBEAT] = (typeof(mavlink_heartbeat_t), 50),
            [(uint)MAVLINK_MSG_ID.SET_MODE] = (typeof(mavlink_set_mode_t), 89),
            [(uint)MAVLINK_MSG_ID.GPS_RAW_INT] = (typeof(mavlink_gps_raw_int_t), 24),
            [(uint)MAVLINK_MSG_ID.GLOBAL_POSITION_INT] = (typeof(mavlink_global_position_int_t), 104),
            [(uint)MAVLINK_MSG_ID.MISSION_REQUEST] = (typeof(mavlink_mission_request_t), 230),
            [(uint)MAVLINK_MSG_ID.MISSION_CURRENT] = (typeof(mavlink_mission_current_t), 28),
            [(uint)MAVLINK_MSG_ID.MISSION_COUNT] = (typeof(mavlink_mission_count_t), 221),
            [(uint)MAVLINK_MSG_ID.MISSION_ITEM_REACHED] = (typeof(mavlink_mission_item_reached_t), 11),
            [(uint)MAVLINK_MSG_ID.MISSION_ACK] = (typeof(mavlink_mission_ack_t), 153),
            [(uint)MAVLINK_MSG_ID.MISSION_REQUEST_INT] = (typeof(mavlink_mission_request_int_t), 196),
            [(uint)MAVLINK_MSG_ID.MISSION_ITEM_INT] = (typeof(mavlink_mission_item_int_t), 38),
            [(uint)MAVLINK_MSG_ID.COMMAND_LONG] = (typeof(mavlink_command_long_t), 152),
            [(uint)MAVLINK_MSG_ID.COMMAND_ACK] = (typeof(mavlink_command_ack_t), 143),
            [(uint)MAVLINK_MSG_ID.BATTERY_STATUS] = (typeof(mavlink_battery_status_t), 154),
            [(uint)MAVLINK_MSG_ID.EXTENDED_SYS_STATE] = (typeof(mavlink_extended_sys_state_t), 130),
        };

        //送信シーケンス番号
        private byte m_Sequence;

        /// <summary>
        /// MAVLink 2 フレームを生成する(ペイロード末尾の 0 は省く)
        /// </summary>
        /// <param name="messageType">メッセージ ID</param>
        /// <param name="indata">メッセージ構造体</param>
        /// <param name="sign">署名(未対応)</param>
        /// <param name="sysid">送信元システム ID</param>
        /// <param name="compid">送信元コンポーネント ID</param>
        public byte[] GenerateMAVLinkPacket20(MAVLINK_MSG_ID messageType, object indata, bool sign, byte sysid = 255, byte compid = 190)
        {
            // sign is ignored: the flag bytes stay 0 and no signature is appended, whereas the
            // real library signs when asked and a key is set.
            int size = Marshal.SizeOf(indata);
            byte[] payload = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(indata, ptr, false);
                Marshal.Copy(ptr, payload, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            int length = size;
            while (length > 1 && payload[length - 1] == 0)
            {
                length--;
            }

            uint id = (uint)messageType;
            byte[] packet = new byte[length + 12];
            packet[0] = 0xFD;
            packet[1] = (byte)length;
            packet[4] = m_Sequence++;
            packet[5] = sysid;
            packet[6] = compid;
            packet[7] = (byte)id;
            packet[8] = (byte)(id >> 8);
            packet[9] = (byte)(id >> 16);
            Array.Copy(payload, 0, packet, 10, length);

            // 最後に CRC_EXTRA を加える
            byte crcExtra = Messages[id].CrcExtra;
            ushort crc = 0xFFFF;
            for (int i = 1; i < length + 11; i++)
            {
                byte b = i < length + 10 ? packet[i] : crcExtra;
                int tmp = (b ^ crc) & 0xFF;
                tmp = (tmp ^ (tmp << 4)) & 0xFF;
                crc = (ushort)((crc >> 8) ^ (tmp << 8) ^ (tmp << 3) ^ (tmp >> 4));
            }
            packet[length + 10] = (byte)crc;
            packet[length + 11] = (byte)(crc >> 8);
            return packet;
        }
    }
}
