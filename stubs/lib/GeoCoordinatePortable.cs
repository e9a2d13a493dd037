// Replaces the GeoCoordinatePortable library (no registry serves it): GeoCoordinate, the base class of mavnetPosition,
// written from its callers with only the members they call. An unset value is NaN; a coordinate is unknown while its
// latitude and longitude are unset; distances are great-circle distances in metres.
using System;

namespace GeoCoordinatePortable
{
    public class GeoCoordinate
    {
        private const double EarthRadiusMetres = 6371000.0;

        public GeoCoordinate() { }

        public GeoCoordinate(double latitude, double longitude, double altitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double Latitude { get; set; } = double.NaN;
        public double Longitude { get; set; } = double.NaN;
        public double Altitude { get; set; } = double.NaN;
        public double Course { get; set; } = double.NaN;
        public double Speed { get; set; } = double.NaN;
        public double HorizontalAccuracy { get; set; } = double.NaN;
        public double VerticalAccuracy { get; set; } = double.NaN;

        public bool IsUnknown => double.IsNaN(Latitude) && double.IsNaN(Longitude);

        public double GetDistanceTo(GeoCoordinate other)
        {
            double lat1 = Latitude * Math.PI / 180.0, lat2 = other.Latitude * Math.PI / 180.0;
            double dLat = lat2 - lat1, dLon = (other.Longitude - Longitude) * Math.PI / 180.0;
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * EarthRadiusMetres * Math.Asin(Math.Min(1.0, Math.Sqrt(h)));
        }
    }
}
