// Message classes of the MAVLink library (see MAVLink.cs for the layout rules).
// Standard messages: fields in the wire order of common.xml / ardupilotmega.xml; CRC_EXTRA from the same
// definitions. Mavnet dialect: fields in definition order; CRC_EXTRA computed from the definition.
namespace MavnetCore.Mavlink
{
    public partial class MAVLink
    {
        public enum MAVLINK_MSG_ID : uint
        {
            HEARTBEAT = 0,
            SYS_STATUS = 1,
            SYSTEM_TIME = 2,
            SET_MODE = 11,
            PARAM_REQUEST_READ = 20,
            PARAM_VALUE = 22,
            PARAM_SET = 23,
            GPS_RAW_INT = 24,
            ATTITUDE = 30,
            GLOBAL_POSITION_INT = 33,
            SERVO_OUTPUT_RAW = 36,
            MISSION_ITEM = 39,
            MISSION_REQUEST = 40,
            MISSION_SET_CURRENT = 41,
            MISSION_COUNT = 44,
            MISSION_CLEAR_ALL = 45,
            MISSION_ITEM_REACHED = 46,
            MISSION_ACK = 47,
            MISSION_REQUEST_INT = 51,
            REQUEST_DATA_STREAM = 66,
            MISSION_ITEM_INT = 73,
            VFR_HUD = 74,
            COMMAND_LONG = 76,
            COMMAND_ACK = 77,
            AUTOPILOT_VERSION = 148,
            WIND = 168,
            RANGEFINDER = 173,
            RALLY_POINT = 175,
            RALLY_FETCH_POINT = 176,
            CAMERA_FEEDBACK = 180,
            EKF_STATUS_REPORT = 193,
            HOME_POSITION = 242,
            V2_EXTENSION = 248,
            STATUSTEXT = 253,
            CAMERA_INFORMATION = 259,
            CAMERA_SETTINGS = 260,
            STORAGE_INFORMATION = 261,
            CAMERA_CAPTURE_STATUS = 262,
            MOUNT_ORIENTATION = 265,
            VIDEO_STREAM_INFORMATION = 269,
            VIDEO_STREAM_STATUS = 270,
            GIMBAL_MANAGER_INFORMATION = 280,
            PARAM_EXT_REQUEST_READ = 320,
            PARAM_EXT_VALUE = 322,
            PARAM_EXT_SET = 323,
            PARAM_EXT_ACK = 324,

            MAVNET_COMMAND = 43001,
            MAVNET_MISSION_TRANSFER = 43002,
            MAVNET_COMM_REGISTRATION = 43003,
            MAVNET_COMM_GROUP_CONFIGURATION = 43004,
            MAVNET_MESSAGE = 43005,
            MAVNET_PARAM_REQUEST_READ = 43006,
            MAVNET_STATE_COPTER = 43009,
            MAVNET_STATE_ROVER = 43010,
            MAVNET_STATE_PLANE = 43011,
            MAVNET_PARAM_COPTER = 43020,
            MAVNET_PARAM_ROVER = 43021,
            MAVNET_PARAM_PLANE = 43022,
            MAVNET_SENSOR_BATTERY = 43030,
            MAVNET_SENSOR_FLOW = 43031,
            MAVNET_SENSOR_SWITCH = 43032,
        }

        /// <summary>id -> name, class, CRC_EXTRA (null: computed from the class's definition).</summary>
        public static readonly message_info[] MAVLINK_MESSAGE_INFOS =
        {
            new message_info(0, "HEARTBEAT", 50, typeof(mavlink_heartbeat_t)),
            new message_info(1, "SYS_STATUS", 124, typeof(mavlink_sys_status_t)),
            new message_info(2, "SYSTEM_TIME", 137, typeof(mavlink_system_time_t)),
            new message_info(11, "SET_MODE", 89, typeof(mavlink_set_mode_t)),
            new message_info(20, "PARAM_REQUEST_READ", 214, typeof(mavlink_param_request_read_t)),
            new message_info(22, "PARAM_VALUE", 220, typeof(mavlink_param_value_t)),
            new message_info(23, "PARAM_SET", 168, typeof(mavlink_param_set_t)),
            new message_info(24, "GPS_RAW_INT", 24, typeof(mavlink_gps_raw_int_t)),
            new message_info(30, "ATTITUDE", 39, typeof(mavlink_attitude_t)),
            new message_info(33, "GLOBAL_POSITION_INT", 104, typeof(mavlink_global_position_int_t)),
            new message_info(36, "SERVO_OUTPUT_RAW", 222, typeof(mavlink_servo_output_raw_t)),
            new message_info(39, "MISSION_ITEM", 254, typeof(mavlink_mission_item_t)),
            new message_info(40, "MISSION_REQUEST", 230, typeof(mavlink_mission_request_t)),
            new message_info(41, "MISSION_SET_CURRENT", 28, typeof(mavlink_mission_set_current_t)),
            new message_info(44, "MISSION_COUNT", 221, typeof(mavlink_mission_count_t)),
            new message_info(45, "MISSION_CLEAR_ALL", 232, typeof(mavlink_mission_clear_all_t)),
            new message_info(46, "MISSION_ITEM_REACHED", 11, typeof(mavlink_mission_item_reached_t)),
            new message_info(47, "MISSION_ACK", 153, typeof(mavlink_mission_ack_t)),
            new message_info(51, "MISSION_REQUEST_INT", 196, typeof(mavlink_mission_request_int_t)),
            new message_info(66, "REQUEST_DATA_STREAM", 148, typeof(mavlink_request_data_stream_t)),
            new message_info(73, "MISSION_ITEM_INT", 38, typeof(mavlink_mission_item_int_t)),
            new message_info(74, "VFR_HUD", 20, typeof(mavlink_vfr_hud_t)),
            new message_info(76, "COMMAND_LONG", 152, typeof(mavlink_command_long_t)),
            new message_info(77, "COMMAND_ACK", 143, typeof(mavlink_command_ack_t)),
            new message_info(148, "AUTOPILOT_VERSION", 178, typeof(mavlink_autopilot_version_t)),
            new message_info(168, "WIND", 1, typeof(mavlink_wind_t)),
            new message_info(173, "RANGEFINDER", 83, typeof(mavlink_rangefinder_t)),
            new message_info(175, "RALLY_POINT", 138, typeof(mavlink_rally_point_t)),
            new message_info(176, "RALLY_FETCH_POINT", 234, typeof(mavlink_rally_fetch_point_t)),
            new message_info(180, "CAMERA_FEEDBACK", 52, typeof(mavlink_camera_feedback_t)),
            new message_info(193, "EKF_STATUS_REPORT", 71, typeof(mavlink_ekf_status_report_t)),
            new message_info(242, "HOME_POSITION", 104, typeof(mavlink_home_position_t)),
            new message_info(248, "V2_EXTENSION", 8, typeof(mavlink_v2_extension_t)),
            new message_info(253, "STATUSTEXT", 83, typeof(mavlink_statustext_t)),
            new message_info(259, "CAMERA_INFORMATION", 92, typeof(mavlink_camera_information_t)),
            new message_info(260, "CAMERA_SETTINGS", 146, typeof(mavlink_camera_settings_t)),
            new message_info(261, "STORAGE_INFORMATION", 179, typeof(mavlink_storage_information_t)),
            new message_info(262, "CAMERA_CAPTURE_STATUS", 12, typeof(mavlink_camera_capture_status_t)),
            new message_info(265, "MOUNT_ORIENTATION", 26, typeof(mavlink_mount_orientation_t)),
            new message_info(269, "VIDEO_STREAM_INFORMATION", 109, typeof(mavlink_video_stream_information_t)),
            new message_info(270, "VIDEO_STREAM_STATUS", 59, typeof(mavlink_video_stream_status_t)),
            new message_info(280, "GIMBAL_MANAGER_INFORMATION", 70, typeof(mavlink_gimbal_manager_information_t)),
            new message_info(320, "PARAM_EXT_REQUEST_READ", 243, typeof(mavlink_param_ext_request_read_t)),
            new message_info(322, "PARAM_EXT_VALUE", 243, typeof(mavlink_param_ext_value_t)),
            new message_info(323, "PARAM_EXT_SET", 78, typeof(mavlink_param_ext_set_t)),
            new message_info(324, "PARAM_EXT_ACK", 132, typeof(mavlink_param_ext_ack_t)),
            new message_info(43001, "MAVNET_COMMAND", null, typeof(mavlink_mavnet_command_t)),
            new message_info(43002, "MAVNET_MISSION_TRANSFER", null, typeof(mavlink_mavnet_mission_transfer_t)),
            new message_info(43003, "MAVNET_COMM_REGISTRATION", null, typeof(mavlink_mavnet_comm_registration_t)),
            new message_info(43004, "MAVNET_COMM_GROUP_CONFIGURATION", null, typeof(mavlink_mavnet_comm_group_configuration_t)),
            new message_info(43005, "MAVNET_MESSAGE", null, typeof(mavlink_mavnet_message_t)),
            new message_info(43006, "MAVNET_PARAM_REQUEST_READ", null, typeof(mavlink_mavnet_param_request_read_t)),
            new message_info(43009, "MAVNET_STATE_COPTER", null, typeof(mavlink_mavnet_state_copter_t)),
            new message_info(43010, "MAVNET_STATE_ROVER", null, typeof(mavlink_mavnet_state_rover_t)),
            new message_info(43011, "MAVNET_STATE_PLANE", null, typeof(mavlink_mavnet_state_plane_t)),
            new message_info(43020, "MAVNET_PARAM_COPTER", null, typeof(mavlink_mavnet_param_copter_t)),
            new message_info(43021, "MAVNET_PARAM_ROVER", null, typeof(mavlink_mavnet_param_rover_t)),
            new message_info(43022, "MAVNET_PARAM_PLANE", null, typeof(mavlink_mavnet_param_plane_t)),
            new message_info(43030, "MAVNET_SENSOR_BATTERY", null, typeof(mavlink_mavnet_sensor_battery_t)),
            new message_info(43031, "MAVNET_SENSOR_FLOW", null, typeof(mavlink_mavnet_sensor_flow_t)),
            new message_info(43032, "MAVNET_SENSOR_SWITCH", null, typeof(mavlink_mavnet_sensor_switch_t)),
        };

        // ---------------------------------------------------------------- common.xml / ardupilotmega.xml

        /// <summary>HEARTBEAT (0)</summary>
        public class mavlink_heartbeat_t
        {
            public uint custom_mode;
            public MAV_TYPE type;
            public MAV_AUTOPILOT autopilot;
            public MAV_MODE_FLAG base_mode;
            public MAV_STATE system_status;
            public byte mavlink_version;
        }
        /// <summary>SYS_STATUS (1)</summary>
        public class mavlink_sys_status_t
        {
            public uint onboard_control_sensors_present;
            public uint onboard_control_sensors_enabled;
            public uint onboard_control_sensors_health;
            public ushort load;
            public ushort voltage_battery;
            public short current_battery;
            public ushort drop_rate_comm;
            public ushort errors_comm;
            public ushort errors_count1;
            public ushort errors_count2;
            public ushort errors_count3;
            public ushort errors_count4;
            public sbyte battery_remaining;
            [MavExt] public uint onboard_control_sensors_present_extended;
            [MavExt] public uint onboard_control_sensors_enabled_extended;
            [MavExt] public uint onboard_control_sensors_health_extended;
        }
        /// <summary>SYSTEM_TIME (2)</summary>
        public class mavlink_system_time_t
        {
            public ulong time_unix_usec;
            public uint time_boot_ms;
        }
        /// <summary>SET_MODE (11)</summary>
        public class mavlink_set_mode_t
        {
            public uint custom_mode;
            public byte target_system;
            public MAV_MODE base_mode;
        }
        /// <summary>PARAM_REQUEST_READ (20)</summary>
        public class mavlink_param_request_read_t
        {
            public short param_index;
            public byte target_system;
            public byte target_component;
            [MavArray(16)] public string param_id;
        }
        /// <summary>PARAM_VALUE (22)</summary>
        public class mavlink_param_value_t
        {
            public float param_value;
            public ushort param_count;
            public ushort param_index;
            [MavArray(16)] public string param_id;
            public MAV_PARAM_TYPE param_type;
        }
        /// <summary>PARAM_SET (23)</summary>
        public class mavlink_param_set_t
        {
            public float param_value;
            public byte target_system;
            public byte target_component;
            [MavArray(16)] public string param_id;
            public MAV_PARAM_TYPE param_type;
        }
        /// <summary>GPS_RAW_INT (24)</summary>
        public class mavlink_gps_raw_int_t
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
            [MavExt] public int alt_ellipsoid;
            [MavExt] public uint h_acc;
            [MavExt] public uint v_acc;
            [MavExt] public uint vel_acc;
            [MavExt] public uint hdg_acc;
            [MavExt] public ushort yaw;
        }
        /// <summary>ATTITUDE (30)</summary>
        public class mavlink_attitude_t
        {
            public uint time_boot_ms;
            public float roll;
            public float pitch;
            public float yaw;
            public float rollspeed;
            public float pitchspeed;
            public float yawspeed;
        }
        /// <summary>GLOBAL_POSITION_INT (33)</summary>
        public class mavlink_global_position_int_t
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
        /// <summary>SERVO_OUTPUT_RAW (36)</summary>
        public class mavlink_servo_output_raw_t
        {
            public uint time_usec;
            public ushort servo1_raw;
            public ushort servo2_raw;
            public ushort servo3_raw;
            public ushort servo4_raw;
            public ushort servo5_raw;
            public ushort servo6_raw;
            public ushort servo7_raw;
            public ushort servo8_raw;
            public byte port;
            [MavExt] public ushort servo9_raw;
            [MavExt] public ushort servo10_raw;
            [MavExt] public ushort servo11_raw;
            [MavExt] public ushort servo12_raw;
            [MavExt] public ushort servo13_raw;
            [MavExt] public ushort servo14_raw;
            [MavExt] public ushort servo15_raw;
            [MavExt] public ushort servo16_raw;
        }
        /// <summary>MISSION_ITEM (39)</summary>
        public class mavlink_mission_item_t
        {
            public float param1;
            public float param2;
            public float param3;
            public float param4;
            public float x;
            public float y;
            public float z;
            public ushort seq;
            public MAV_CMD command;
            public byte target_system;
            public byte target_component;
            public MAV_FRAME frame;
            public byte current;
            public byte autocontinue;
            [MavExt] public MAV_MISSION_TYPE mission_type;
        }
        /// <summary>MISSION_REQUEST (40)</summary>
        public class mavlink_mission_request_t
        {
            public ushort seq;
            public byte target_system;
            public byte target_component;
            [MavExt] public MAV_MISSION_TYPE mission_type;
        }
        /// <summary>MISSION_SET_CURRENT (41)</summary>
        public class mavlink_mission_set_current_t
        {
            public byte target_system;
            public byte target_component;
            public ushort seq;
        }
        /// <summary>MISSION_COUNT (44)</summary>
        public class mavlink_mission_count_t
        {
            public byte target_system;
            public byte target_component;
            public ushort count;
            [MavExt] public MAV_MISSION_TYPE mission_type;
            [MavExt] public uint opaque_id;
        }
        /// <summary>MISSION_CLEAR_ALL (45)</summary>
        public class mavlink_mission_clear_all_t
        {
            public byte target_system;
            public byte target_component;
            [MavExt] public MAV_MISSION_TYPE mission_type;
        }
        /// <summary>MISSION_REQUEST_INT (51)</summary>
        public class mavlink_mission_request_int_t
        {
            public byte target_system;
            public byte target_component;
            public ushort seq;
            [MavExt] public MAV_MISSION_TYPE mission_type;
        }
        /// <summary>MISSION_ITEM_REACHED (46)</summary>
        public class mavlink_mission_item_reached_t
        {
            public ushort seq;
        }
        /// <summary>MISSION_ACK (47)</summary>
        public class mavlink_mission_ack_t
        {
            public byte target_system;
            public byte target_component;
            public MAV_MISSION_RESULT type;
            [MavExt] public MAV_MISSION_TYPE mission_type;
            [MavExt] public uint opaque_id;
        }
        /// <summary>REQUEST_DATA_STREAM (66)</summary>
        public class mavlink_request_data_stream_t
        {
            public ushort req_message_rate;
            public byte target_system;
            public byte target_component;
            public byte req_stream_id;
            public byte start_stop;
        }
        /// <summary>MISSION_ITEM_INT (73)</summary>
        public class mavlink_mission_item_int_t
        {
            public float param1;
            public float param2;
            public float param3;
            public float param4;
            public int x;
            public int y;
            public float z;
            public ushort seq;
            public MAV_CMD command;
            public byte target_system;
            public byte target_component;
            public MAV_FRAME frame;
            public byte current;
            public byte autocontinue;
            [MavExt] public MAV_MISSION_TYPE mission_type;
        }
        /// <summary>VFR_HUD (74)</summary>
        public class mavlink_vfr_hud_t
        {
            public float airspeed;
            public float groundspeed;
            public float alt;
            public float climb;
            public short heading;
            public ushort throttle;
        }
        /// <summary>COMMAND_LONG (76)</summary>
        public class mavlink_command_long_t
        {
            public float param1;
            public float param2;
            public float param3;
            public float param4;
            public float param5;
            public float param6;
            public float param7;
            public MAV_CMD command;
            public byte target_system;
            public byte target_component;
            public byte confirmation;
        }
        /// <summary>COMMAND_ACK (77)</summary>
        public class mavlink_command_ack_t
        {
            public MAV_CMD command;
            public MAV_RESULT result;
            [MavExt] public byte progress;
            [MavExt] public int result_param2;
            [MavExt] public byte target_system;
            [MavExt] public byte target_component;
        }
        /// <summary>AUTOPILOT_VERSION (148)</summary>
        public class mavlink_autopilot_version_t
        {
            public ulong capabilities;
            public ulong uid;
            public uint flight_sw_version;
            public uint middleware_sw_version;
            public uint os_sw_version;
            public uint board_version;
            public ushort vendor_id;
            public ushort product_id;
            [MavArray(8)] public byte[] flight_custom_version;
            [MavArray(8)] public byte[] middleware_custom_version;
            [MavArray(8)] public byte[] os_custom_version;
            [MavArray(18), MavExt] public byte[] uid2;
        }
        /// <summary>WIND (168)</summary>
        public class mavlink_wind_t
        {
            public float direction;
            public float speed;
            public float speed_z;
        }
        /// <summary>RANGEFINDER (173)</summary>
        public class mavlink_rangefinder_t
        {
            public float distance;
            public float voltage;
        }
        /// <summary>RALLY_POINT (175)</summary>
        public class mavlink_rally_point_t
        {
            public int lat;
            public int lng;
            public short alt;
            public short break_alt;
            public ushort land_dir;
            public byte target_system;
            public byte target_component;
            public byte idx;
            public byte count;
            public byte flags;
        }
        /// <summary>RALLY_FETCH_POINT (176)</summary>
        public class mavlink_rally_fetch_point_t
        {
            public byte target_system;
            public byte target_component;
            public byte idx;
        }
        /// <summary>CAMERA_FEEDBACK (180)</summary>
        public class mavlink_camera_feedback_t
        {
            public ulong time_usec;
            public int lat;
            public int lng;
            public float alt_msl;
            public float alt_rel;
            public float roll;
            public float pitch;
            public float yaw;
            public float foc_len;
            public ushort img_idx;
            public byte target_system;
            public byte cam_idx;
            public byte flags;
            [MavExt] public ushort completed_captures;
        }
        /// <summary>EKF_STATUS_REPORT (193)</summary>
        public class mavlink_ekf_status_report_t
        {
            public float velocity_variance;
            public float pos_horiz_variance;
            public float pos_vert_variance;
            public float compass_variance;
            public float terrain_alt_variance;
            public EKF_STATUS_FLAGS flags;
            [MavExt] public float airspeed_variance;
        }
        /// <summary>HOME_POSITION (242)</summary>
        public class mavlink_home_position_t
        {
            public int latitude;
            public int longitude;
            public int altitude;
            public float x;
            public float y;
            public float z;
            [MavArray(4)] public float[] q;
            public float approach_x;
            public float approach_y;
            public float approach_z;
            [MavExt] public ulong time_usec;
        }
        /// <summary>V2_EXTENSION (248)</summary>
        public class mavlink_v2_extension_t
        {
            public ushort message_type;
            public byte target_network;
            public byte target_system;
            public byte target_component;
            [MavArray(249)] public byte[] payload;
        }
        /// <summary>STATUSTEXT (253)</summary>
        public class mavlink_statustext_t
        {
            public MAV_SEVERITY severity;
            [MavArray(50)] public string text;
            [MavExt] public ushort id;
            [MavExt] public byte chunk_seq;
        }
        /// <summary>CAMERA_INFORMATION (259)</summary>
        public class mavlink_camera_information_t
        {
            public uint time_boot_ms;
            public uint firmware_version;
            public float focal_length;
            public float sensor_size_h;
            public float sensor_size_v;
            public CAMERA_CAP_FLAGS flags;
            public ushort resolution_h;
            public ushort resolution_v;
            public ushort cam_definition_version;
            [MavArray(32)] public byte[] vendor_name;
            [MavArray(32)] public byte[] model_name;
            public byte lens_id;
            [MavArray(140)] public byte[] cam_definition_uri;
            [MavExt] public byte gimbal_device_id;
            [MavExt] public byte camera_device_id;
        }
        /// <summary>CAMERA_SETTINGS (260)</summary>
        public class mavlink_camera_settings_t
        {
            public uint time_boot_ms;
            public CAMERA_MODE mode_id;
            [MavExt] public float zoomLevel;
            [MavExt] public float focusLevel;
            [MavExt] public byte camera_device_id;
        }
        /// <summary>STORAGE_INFORMATION (261)</summary>
        public class mavlink_storage_information_t
        {
            public uint time_boot_ms;
            public float total_capacity;
            public float used_capacity;
            public float available_capacity;
            public float read_speed;
            public float write_speed;
            public byte storage_id;
            public byte storage_count;
            public STORAGE_STATUS status;
            [MavExt] public STORAGE_TYPE type;
            [MavArray(32), MavExt] public byte[] name;
            [MavExt] public byte storage_usage;
        }
        /// <summary>CAMERA_CAPTURE_STATUS (262)</summary>
        public class mavlink_camera_capture_status_t
        {
            public uint time_boot_ms;
            public float image_interval;
            public uint recording_time_ms;
            public float available_capacity;
            public byte image_status;
            public byte video_status;
            [MavExt] public int image_count;
            [MavExt] public byte camera_device_id;
        }
        /// <summary>MOUNT_ORIENTATION (265)</summary>
        public class mavlink_mount_orientation_t
        {
            public uint time_boot_ms;
            public float roll;
            public float pitch;
            public float yaw;
            [MavExt] public float yaw_absolute;
        }
        /// <summary>VIDEO_STREAM_INFORMATION (269)</summary>
        public class mavlink_video_stream_information_t
        {
            public float framerate;
            public uint bitrate;
            public VIDEO_STREAM_STATUS_FLAGS flags;
            public ushort resolution_h;
            public ushort resolution_v;
            public ushort rotation;
            public ushort hfov;
            public byte stream_id;
            public byte count;
            public VIDEO_STREAM_TYPE type;
            [MavArray(32)] public byte[] name;
            [MavArray(160)] public byte[] uri;
            [MavExt] public VIDEO_STREAM_ENCODING encoding;
            [MavExt] public byte camera_device_id;
        }
        /// <summary>VIDEO_STREAM_STATUS (270)</summary>
        public class mavlink_video_stream_status_t
        {
            public float framerate;
            public uint bitrate;
            public VIDEO_STREAM_STATUS_FLAGS flags;
            public ushort resolution_h;
            public ushort resolution_v;
            public ushort rotation;
            public ushort hfov;
            public byte stream_id;
            [MavExt] public byte camera_device_id;
        }
        /// <summary>GIMBAL_MANAGER_INFORMATION (280)</summary>
        public class mavlink_gimbal_manager_information_t
        {
            public uint time_boot_ms;
            public uint cap_flags;
            public float roll_min;
            public float roll_max;
            public float pitch_min;
            public float pitch_max;
            public float yaw_min;
            public float yaw_max;
            public byte gimbal_device_id;
        }
        /// <summary>PARAM_EXT_REQUEST_READ (320)</summary>
        public class mavlink_param_ext_request_read_t
        {
            public short param_index;
            public byte target_system;
            public byte target_component;
            [MavArray(16)] public string param_id;
        }
        /// <summary>PARAM_EXT_VALUE (322)</summary>
        public class mavlink_param_ext_value_t
        {
            public ushort param_count;
            public ushort param_index;
            [MavArray(16)] public string param_id;
            [MavArray(128)] public byte[] param_value;
            public MAV_PARAM_EXT_TYPE param_type;
        }
        /// <summary>PARAM_EXT_SET (323)</summary>
        public class mavlink_param_ext_set_t
        {
            public byte target_system;
            public byte target_component;
            [MavArray(16)] public string param_id;
            [MavArray(128)] public byte[] param_value;
            public MAV_PARAM_EXT_TYPE param_type;
        }
        /// <summary>PARAM_EXT_ACK (324)</summary>
        public class mavlink_param_ext_ack_t
        {
            [MavArray(16)] public string param_id;
            [MavArray(128)] public byte[] param_value;
            public MAV_PARAM_EXT_TYPE param_type;
            public PARAM_ACK param_result;
        }

        // ---------------------------------------------------------------- mavnet dialect

        /// <summary>MAVNET_COMMAND (43001): a command to one asset, or (mission_sequence 1..N) one item of an uploaded mission.</summary>
        public class mavlink_mavnet_command_t
        {
            public byte target_system;
            public byte target_component;
            public MAVNET_CMD command;
            public uint command_sequence;
            public ushort mission_sequence;
            public int param1;
            public int param2;
            public int param3;
            public int param4;
            public int param5;
            public int param6;
            public int param7;
        }

        /// <summary>MAVNET_MISSION_TRANSFER (43002): announces a mission upload (0) or asks for a download (1).</summary>
        public class mavlink_mavnet_mission_transfer_t
        {
            public byte target_system;
            public uint command_sequence;
            public byte transfer_direction;
            public ushort mission_parts;
            [MavArray(16)] public byte[] mission_id;
            [MavArray(16)] public byte[] mission_name;
        }

        /// <summary>MAVNET_COMM_REGISTRATION (43003): an asset registers with the server.</summary>
        public class mavlink_mavnet_comm_registration_t
        {
            [MavArray(16)] public byte[] comm_group_name;
            [MavArray(24)] public byte[] callsign;
            [MavArray(24)] public byte[] serial_number;
            public byte system_type;
            public uint micro_hard_id;
        }

        /// <summary>MAVNET_COMM_GROUP_CONFIGURATION (43004): the server assigns callsign, group and MAVLink id.</summary>
        public class mavlink_mavnet_comm_group_configuration_t
        {
            [MavArray(16)] public byte[] comm_group_name;
            [MavArray(24)] public byte[] callsign;
            public byte mavlink_id;
        }

        /// <summary>MAVNET_MESSAGE (43005): a text message from an asset.</summary>
        public class mavlink_mavnet_message_t
        {
            public ulong time_usec;
            public MAV_SEVERITY severity;
            [MavArray(100)] public string text;
        }

        /// <summary>MAVNET_PARAM_REQUEST_READ (43006): asks for the parameter set of the FMU (component 0) or of a sensor.</summary>
        public class mavlink_mavnet_param_request_read_t
        {
            public byte target_system;
            public byte target_component;
        }

        /// <summary>MAVNET_STATE_COPTER (43009)</summary>
        public class mavlink_mavnet_state_copter_t
        {
            public MAV_TYPE system_type;
            public uint command_sequence;
            public long state_sequence;
            public byte subscription;
            public ulong time_usec;
            public byte pause;
            public byte fly;
            public byte speed;
            public int immediate_altitude_ahl;
            public int interval_cell;
            public int interval_sat;
            [MavArray(2)] public short[] system_temperature;
            [MavArray(16)] public byte[] param_hash;
            public int destination_latitude;
            public int destination_longitude;
            public int destination_altitude_ahl;
            public int target_latitude;
            public int target_longitude;
            public int target_altitude_ahl;
            public int home_latitude;
            public int home_longitude;
            public int home_altitude_amsl;
            public byte mission_active;
            [MavArray(16)] public byte[] mission_id;
            public sbyte mission_upload;
            public int mission_delay;
            public ushort mission_sequence;
            public COMM_INTERFACE transmit_interface;
            public sbyte los_rssi;
            public sbyte cellular_rssi;
            public sbyte satellite_rssi;
            public ASSET_STATE_FLAG flags;
            public MAV_MODE_FLAG base_mode;
            public uint custom_mode;
            public MAV_STATE system_status;
            public int latitude;
            public int longitude;
            public int altitude_amsl;
            public int altitude_ahl;
            public int altitude_agl;
            public float airspeed;
            public float groundspeed;
            public short heading;
            public short roll;
            public short pitch;
            public byte gps_fix_type;
            public byte gps_satellites_visible;
            public ushort voltage_battery;
            public sbyte battery_remaining;
            public EKF_STATUS_FLAGS ekf_status_flags;
        }

        /// <summary>MAVNET_STATE_ROVER (43010)</summary>
        public class mavlink_mavnet_state_rover_t
        {
            public MAV_TYPE system_type;
            public uint command_sequence;
            public long state_sequence;
            public byte subscription;
            public ulong time_usec;
            public byte pause;
            public byte speed;
            public int interval_cell;
            public int interval_sat;
            [MavArray(2)] public short[] system_temperature;
            [MavArray(16)] public byte[] param_hash;
            public int destination_latitude;
            public int destination_longitude;
            public int destination_altitude_ahl;
            public int target_latitude;
            public int target_longitude;
            public int target_altitude_ahl;
            public int home_latitude;
            public int home_longitude;
            public int home_altitude_amsl;
            public byte mission_active;
            [MavArray(16)] public byte[] mission_id;
            public sbyte mission_upload;
            public int mission_delay;
            public ushort mission_sequence;
            public COMM_INTERFACE transmit_interface;
            public sbyte los_rssi;
            public sbyte cellular_rssi;
            public sbyte satellite_rssi;
            public ASSET_STATE_FLAG flags;
            public MAV_MODE_FLAG base_mode;
            public uint custom_mode;
            public MAV_STATE system_status;
            public int latitude;
            public int longitude;
            public int altitude_amsl;
            public float groundspeed;
            public short heading;
            public byte gps_fix_type;
            public byte gps_satellites_visible;
            public ushort voltage_battery;
            public sbyte battery_remaining;
        }

        /// <summary>MAVNET_STATE_PLANE (43011)</summary>
        public class mavlink_mavnet_state_plane_t
        {
            public MAV_TYPE system_type;
            public uint command_sequence;
            public long state_sequence;
            public byte subscription;
            public ulong time_usec;
            public byte pause;
            public byte fly;
            public byte speed;
            public int immediate_altitude_ahl;
            public int interval_cell;
            public int interval_sat;
            [MavArray(2)] public short[] system_temperature;
            [MavArray(16)] public byte[] param_hash;
            public int destination_latitude;
            public int destination_longitude;
            public int destination_altitude_ahl;
            public int target_latitude;
            public int target_longitude;
            public int target_altitude_ahl;
            public int home_latitude;
            public int home_longitude;
            public int home_altitude_amsl;
            public byte mission_active;
            [MavArray(16)] public byte[] mission_id;
            public sbyte mission_upload;
            public int mission_delay;
            public ushort mission_sequence;
            public COMM_INTERFACE transmit_interface;
            public sbyte los_rssi;
            public sbyte cellular_rssi;
            public sbyte satellite_rssi;
            public ASSET_STATE_FLAG flags;
            public MAV_MODE_FLAG base_mode;
            public uint custom_mode;
            public MAV_STATE system_status;
            public int latitude;
            public int longitude;
            public int altitude_amsl;
            public int altitude_ahl;
            public int altitude_agl;
            public ushort heading_sp;
            public ushort airspeed_sp;
            public short climb_rate;
            public float airspeed;
            public float groundspeed;
            public short heading;
            public short roll;
            public short pitch;
            public byte gps_fix_type;
            public byte gps_satellites_visible;
            public ushort voltage_battery;
            public sbyte battery_remaining;
            public EKF_STATUS_FLAGS ekf_status_flags;
        }

        /// <summary>MAVNET_PARAM_COPTER (43020): the copter parameter set (sent on request, applied when received).</summary>
        public class mavlink_mavnet_param_copter_t
        {
            public byte target_system;
            public uint command_sequence;
            public ushort wp_radius;
            public byte fs_batt_enable;
            public ushort fs_batt_voltage;
            public byte fence_enable;
            public ushort fence_alt_max;
            public ushort fence_radius;
            public ushort rtl_alt;
            public byte fs_thr_enable;
            public ushort wpnav_speed;
            public byte fs_ekf_action;
            public byte fs_rangefinder;
            public ushort fs_rangefinder_alt;
            public byte batt_num_cells;
            public byte mavlink_enable;
            public uint tether_length_max;
            public int rally_point_1_latitude;
            public int rally_point_1_longitude;
            public short rally_point_1_ahl;
            public int rally_point_2_latitude;
            public int rally_point_2_longitude;
            public short rally_point_2_ahl;
        }

        /// <summary>MAVNET_PARAM_ROVER (43021)</summary>
        public class mavlink_mavnet_param_rover_t
        {
            public byte target_system;
            public uint command_sequence;
            public ushort wp_radius;
            public byte fs_batt_enable;
            public ushort fs_batt_voltage;
            public byte fence_enable;
            public ushort fence_radius;
            public byte fs_thr_enable;
            public ushort wpnav_speed;
            public byte fs_ekf_action;
            public byte batt_num_cells;
            public byte mavlink_enable;
            public int rally_point_1_latitude;
            public int rally_point_1_longitude;
            public short rally_point_1_ahl;
            public int rally_point_2_latitude;
            public int rally_point_2_longitude;
            public short rally_point_2_ahl;
        }

        /// <summary>MAVNET_PARAM_PLANE (43022)</summary>
        public class mavlink_mavnet_param_plane_t
        {
            public byte target_system;
            public uint command_sequence;
            public ushort wp_radius;
            public byte fs_batt_enable;
            public ushort fs_batt_voltage;
            public byte fence_enable;
            public ushort fence_alt_max;
            public ushort fence_radius;
            public ushort rtl_alt;
            public byte fs_thr_enable;
            public ushort wpnav_speed;
            public byte fs_ekf_action;
            public byte fs_rangefinder;
            public ushort fs_rangefinder_alt;
            public byte batt_num_cells;
            public byte mavlink_enable;
            public uint tether_length_max;
            public int rally_point_1_latitude;
            public int rally_point_1_longitude;
            public short rally_point_1_ahl;
            public int rally_point_2_latitude;
            public int rally_point_2_longitude;
            public short rally_point_2_ahl;
        }

        /// <summary>MAVNET_SENSOR_BATTERY (43030)</summary>
        public class mavlink_mavnet_sensor_battery_t
        {
            public MAVNET_SENSOR_FLAG flags;
            [MavArray(24)] public byte[] serial_num;
            public long state_sequence;
            public uint command_sequence;
            public ulong time_usec;
            [MavArray(16)] public byte[] param_hash;
            public int current;
            public ushort voltage;
            public ushort ttg;
            public byte soc;
            public byte alarm;
            public byte alarm_reason;
            public int current_consumed;
            public byte error;
            public short temp;
        }

        /// <summary>MAVNET_SENSOR_FLOW (43031)</summary>
        public class mavlink_mavnet_sensor_flow_t
        {
            public MAVNET_SENSOR_FLAG flags;
            [MavArray(24)] public byte[] serial_num;
            public long state_sequence;
            public uint command_sequence;
            public ulong time_usec;
            [MavArray(16)] public byte[] param_hash;
            public int actual;
        }

        /// <summary>MAVNET_SENSOR_SWITCH (43032)</summary>
        public class mavlink_mavnet_sensor_switch_t
        {
            public MAVNET_SENSOR_FLAG flags;
            [MavArray(24)] public byte[] serial_num;
            public long state_sequence;
            public uint command_sequence;
            public ulong time_usec;
            [MavArray(16)] public byte[] param_hash;
            public byte status;
        }
    }
}
