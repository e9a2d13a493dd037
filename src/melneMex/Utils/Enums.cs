namespace melneMex;

// what a message queued for the MavNet server is: all but 'other' keep only their newest pending message
public enum commMsgTypes
{
    other,
    arcsystem_State,
    arcsystem_ParamUpdate,
    mavnet_Register,
    mavnet_Heartbeat,
    mavnet_mission,
    mavnet_missionitem,
    sensorBattery_State,
    sensorBattery_ParamUpdate,
    sensorCameraGimbal_State,
    sensorCameraGimbal_ParamUpdate,
    sensorFirebirdSwitch_State,
    sensorFirebirdSwitch_ParamUpdate,
    sensorFlow_State,
    sensorFlow_ParamUpdate,
    sensorGripper_State,
    sensorGripper_ParamUpdate,
    sensorISSMS_State,
    sensorISSMS_ParamUpdate,
    sensorPRIVERIO_State,
    sensorPRIVERIO_ParamUpdate,
    sensorSuperVolo_State,
    sensorSuperVolo_ParamUpdate,
    sensorSwitch_State,
    sensorSwitch_ParamUpdate,
    sensorVideoCamera_State,
    sensorVideoCamera_ParamUpdate,
}

// how the flight controller is reached
public enum Interface_types
{
    UDP,
    Serial,
}

public enum SensorType
{
    Camera,
    CameraGimbal,
    Battery,
    Flow,
    Gripper,
    ISSMS,
    PRIVERIO,
    SuperVolo,
    Switch,
    FirebirdSwitch,
    VideoCamera,
}

// commands that SensorManager.ProcessCommand routes to the sensors
public enum SensorCommands
{
    SensorStateOn,
    SensorStateOff,
    InternetCommOn,
    InternetCommOff,
    TakeOff,
    Land,
    Abort,
    Pause,
    Unpause,
    GripperGrab,
    GripperRelease,
    TakePicture,
    ProcessPicture,
    StartAutoAcquire,
    StopAutoAcquire,
    StartLiveVideo,
    StopLiveVideo,
    TrackROI,
    PanLeft,
    PanRight,
    PitchUp,
    PitchDown,
    ZoomIn,
    ZoomOut,
    CAMERA_GPS_TAGGING,
    CAMERA_OSD_GET,
    CAMERA_OSD_SET,
    CAMERA_ZOOM_GET,
    CAMERA_ZOOM_SET,
    DAY_VIDEO_RESET_RECORD_FORMAT,
    FFCMODE_GET,
    FFCMODE_SETAUTO,
    FFCMODE_SETMANUAL,
    IMAGE_ASPECT,
    IMAGE_CAPTURETRIGGER_GET,
    IMAGE_CAPTURETRIGGER_SET,
    IMAGE_CAPTURETYPE_GET,
    IMAGE_CAPTURETYPE_SET,
    ISOTHERM_GET,
    ISOTHERM_SET,
    SH_BEARING_HFOV,
    STORAGE_STATUS,
    TEMPERATURE_FORMAT,
    VIDEOSTART,
    VIDEOSTOP,
    VIDEOVIEW,
}

public enum GripperState
{
    Released,
    Grabbed,
}

// camera commands of the NV gimbal, sent as DO_DIGICAM_CONTROL param1
public enum NvCommands
{
    Take_Snapshot = 1,
    Set_Rec_State = 2,
    Set_Sensor = 3,
    Set_FOV = 4,
    Set_Laser = 19,
}

// the NV gimbal's system modes (GimbalSensor.set_gimbal_mode sends Stow 0, GRR 6, Nadir 9)
public enum NvSystemModes
{
    Stow = 0,
    Pilot = 1,
    GRR = 6,
    Nadir = 9,
    PTC = 12,
}

public enum Batteries
{
    LipoCell,
    LiHV,
    WallPower,
    SuperVolo,
}
