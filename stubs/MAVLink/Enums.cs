// MAVLink C# ライブラリの代替(どのレジストリにもないため): 使われる列挙値のみ。
// 値は公開の MAVLink 2 プロトコル (common.xml) による。
using System;

namespace MAVLink
{
    /// <summary>扱うメッセージの ID(コントローラはこの全 ID を受信対象とする)</summary>
    public enum MAVLINK_MSG_ID
    {
        /// <summary>
        /// Only these IDs are named here, so Vehicle logs any other received ID as a bare number;
        /// the real library's enum names every message.
        /// </summary>
        HEARTBEAT = 0,
        SET_MODE = 11,
        GPS_RAW_INT = 24,
        GLOBAL_POSITION_INT = 33,
        MISSION_REQUEST = 40,
        MISSION_CURRENT = 42,
        MISSION_COUNT = 44,
        MISSION_ITEM_REACHED = 46,
        MISSION_ACK = 47,
        MISSION_REQUEST_INT = 51,
        MISSION_ITEM_INT = 73,
        COMMAND_LONG = 76,
        COMMAND_ACK = 77,
        BATTERY_STATUS = 147,
        EXTENDED_SYS_STATE = 245,
    }

    public enum MAV_CMD
    {
        MAV_CMD_NAV_WAYPOINT = 16,
        MAV_CMD_NAV_LAND = 21,
        MAV_CMD_NAV_TAKEOFF = 22,
        MAV_CMD_DO_SET_MODE = 176,
        MAV_CMD_DO_CHANGE_SPEED = 178,
        MAV_CMD_DO_REPOSITION = 192,
        MAV_CMD_COMPONENT_ARM_DISARM = 400,
    }

    [Flags]
    public enum MAV_MODE_FLAG
    {
        MAV_MODE_FLAG_CUSTOM_MODE_ENABLED = 1,
        MAV_MODE_FLAG_MANUAL_INPUT_ENABLED = 64,
        MAV_MODE_FLAG_SAFETY_ARMED = 128,
    }

    public enum MAV_AUTOPILOT
    {
        MAV_AUTOPILOT_GENERIC = 0,
        MAV_AUTOPILOT_INVALID = 8,
    }

    public enum MAV_TYPE
    {
        MAV_TYPE_QUADROTOR = 2,
        MAV_TYPE_ANTENNA_TRACKER = 5,
    }

    public enum MAV_STATE
    {
        MAV_STATE_STANDBY = 3,
        MAV_STATE_ACTIVE = 4,
    }

    public enum MAV_RESULT
    {
        MAV_RESULT_ACCEPTED = 0,
        MAV_RESULT_UNSUPPORTED = 3,
    }

    public enum MAV_MISSION_RESULT
    {
        MAV_MISSION_ACCEPTED = 0,
    }

    public enum MAV_LANDED_STATE
    {
        MAV_LANDED_STATE_ON_GROUND = 1,
        MAV_LANDED_STATE_IN_AIR = 2,
    }
}
