// MAVLink C# ライブラリの代替(どのレジストリにもないため): 使われるメッセージの構造体。
// フィールドは公開の MAVLink 2 プロトコルの送信順(パディングなし)。
using System.Runtime.InteropServices;

namespace MAVLink
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_heartbeat_t
    {
        public mavlink_heartbeat_t(uint custom_mode, byte type, byte autopilot, byte base_mode, byte system_status, byte mavlink_version)
        {
            this.custom_mode = custom_mode;
            this.type = type;
            this.autopilot = autopilot;
            this.base_mode = base_mode;
            this.system_status = system_status;
            this.mavlink_version = mavlink_version;
        }

        public uint custom_mode;
        public byte type;
        public byte autopilot;
        public byte base_mode;
        public byte system_status;
        public byte mavlink_version;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_set_mode_t
    {
        public mavlink_set_mode_t(uint custom_mode, byte target_system, byte base_mode)
        {
            this.custom_mode = custom_mode;
            this.target_system = target_system;
            this.base_mode = base_mode;
        }

        public uint custom_mode;
        public byte target_system;
        public byte base_mode;
    }

    /// <summary>
    /// Ends before the yaw extension field of the real library's struct, so yaw is neither sent nor
    /// read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_gps_raw_int_t
    {
        public ulong time_usec;
        public int lat;
        public int lon;
        public int alt;
        public ushort eph;
        public ushort epv;
        public ushort vel;
        public ushort cog;
        public byte fix_type;
        public byte satellites_visible;
        public int alt_ellipsoid;
        public uint h_acc;
        public uint v_acc;
        public uint vel_acc;
        public uint hdg_acc;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_global_position_int_t
    {
        public uint time_boot_ms;
        public int lat;
        public int lon;
        public int alt;
        public int relative_alt;
        public short vx;
        public short vy;
        public short vz;
        public ushort hdg;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_mission_request_t
    {
        public ushort seq;
        public byte target_system;
        public byte target_component;
        public byte mission_type;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_mission_current_t
    {
        public ushort seq;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_mission_count_t
    {
        public mavlink_mission_count_t(ushort count, byte target_system, byte target_component, byte mission_type)
        {
            this.count = count;
            this.target_system = target_system;
            this.target_component = target_component;
            this.mission_type = mission_type;
        }

        public ushort count;
        public byte target_system;
        public byte target_component;
        public byte mission_type;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_mission_item_reached_t
    {
        public ushort seq;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_mission_ack_t
    {
        public byte target_system;
        public byte target_component;
        public byte type;
        public byte mission_type;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_mission_request_int_t
    {
        public ushort seq;
        public byte target_system;
        public byte target_component;
        public byte mission_type;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_mission_item_int_t
    {
        public mavlink_mission_item_int_t(float param1, float param2, float param3, float param4, int x, int y, float z,
            ushort seq, ushort command, byte target_system, byte target_component, byte frame, byte current, byte autocontinue, byte mission_type)
        {
            this.param1 = param1;
            this.param2 = param2;
            this.param3 = param3;
            this.param4 = param4;
            this.x = x;
            this.y = y;
            this.z = z;
            this.seq = seq;
            this.command = command;
            this.target_system = target_system;
            this.target_component = target_component;
            this.frame = frame;
            this.current = current;
            this.autocontinue = autocontinue;
            this.mission_type = mission_type;
        }

        public float param1;
        public float param2;
        public float param3;
        public float param4;
        public int x;
        public int y;
        public float z;
        public ushort seq;
        public ushort command;
        public byte target_system;
        public byte target_component;
        public byte frame;
        public byte current;
        public byte autocontinue;
        public byte mission_type;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_command_long_t
    {
        public mavlink_command_long_t(float param1, float param2, float param3, float param4, float param5, float param6, float param7,
            ushort command, byte target_system, byte target_component, byte confirmation)
        {
            this.param1 = param1;
            this.param2 = param2;
            this.param3 = param3;
            this.param4 = param4;
            this.param5 = param5;
            this.param6 = param6;
            this.param7 = param7;
            this.command = command;
            this.target_system = target_system;
            this.target_component = target_component;
            this.confirmation = confirmation;
        }

        public float param1;
        public float param2;
        public float param3;
        public float param4;
        public float param5;
        public float param6;
        public float param7;
        public ushort command;
        public byte target_system;
        public byte target_component;
        public byte confirmation;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_command_ack_t
    {
        public ushort command;
        public byte result;
        public byte progress;
        public int result_param2;
        public byte target_system;
        public byte target_component;
    }

    /// <summary>
    /// Ends before the real library's mode and fault_bitmask extension fields, so they are neither
    /// sent nor read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_battery_status_t
    {
        public int current_consumed;
        public int energy_consumed;
        public short temperature;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public ushort[] voltages;
        public short current_battery;
        public byte id;
        public byte battery_function;
        public byte type;
        public sbyte battery_remaining;
        public int time_remaining;
        public byte charge_state;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public ushort[] voltages_ext;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct mavlink_extended_sys_state_t
    {
        public byte vtol_state;
        public byte landed_state;
    }
}
