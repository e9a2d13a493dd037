// Enums of the MAVLink library: the members the code uses. Standard values are those of common.xml /
// ardupilotmega.xml (prefix stripped as MissionPlanner does, e.g. MAV_CMD_NAV_TAKEOFF -> MAV_CMD.NAV_TAKEOFF);
// the underlying type is the wire size of the fields that carry the enum.
namespace MavnetCore.Mavlink
{
    public partial class MAVLink
    {
        public enum MAV_TYPE : byte
        {
            GENERIC = 0,
            FIXED_WING = 1,
            QUADROTOR = 2,
            GCS = 6,
            GROUND_ROVER = 10,
            VTOL_QUADROTOR = 20,
            CAMERA = 30,
        }

        public enum MAV_AUTOPILOT : byte
        {
            ARDUPILOTMEGA = 3,
            INVALID = 8,
        }

        public enum MAV_STATE : byte
        {
            UNINIT = 0,
        }

        [Flags]
        public enum MAV_MODE_FLAG : byte
        {
            CUSTOM_MODE_ENABLED = 1,
            SAFETY_ARMED = 128,
        }

        /// <summary>SET_MODE.base_mode; the code only casts MAV_MODE_FLAG values to it.</summary>
        public enum MAV_MODE : byte
        {
        }

        public enum MAV_SEVERITY : byte
        {
            CRITICAL = 2,
            ERROR = 3,
            WARNING = 4,
            INFO = 6,
            DEBUG = 7,
        }

        public enum MAV_FRAME : byte
        {
            GLOBAL = 0,
            GLOBAL_RELATIVE_ALT = 3,
        }

        public enum MAV_MISSION_TYPE : byte
        {
            MISSION = 0,
            RALLY = 2,
        }

        public enum MAV_MISSION_RESULT : byte
        {
            MAV_MISSION_ACCEPTED = 0,
            MAV_MISSION_ERROR = 1,
            MAV_MISSION_DENIED = 14,
        }

        public enum MAV_PARAM_TYPE : byte
        {
            INT8 = 2,
            UINT16 = 3,
            INT32 = 6,
            REAL32 = 9,
        }

        public enum MAV_PARAM_EXT_TYPE : byte
        {
            UINT32 = 5,
            INT32 = 6,
        }

        public enum PARAM_ACK : byte
        {
            ACCEPTED = 0,
        }

        public enum MAV_RESULT : byte
        {
            ACCEPTED = 0,
            TEMPORARILY_REJECTED = 1,
            UNSUPPORTED = 3,
            FAILED = 4,
        }

        public enum MAV_COMPONENT : byte
        {
            MAV_COMP_ID_CAMERA = 100,
        }

        public enum MAV_CMD : ushort
        {
            NAV_WAYPOINT = 16,
            NAV_LAND = 21,
            NAV_TAKEOFF = 22,
            NAV_LOITER_TO_ALT = 31,
            NAV_SPLINE_WAYPOINT = 82,
            NAV_VTOL_TAKEOFF = 84,
            NAV_VTOL_LAND = 85,
            DO_SET_ROI_LOCATION = 195,
            DO_SET_ROI_NONE = 197,
            DO_CHANGE_SPEED = 178,
            DO_SET_HOME = 179,
            DO_SET_SERVO = 183,
            DO_SET_ROI = 201,
            DO_DIGICAM_CONTROL = 203,
            DO_SET_CAM_TRIGG_DIST = 206,
            DO_GRIPPER = 211,
            COMPONENT_ARM_DISARM = 400,
            GET_HOME_POSITION = 410,
            SET_MESSAGE_INTERVAL = 511,
            REQUEST_MESSAGE = 512,
            REQUEST_AUTOPILOT_CAPABILITIES = 520,
            REQUEST_CAMERA_INFORMATION = 521,
            REQUEST_STORAGE_INFORMATION = 525,
            STORAGE_FORMAT = 526,
            REQUEST_CAMERA_CAPTURE_STATUS = 527,
            RESET_CAMERA_SETTINGS = 529,
            SET_CAMERA_ZOOM = 531,
            VIDEO_START_STREAMING = 2502,
            VIDEO_STOP_STREAMING = 2503,
            REQUEST_VIDEO_STREAM_INFORMATION = 2504,
            NAV_RALLY_POINT = 5100,
        }

        [Flags]
        public enum CAMERA_CAP_FLAGS : uint
        {
            HAS_BASIC_ZOOM = 64,
            HAS_VIDEO_STREAM = 256,
        }

        public enum CAMERA_MODE : byte
        {
            VIDEO = 1,
        }

        public enum STORAGE_TYPE : byte
        {
            MICROSD = 3,
        }

        public enum STORAGE_STATUS : byte
        {
            NOT_SUPPORTED = 3,
        }

        [Flags]
        public enum VIDEO_STREAM_STATUS_FLAGS : ushort
        {
            RUNNING = 1,
            THERMAL = 2,
        }

        public enum VIDEO_STREAM_TYPE : byte
        {
            RTPUDP = 1,
        }

        public enum VIDEO_STREAM_ENCODING : byte
        {
            H264 = 1,
        }

        /// <summary>EKF_STATUS_REPORT.flags (ardupilotmega.xml); the code copies it whole.</summary>
        [Flags]
        public enum EKF_STATUS_FLAGS : ushort
        {
        }

        /// <summary>Used as a type only (a gimbal driver keeps its mount mode).</summary>
        public enum MAV_MOUNT_MODE : byte
        {
        }

        // ---------------------------------------------------------------- mavnet dialect

        /// <summary>Link an asset transmits on; values as Definitions.CommInterface {1 LOS, 2 IP, 3 SAT}.</summary>
        public enum COMM_INTERFACE : byte
        {
            LOS = 1,
            INTERNET = 2,
            SATELLITE = 3,
        }

        /// <summary>mavnet_command_t.command; values named in Definitions.ArcCommandSpeechDictionary keep them.</summary>
        public enum MAVNET_CMD : ushort
        {
            IDENTIFY = 1,
            PAUSE = 5,
            UNPAUSE = 6,
            TAKEOFF = 10,
            LAND = 11,
            ABORT = 12,
            BEGIN_LAND_SEQ = 13,
            GO_TO = 20,
            SET_IMMEDIATE_ALT = 21,
            SET_SPEED = 22,
            GO_HOME = 23,
            SET_TARGET_POSITION = 25,
            SET_GRIPPER = 26,
            SET_SENSOR_STATE = 27,
            MISSION_RUN = 50,
            MISSION_STOP = 51,
            MISSION_CONTINUE = 52,
            SET_HOME_POINT = 60,
            SET_RALLY_POINT = 61,
            DELAY = 62,
            TARGET_FOLLOW = 63,
            SET_INTERVAL = 64,
            SET_COMM_MODE = 65,
            SET_COMPASS_DEC = 66,
            CAMERA_TRIGGER = 70,
            SENSOR_CMD = 71,
            SET_CAMERAGIMBAL_MODE = 72,
            SET_CAMERAGIMBAL_VIDEO = 73,
            SET_PRIVERIO_STATE = 74,
        }

        [Flags]
        public enum ASSET_STATE_FLAG : byte
        {
            DISENGAGED = 1,
            TETHERED = 2,
            VTOL_CAPABLE = 4,
        }

        [Flags]
        public enum MAVNET_SENSOR_FLAG : byte
        {
            AUTOGROUP = 1,
            READY = 2,
            ACTIVE = 4,
        }

        public enum SENSOR_CAMERAGIMBAL_MODE_FLAG : byte
        {
            SENSOR_CAMERAGIMBAL_MODE_GRR = 0,
            SENSOR_CAMERAGIMBAL_MODE_STOWED = 1,
            SENSOR_CAMERAGIMBAL_MODE_FORWARD = 2,
            SENSOR_CAMERAGIMBAL_MODE_NADIR = 3,
            SENSOR_CAMERAGIMBAL_MODE_MANUAL = 4,
            SENSOR_CAMERAGIMBAL_MODE_PTC = 5,
        }

        public enum SENSOR_CAMERAGIMBAL_VIDEO_FLAG : byte
        {
            SENSOR_CAMERAGIMBAL_VIDEO_EO = 0,
            SENSOR_CAMERAGIMBAL_VIDEO_THERMAL = 1,
            SENSOR_CAMERAGIMBAL_VIDEO_PIP = 2,
        }

        public enum ANNOTATION_TYPE : byte
        {
            ANNOTATION = 0,
            ANNOTATION_INFRASTRUCTURE = 3,
        }

        public enum INFRASTRUCTURE_TYPES : byte
        {
            UNKNOWN = 0,
            UTILITY_POLE = 1,
            SUBSTATION = 2,
        }
    }
}
