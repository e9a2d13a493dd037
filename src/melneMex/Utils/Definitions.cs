/*
 * Static lookup tables for the vehicle link: vehicle type names, flight mode names per vehicle
 * family, message severities, link interface names and spoken names for command numbers.
 * Mode_mapping_bynumber picks a mode table by testing the vehicle type byte against
 * ArcParameters.copters, planes and rovers in that order. Mode_mapping_byname returns an inverted
 * copy of the same table.
 */
using MavnetParams;

namespace melneMex;

public static class Definitions
{
    /// <summary>
    /// The first matching set wins, and a type in none of them yields null, so callers must check
    /// before indexing. The shared static table itself is returned, so any change a caller makes is
    /// seen by every later caller.
    /// </summary>
    public static Dictionary<uint, string> Mode_mapping_bynumber (byte Mavtype)
    {
            
        if(ArcParameters.copters.Contains(Mavtype))
            return modeMappingAcm;
        else if (ArcParameters.planes.Contains(Mavtype))
            return modeMappingApm;
        else if (ArcParameters.rovers.Contains(Mavtype))
            return modeMappingRover;
        else 
            return null;

    }
        
    /// <summary>
    /// Builds a fresh inverted dictionary on each call; for example, a copter's "LOITER" maps to 5,
    /// and an unknown type gives null.
    /// </summary>
    public static Dictionary<string, uint> Mode_mapping_byname (byte Mavtype)
    {
            
        if(ArcParameters.copters.Contains(Mavtype))
            return Reverse(modeMappingAcm);
        else if (ArcParameters.planes.Contains(Mavtype))
            return Reverse(modeMappingApm);
        else if (ArcParameters.rovers.Contains(Mavtype))
            return Reverse(modeMappingRover);
        else 
            return null;
        
    }
        
    /// <summary>
    /// When two keys share a value, only the first one enumerated is kept. The mode tables here
    /// have unique names, so nothing is dropped from them. A null value would throw from
    /// ContainsKey.
    /// </summary>
    public static Dictionary<TValue, TKey> Reverse<TKey, TValue>(this IDictionary<TKey, TValue> source)
    {
        var dictionary = new Dictionary<TValue, TKey>();
        foreach (var entry in source) {
            if(!dictionary.ContainsKey(entry.Value))
                dictionary.Add(entry.Value, entry.Key);
        }
        return dictionary;
    }
        
        
    /// <summary>
    /// Keys run from 0 to 27 with MAVLink MAV_TYPE names. Indexing any other number throws
    /// KeyNotFoundException, so TryGetValue suits unchecked input.
    /// </summary>
    public static Dictionary<uint, string> typeMapping = new Dictionary<uint, string>
    {
        {0,  "MAV_TYPE_GENERIC"},
        {1,  "MAV_TYPE_FIXED_WING"},
        {2,  "MAV_TYPE_QUADROTOR"},
        {3,  "MAV_TYPE_COAXIAL"},
        {4,  "MAV_TYPE_HELICOPTER"},
        {5,  "MAV_TYPE_ANTENNA_TRACKER"},
        {6,  "MAV_TYPE_GCS"},
        {7,  "MAV_TYPE_AIRSHIP"},
        {8,  "MAV_TYPE_FREE_BALLOON"},
        {9,  "MAV_TYPE_ROCKET"},
        {10, "MAV_TYPE_GROUND_ROVER"},
        {11, "MAV_TYPE_SURFACE_BOAT"},
        {12, "MAV_TYPE_SUBMARINE"},
        {13, "MAV_TYPE_HEXAROTOR"},
        {14, "MAV_TYPE_OCTOROTOR"},
        {15, "MAV_TYPE_TRICOPTER"},
        {16, "MAV_TYPE_FLAPPING_WING"},
        {17, "MAV_TYPE_KITE"},
        {18, "MAV_TYPE_ONBOARD_CONTROLLER"},
        {19, "MAV_TYPE_VTOL_DUOROTOR"},
        {20, "MAV_TYPE_VTOL_QUADROTOR"},
        {21, "MAV_TYPE_VTOL_TILTROTOR"},
        {22, "MAV_TYPE_VTOL_RESERVED2"},
        {23, "MAV_TYPE_VTOL_RESERVED3"},
        {24, "MAV_TYPE_VTOL_RESERVED4"},
        {25, "MAV_TYPE_VTOL_RESERVED5"},
        {26, "MAV_TYPE_GIMBAL"},
        {27, "MAV_TYPE_ADSB"}
    };
        
    /// <summary>
    /// Copter mode numbers, chosen for types in ArcParameters.copters; 12 has no entry, so a
    /// vehicle reporting it has no name here.
    /// </summary>
    public static Dictionary<uint, string> modeMappingAcm = new Dictionary<uint, string> {
        {0, "STABILIZE" },
        {1, "ACRO" },
        {2, "ALT_HOLD" },
        {3, "AUTO" },
        {4, "GUIDED" },
        {5, "LOITER" },
        {6, "RTL" },
        {7, "CIRCLE" },
        {8, "POSITION" },
        {9, "LAND" },
        {10, "OF_LOITER" },
        {11, "DRIFT" },
        {13, "SPORT" },
        {14, "FLIP" },
        {15, "AUTOTUNE" },
        {16, "POSHOLD" },
        {17, "BRAKE" },
        {18, "THROW" },
        {19, "AVOID_ADSB" },
        {20, "GUIDED_NOGPS" },
        {21, "SMART_RTL" },
        {22, "FLOWHOLD" },
        {23, "FOLLOW" },
        {24, "ZIGZAG" },
        {25, "SYSTEMID" },
        {26, "AUTOROTATE" },
        {27, "AUTO_RTL" },
        {28, "TURTLE" },
    };
    /// <summary>
    /// Plane mode numbers, chosen for types in ArcParameters.planes; 9 has no entry.
    /// </summary>
    public static Dictionary<uint, string> modeMappingApm = new Dictionary<uint, string> {
        { 0,  "MANUAL" },
        { 1,  "CIRCLE" },
        { 2,  "STABILIZE" },
        { 3,  "TRAINING" },
        { 4,  "ACRO" },
        { 5,  "FBWA" },
        { 6,  "FBWB" },
        { 7,  "CRUISE" },
        { 8,  "AUTOTUNE" },
        { 10, "AUTO" },
        { 11, "RTL" },
        { 12, "LOITER" },
        { 13, "TAKEOFF" },
        { 14, "AVOID_ADSB" },
        { 15, "GUIDED" },
        { 16, "INITIALISING" },
        { 17, "QSTABILIZE" },
        { 18, "QHOVER" },
        { 19, "QLOITER" },
        { 20, "QLAND" },
        { 21, "QRTL" },
        { 22, "QAUTOTUNE" },
        { 23, "QACRO" },
        { 24, "THERMAL" },
        { 25, "Loiter to QLAND" },
        { 26, "AUTOLAND" },
    };
    /// <summary>
    /// Rover mode numbers, chosen for types in ArcParameters.rovers; 13 and 14 have no entry.
    /// </summary>
    public static Dictionary<uint, string> modeMappingRover = new Dictionary<uint, string> {
        { 0,  "MANUAL" },
        { 1,  "ACRO" },
        { 2,  "LEARNING" },
        { 3,  "STEERING" },
        { 4,  "HOLD" },
        { 5,  "LOITER" },
        { 6,  "FOLLOW" },
        { 7,  "SIMPLE" },
        { 8,  "DOCK" },
        { 9,  "CIRCLE" },
        { 10, "AUTO" },
        { 11, "RTL" },
        { 12, "SMART_RTL" },
        { 15, "GUIDED" },
        { 16, "INITIALISING" },
    };
    
    /// <summary>
    /// Severity runs from 0, the most urgent, to 7, the least.
    /// </summary>
    public static Dictionary<uint, string> MessageSeverity = new Dictionary<uint, string>{
        { 0, "Emergency" },
        { 1, "Alert" },
        { 2, "Critical" },
        { 3, "Error" },
        { 4, "Warning" },
        { 5, "Notice" },
        { 6, "Info" },
        { 7, "Debug" },
    };

    /// <summary>
    /// Only 1 to 3 are defined, so an interface byte of 0 has no name.
    /// </summary>
    public static Dictionary<byte, string> CommInterface = new Dictionary<byte, string> {
        { 1, "LOS" },
        { 2, "IP" },
        { 3, "SAT" },
    };

    /// <summary>
    /// Command numbers fall into ranges (flight 5 to 27, mission 50 to 52, misc 60 to 64) with gaps
    /// inside them, so lookups must allow for missing keys.
    /// </summary>
    public static Dictionary<ushort, string> ArcCommandSpeechDictionary = new Dictionary<ushort, string> {
        // Flight commands
        { 5, "Pause" },
        { 6, "Unpause" },
        { 10, "Takeoff" },
        { 11, "Land" },
        { 12, "Abort" },
        { 20, "Go To" },
        { 21, "Set Altitude" },
        { 22, "Set Speed" },
        { 23, "Go Home" },
        { 25, "Set Target Position" },
        { 26, "Set Gripper" },
        { 27, "Set Switch Value" },
        // Mission Commands
        { 50, "Start Mission" },
        { 51, "Stop Mission" },
        { 52, "Continue Mission" },
        // Misc Commands
        { 60, "Set Home Point" },
        { 61, "Set Rally Point" },
        { 62, "Delay" },
        { 63, "Follow Target" },
        { 64, "Set Interval" },

    };}
