// Replaces the GeoCoordinatePortable library (no registry serves it): GeoCoordinate, the base class of mavnetPosition.
// Only the members melneMex calls. Same rules as the original: unset values are NaN, setters refuse out-of-range
// values, IsUnknown when latitude and longitude are both NaN, equality on latitude/longitude, haversine distance.
using System;

namespace GeoCoordinatePortable
{
    public class GeoCoordinate : IEquatable<GeoCoordinate>
    {
        private const double EarthRadius = 6376500.0; // metres, as the original
        private double _latitude = double.NaN, _longitude = double.NaN, _course = double.NaN, _speed = double.NaN;
        private double _horizontalAccuracy = double.NaN, _verticalAccuracy = double.NaN;

        public GeoCoordinate() { }

        public GeoCoordinate(double latitude, double longitude, double altitude = double.NaN)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double Latitude
        {
            get => _latitude;
            set { if (value > 90.0 || value < -90.0) throw new ArgumentOutOfRangeException(nameof(Latitude), "Argument must be in range of -90 to 90"); _latitude = value; }
        }

        public double Longitude
        {
            get => _longitude;
            set { if (value > 180.0 || value < -180.0) throw new ArgumentOutOfRangeException(nameof(Longitude), "Argument must be in range of -180 to 180"); _longitude = value; }
        }

        public double Altitude { get; set; } = double.NaN;

        public double Course
        {
            get => _course;
            set { if (value < 0.0 || value > 360.0) throw new ArgumentOutOfRangeException(nameof(Course), "Argument must be in range of 0 to 360"); _course = value; }
        }

        public double Speed
        {
            get => _speed;
            set { if (value < 0.0) throw new ArgumentOutOfRangeException(nameof(Speed), "Argument must be non negative"); _speed = value; }
        }

        public double HorizontalAccuracy
        {
            get => _horizontalAccuracy;
            set { if (value < 0.0) throw new ArgumentOutOfRangeException(nameof(HorizontalAccuracy), "Argument must be non negative"); _horizontalAccuracy = value == 0.0 ? double.NaN : value; }
        }

        public double VerticalAccuracy
        {
            get => _verticalAccuracy;
            set { if (value < 0.0) throw new ArgumentOutOfRangeException(nameof(VerticalAccuracy), "Argument must be non negative"); _verticalAccuracy = value == 0.0 ? double.NaN : value; }
        }

        public bool IsUnknown => Equals(Unknown);

        public static readonly GeoCoordinate Unknown = new GeoCoordinate();

        /// <summary>Great-circle (haversine) distance in metres.</summary>
        public double GetDistanceTo(GeoCoordinate other)
        {
            if (double.IsNaN(Latitude) || double.IsNaN(Longitude) || double.IsNaN(other.Latitude) || double.IsNaN(other.Longitude))
                throw new ArgumentException("Argument latitude or longitude is not a number");

            double lat1 = Latitude * (Math.PI / 180.0), lon1 = Longitude * (Math.PI / 180.0);
            double lat2 = other.Latitude * (Math.PI / 180.0), lon2 = other.Longitude * (Math.PI / 180.0);
            double d = Math.Pow(Math.Sin((lat2 - lat1) / 2.0), 2.0) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin((lon2 - lon1) / 2.0), 2.0);
            return EarthRadius * (2.0 * Math.Atan2(Math.Sqrt(d), Math.Sqrt(1.0 - d)));
        }

        public bool Equals(GeoCoordinate other)
        {
            if (ReferenceEquals(other, null)) return false;
            return Latitude.Equals(other.Latitude) && Longitude.Equals(other.Longitude);
        }

        public override bool Equals(object obj) => Equals(obj as GeoCoordinate);

        public override int GetHashCode() => Latitude.GetHashCode() ^ Longitude.GetHashCode();

        public static bool operator ==(GeoCoordinate left, GeoCoordinate right)
        {
            if (ReferenceEquals(left, null)) return ReferenceEquals(right, null);
            return left.Equals(right);
        }

        public static bool operator !=(GeoCoordinate left, GeoCoordinate right) => !(left == right);

        public override string ToString() => this == Unknown ? "Unknown" : $"{Latitude}, {Longitude}";
    }
}
