/*
 * Represents a geographic point with a UTC timestamp on top of GeoCoordinate. It converts between
 * MAVLink's integer encodings (1e-7 degree for latitude and longitude, thousandths for altitude)
 * and plain doubles in both directions. Constructors accept MAVLink position, command, home and
 * camera messages, a CoordinateSharp coordinate or a telemetry record, and the Scaled methods pack
 * values back into integers. The EXIF methods turn the same values into TIFF rationals through
 * Fractional for image tagging. mavnetImagePosition adds roll, pitch and yaw for camera frames,
 * along with course, pitch and roll tags.
 */
using System;
using CoordinateSharp;
using NLog;
using GroupDocs.Metadata.Formats.Image;
using Fractional;
using MavnetCore.Mavlink;

namespace melneMex
{

    [Serializable()]
    public class mavnetPosition : GeoCoordinatePortable.GeoCoordinate
    {
        Logger log = LogManager.GetCurrentClassLogger();

        public static double LatLonIntegerScale = 10000000.0; // 1e-7 of a degree... 1 centimeter
        public static double AltIntegerScale = 1000.0; // 1e-3

        /// <summary>
        /// Defaults to the creation moment in UTC. The filename, annotation and EXIF time methods
        /// read it through ToUniversalTime, which leaves a Utc-kind value unchanged but shifts a
        /// Local or Unspecified one.
        /// </summary>
        public DateTime UTCTime { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// NaN marks the ground height as unknown; none of the constructors here set it.
        /// </summary>
        public double GroundASL { get; set; } = double.NaN;
        public mavnetPosition()
        { }

        /// <summary>
        /// Course, accuracies, speed and timestamp are copied as well; GroundASL is left at its NaN
        /// default.
        /// </summary>
        public mavnetPosition(mavnetPosition other) : base(other.Latitude, other.Longitude, other.Altitude)
        { // Copy constructor
            base.Course = other.Course;
            base.HorizontalAccuracy = other.HorizontalAccuracy;
            base.VerticalAccuracy = other.VerticalAccuracy;
            base.Speed = other.Speed;
            UTCTime = other.UTCTime;
        }

        /// <summary>
        /// Stamps the current UTC time, so two positions built from the same numbers differ in
        /// UTCTime.
        /// </summary>
        public mavnetPosition(double latitude, double longitude, double altitude = 0.0 /* m */)
        {
            base.Latitude = latitude;
            base.Longitude = longitude;
            base.Altitude = altitude;
            UTCTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Takes MAVLink-style scaled integers: a latitude of 123456789 becomes 12.3456789 degrees,
        /// and an altitude of 150000 becomes 150.0.
        /// </summary>
        public mavnetPosition(int latitude, int longitude, float altitude = 0.0f)
        {
            this.Latitude = latitude / mavnetPosition.LatLonIntegerScale;
            this.Longitude = longitude / mavnetPosition.LatLonIntegerScale;
            this.Altitude = altitude / mavnetPosition.AltIntegerScale;
        }

        public mavnetPosition(MavnetCore.Mavlink.MAVLink.mavlink_mavnet_command_t msg)
        {
            // This usage is for a MavnetCommand position request, lat long are in param5 and param6
            if (msg.param5 == 0 && msg.param6 == 0)
            {
                // A latitude and longitude that are both zero count as unset and end construction
                // with an exception; a single zero alone passes.
                log.Error("Returning DEFAULT position, due to invalid Lat/Lon");
                throw new ArgumentNullException("msg.param5");
            };
            // param7 carries the altitude in the same thousandths scale.
            this.Latitude = msg.param5 / mavnetPosition.LatLonIntegerScale;
            this.Longitude = msg.param6 / mavnetPosition.LatLonIntegerScale;
            this.Altitude = msg.param7 / mavnetPosition.AltIntegerScale;
        }

        public mavnetPosition(MavnetCore.Mavlink.MAVLink.mavlink_global_position_int_t msg)
        {
            this.Latitude = msg.lat / mavnetPosition.LatLonIntegerScale;
            this.Longitude = msg.lon / mavnetPosition.LatLonIntegerScale;
            this.Altitude = msg.relative_alt / mavnetPosition.AltIntegerScale;
            // hdg is in hundredths of a degree, so 9000 becomes a course of 90.0. Speed is the
            // horizontal magnitude of vx and vy: 300 and 400 give 500 cm/s, or 5.0 m/s. Altitude
            // comes from relative_alt, not from the absolute altitude field.
            this.Course = msg.hdg / 100.0;
            this.Speed = Math.Sqrt(Math.Pow(msg.vx, 2) + Math.Pow(msg.vy, 2)) / 100.0; // cm/s to m/s
        }

        // This Constructor is used to request an offset from home position
        // Current geofence buffers are already calculated in the simulation.
        // The home position data is made settable, however, to allow the scenario
        // classes to test the CPU  burden of these calculations properly.
        public mavnetPosition(MavnetCore.Mavlink.MAVLink.mavlink_home_position_t home)
        {
            // This is set as a message with Lat/Long filled in.
            if (home == null || (home.latitude == 0 && home.longitude == 0))
                throw new ArgumentNullException("home");

            // Home fields use the same integer scales as the other MAVLink constructors.
            this.Latitude = home.latitude / mavnetPosition.LatLonIntegerScale;
            this.Longitude = home.longitude / mavnetPosition.LatLonIntegerScale;
            this.Altitude = home.altitude / mavnetPosition.AltIntegerScale; // Altitude here is Geodetic (home.altitude == 480557)
        }

        // This Constructor is used to request an offset from home position
        // Current geofence buffers are already calculated in the simulation.
        // The home position data is made settable, however, to allow the scenario
        // classes to test the CPU  burden of these calculations properly.
        public mavnetPosition(MavnetCore.Mavlink.MAVLink.mavlink_mavnet_command_t msg, MavnetCore.Mavlink.MAVLink.mavlink_home_position_t home)
        {
            // The result is home's latitude and longitude at the command's param7 height; a zero
            // home pair is rejected as unset.
            if (home.latitude == 0 && home.longitude == 0)
                throw new ArgumentNullException("home.latitude");
            this.Latitude = home.latitude / mavnetPosition.LatLonIntegerScale;
            this.Longitude = home.longitude / mavnetPosition.LatLonIntegerScale;
            this.Altitude = msg.param7 / mavnetPosition.AltIntegerScale; // Altitude here is AGL
        }

        /// <summary>
        /// Altitude is taken only from the argument, not from the coordinate, and defaults to 0 m.
        /// </summary>
        static public mavnetPosition PositionFromCoordinate(Coordinate aCoord, double altitude = 0.0 /* m */)
        {
            return new mavnetPosition(
                aCoord.Latitude.ToDouble(),
                aCoord.Longitude.ToDouble(),
                altitude
            );
        }

        /// <summary>
        /// Builds a new instance with fixed coordinates and the current time on every call, so
        /// callers may change it freely.
        /// </summary>
        static public mavnetPosition DORDELORNetHome()
        {
            return new mavnetPosition(35.924781799316406, -84.323451, 289.98);
        }

        static public mavnetPosition CurrentArdupilotPosition()
        {
            // Reads the latest global position message held by the shared Mavnet instance. If none
            // has arrived yet, the caller gets null rather than an exception.
            var msg = Mavnet.GetInstance().alvolia.arc_system.get_message(typeof(MavnetCore.Mavlink.MAVLink.mavlink_global_position_int_t)) as MavnetCore.Mavlink.MAVLink.mavlink_global_position_int_t;
            if (msg == null)
                return null!;

            return new mavnetPosition(msg);
        }

        public string GetFilename(string Prefix = "Image_", string Suffix = ".jpg" )
        {
            // The timestamp is formatted only to the second as yyyyMMddTHHmmss, so two positions
            // within the same second yield the same name.
            return String.Format("{0}{1}{2}", Prefix, UTCTime.ToUniversalTime().ToString("yyyyMMddTHHmmss"), Suffix);
        }

        public string GetAnnotationName(string Prefix = "")
        {
            return String.Format("{0}{1}", Prefix, UTCTime.ToUniversalTime().ToString("yyyyMMddTHHmmss"));
        }

        public override string ToString()
        {
            // The time uses the current culture's short time pattern, which often shows only hours
            // and minutes.
            return " lat:" + this.Latitude.ToString() + " long:" + this.Longitude.ToString() + " alt:" + this.Altitude.ToString() + " @ " + UTCTime.ToShortTimeString() + " UTC";
        }

        public double DistanceToTargetKilometers(mavnetPosition targetCoordinates)
        {
            // GetDistanceTo returns meters, so 2500 m yields 2.5.
            return GetDistanceTo(targetCoordinates) / 1000.0;
        }

        public double lat
        {
            get { return Latitude;}
        }

        public double lon
        {
            get { return Longitude; }
        }

        public float alt
        {
            // Narrowed to float, so altitude keeps only about seven significant digits.
            get { return (float)Altitude; }
        }

        public Int32 LatitudeScaled()
        {
            // Unknown coordinates are rejected. The cast truncates toward zero, so 12.34567891
            // becomes 123456789 and -12.34567891 becomes -123456789.
            if (this.IsUnknown)
                throw new System.IO.InvalidDataException();
            return (Int32)(this.Latitude * mavnetPosition.LatLonIntegerScale);
        }


        public Int32 LongitudeScaled()
        {
            if (this.IsUnknown)
                throw new System.IO.InvalidDataException();
            return (Int32)(this.Longitude * mavnetPosition.LatLonIntegerScale);
        }

        public Int32 AltitudeScaled()
        {
            if (this.IsUnknown)
                throw new System.IO.InvalidDataException();
            // Altitude goes back to thousandths: 150.0 becomes 150000, and any fraction of a
            // thousandth is dropped.
            return (Int32)(this.Altitude * mavnetPosition.AltIntegerScale);
        }

        // See MavnetGlobeTrotter.cs to see how these EXIF parameters are set.
        public TiffRational[] LongitudeEXIF(out bool Negative)
        {
            Negative = false;
            if (this.Longitude < 0) Negative = true;
            // EXIF stores the magnitude, and the sign comes back through Negative for the caller
            // to place in the reference tag. For -12.5, Negative is true, degrees is 12 and
            // minutes is 30.
            double tmp = Math.Abs(this.Longitude);

            double degrees = Math.Floor(tmp);
            double minutes = (tmp - degrees) * 60.0;
            double seconds = (tmp - degrees - (minutes / 60.0)) * 3600.0;

            // Each part becomes a fraction whose numerator and denominator are cast to uint for
            // TiffRational.
            Fractional.Fractional deg = new Fractional.Fractional((decimal)degrees, false);
            Fractional.Fractional min = new Fractional.Fractional((decimal)minutes, false);
            Fractional.Fractional sec = new Fractional.Fractional((decimal)seconds, false);

            return new TiffRational[] {
            new TiffRational((uint)deg.Numerator, (uint)deg.Denominator),
            new TiffRational((uint)min.Numerator, (uint)min.Denominator),
            new TiffRational((uint)sec.Numerator, (uint)sec.Denominator) };
        }

        public TiffRational[] LatitudeEXIF(out bool Negative)
        {
            Negative = false;
            if (this.Latitude < 0) Negative = true;
            // Uses the same decomposition as LongitudeEXIF: a southern latitude such as -12.5 sets
            // Negative and yields 12 degrees and 30 minutes.
            double tmp = Math.Abs(this.Latitude);

            double degrees = Math.Floor(tmp);
            double minutes = (tmp - degrees) * 60.0;
            double seconds = (tmp - degrees - (minutes / 60.0)) * 3600.0;

            Fractional.Fractional deg = new Fractional.Fractional((decimal)degrees, false);
            Fractional.Fractional min = new Fractional.Fractional((decimal)minutes, false);
            Fractional.Fractional sec = new Fractional.Fractional((decimal)seconds, false);

            return new TiffRational[] {
            new TiffRational((uint)deg.Numerator, (uint)deg.Denominator),
            new TiffRational((uint)min.Numerator, (uint)min.Denominator),
            new TiffRational((uint)sec.Numerator, (uint)sec.Denominator) };
        }

        public TiffRational[] UTCTimeEXIF()
        {
            // Only hour, minute and second are kept, each as a whole-number rational such as 14/1;
            // the date is not part of this value.
            var h = UTCTime.ToUniversalTime().Hour;
            var m = UTCTime.ToUniversalTime().Minute;
            var s = UTCTime.ToUniversalTime().Second;
            Fractional.Fractional Hour = new Fractional.Fractional((decimal)h);
            Fractional.Fractional Min = new Fractional.Fractional((decimal)m);
            Fractional.Fractional Sec = new Fractional.Fractional((decimal)s);

            return new TiffRational[]{
            new TiffRational((uint) Hour.Numerator, (uint) Hour.Denominator),
            new TiffRational((uint) Min.Numerator, (uint) Min.Denominator),
            new TiffRational((uint) Sec.Numerator, (uint) Sec.Denominator)};
        }

        /// <summary>
        /// Both 100 m and -100 m produce the same rational.
        /// </summary>
        public TiffRational AltitudeEXIF()
        {
            Fractional.Fractional Alt = new Fractional.Fractional((decimal)Math.Abs(this.Altitude)); // below zero: GPSAltitudeRef 1
            return new TiffRational((uint)Alt.Numerator, (uint)Alt.Denominator);
        }

        public TiffRational SpeedEXIF()
        {
            // Speed must be a finite number, because casting NaN to decimal throws
            // OverflowException.
            Fractional.Fractional Speed = new Fractional.Fractional((decimal)this.Speed);
            return new TiffRational((uint)Speed.Numerator, (uint)Speed.Denominator);
        }
    }


    // Note, GroundASL may be added to this, but is included in the Position class because a simulated SnapPointPosition
    // also requires this. 
    [Serializable()]
    public class mavnetImagePosition : mavnetPosition
    {
        public mavnetImagePosition()
        {
            UTCTime = DateTime.UtcNow;
        }
        public mavnetImagePosition(MAVLink.mavlink_global_position_int_t msg) : base(msg)
        {
            UTCTime = DateTime.UtcNow;
            // Attitude starts at zero; AddAttitiude can fill it in later.
            Roll = 0.0f; Pitch = 0.0f; Yaw = 0.0f;
        }

        public override string ToString()
        {
            return base.ToString() + " Roll:" + Roll.ToString() + " Pitch:" + Pitch.ToString() + " Yaw:" + Yaw.ToString() + " Course:" + this.Course.ToString();
        }

        public mavnetImagePosition(MAVLink.mavlink_camera_feedback_t cam_position)
        {
            // Latitude and longitude arrive in 1e-7 degrees, but alt_rel is used without scaling,
            // and UTCTime keeps its creation-time default.
            Latitude = (double)(cam_position.lat) / mavnetPosition.LatLonIntegerScale;
            Longitude = (double)(cam_position.lng) / mavnetPosition.LatLonIntegerScale;
            Altitude = (double)cam_position.alt_rel;
            Roll = cam_position.roll;
            Pitch = cam_position.pitch;
            Yaw = cam_position.yaw;
        }

        public mavnetImagePosition(TelemetryRecord tr)
        {
            // Telemetry values are copied without any scaling, and img_direction becomes Yaw.
            Latitude = tr.latitude;
            Longitude = tr.longitude;
            Altitude = tr.altitude;
            Roll = (float)tr.roll;
            Pitch = (float)tr.pitch;
            Yaw = (float)tr.img_direction;
            Speed = tr.speed;
        }

        public float Roll { get; set; }
        public float Pitch { get; set; }
        public float Yaw { get; set; }

        public TiffRational CourseEXIF()
        {
            decimal degrees;
            // Course is preferred; otherwise Yaw is shifted into 0-360, so -90 becomes 270 and 190
            // stays 190. When both are NaN, null is returned and no tag value is produced.
            if (!Double.IsNaN(this.Course)) degrees = (decimal)this.Course; // 0 - 360 degrees (possibly double.NaN
            else if (!Double.IsNaN((double)this.Yaw)) degrees = (decimal)((this.Yaw + 360) % 360); // -180 - 180 if not.
            else return null!;

            Fractional.Fractional Course = new Fractional.Fractional(degrees);
            return new TiffRational((uint)Course.Numerator, (uint)Course.Denominator);
        }

        public TiffRational PitchEXIF()
        {
            if (Double.IsNaN((double)this.Pitch)) return null!;
            // Negative angles wrap into 0-360, so a pitch of -10 becomes 350.
            Fractional.Fractional Pitch = new Fractional.Fractional((decimal)((this.Pitch + 360) % 360));
            return new TiffRational((uint)Pitch.Numerator, (uint)Pitch.Denominator);
        }

        public TiffRational RollEXIF()
        {
            // Uses the same wrap as PitchEXIF, so a roll of -5 becomes 355.
            if (Double.IsNaN((double)this.Roll)) return null!;
            Fractional.Fractional Roll = new Fractional.Fractional((decimal)((this.Roll + 360) % 360));
            return new TiffRational((uint)Roll.Numerator, (uint)Roll.Denominator);
        }

        /// <summary>
        /// Overwrites roll, pitch and yaw with the attitude message's angles after passing them
        /// through Utils.rad2deg; these are the values RollEXIF, PitchEXIF and CourseEXIF later
        /// wrap.
        /// </summary>
        internal void AddAttitiude(MavnetCore.Mavlink.MAVLink.mavlink_attitude_t attitude)
        {
            this.Roll = (float)Utils.rad2deg(attitude.roll);
            this.Pitch = (float)Utils.rad2deg(attitude.pitch);
            this.Yaw = (float)Utils.rad2deg(attitude.yaw);
        }
    }

}
