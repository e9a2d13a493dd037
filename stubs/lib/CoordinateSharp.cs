// Replaces the CoordinateSharp library (no registry serves it): Coordinate and UniversalTransverseMercator,
// WGS84 UTM forward and inverse (Snyder, USGS Professional Paper 1395, transverse Mercator series; ~mm inside a zone).
// Only the members melneMex calls. Standard 6-degree zones (no Norway/Svalbard exceptions); the hemisphere of a
// UTM value is taken from its latitude band letter, as CoordinateSharp does.
using System;

namespace CoordinateSharp
{
    public class CoordinatePart
    {
        public CoordinatePart(double decimalDegree) { DecimalDegree = decimalDegree; }
        public double DecimalDegree { get; }
        public double ToDouble() => DecimalDegree;
        public override string ToString() => DecimalDegree.ToString();
    }

    public class Coordinate
    {
        public Coordinate(double lat, double lon) : this(lat, lon, DateTime.UtcNow) { }

        public Coordinate(double lat, double lon, DateTime date)
        {
            if (lat < -90 || lat > 90) throw new ArgumentOutOfRangeException(nameof(lat));
            if (lon < -180 || lon > 180) throw new ArgumentOutOfRangeException(nameof(lon));
            Latitude = new CoordinatePart(lat);
            Longitude = new CoordinatePart(lon);
            GeoDate = date;
        }

        public CoordinatePart Latitude { get; }
        public CoordinatePart Longitude { get; }
        public DateTime GeoDate { get; }
        public UniversalTransverseMercator UTM => UniversalTransverseMercator.FromLatLong(Latitude.DecimalDegree, Longitude.DecimalDegree);
        public override string ToString() => $"{Latitude.DecimalDegree} {Longitude.DecimalDegree}";
    }

    public class UniversalTransverseMercator
    {
        // WGS84
        const double a = 6378137.0;
        const double f = 1 / 298.257223563;
        const double k0 = 0.9996;
        const double FalseEasting = 500000.0, FalseNorthingSouth = 10000000.0;
        static readonly double e2 = f * (2 - f);
        static readonly double ep2 = e2 / (1 - e2);
        const string Bands = "CDEFGHJKLMNPQRSTUVWX";

        public UniversalTransverseMercator(string latZone, int longZone, double easting, double northing)
        {
            if (string.IsNullOrEmpty(latZone) || !Bands.Contains(char.ToUpperInvariant(latZone[0]))) throw new ArgumentException("Invalid latitude band", nameof(latZone));
            if (longZone < 1 || longZone > 60) throw new ArgumentOutOfRangeException(nameof(longZone));
            LatZone = latZone.ToUpperInvariant();
            LongZone = longZone;
            Easting = easting;
            Northing = northing;
        }

        public string LatZone { get; }
        public int LongZone { get; }
        public double Easting { get; }
        public double Northing { get; }
        bool IsSouth => LatZone[0] < 'N';

        public override string ToString() => $"{LongZone}{LatZone} {Math.Round(Easting)}mE {Math.Round(Northing)}mN";

        static double Rad(double d) => d * Math.PI / 180.0;
        static double Deg(double r) => r * 180.0 / Math.PI;
        static double CentralMeridian(int zone) => zone * 6 - 183;

        // meridian arc length from the equator to latitude phi (radians)
        static double MeridianArc(double phi) =>
            a * ((1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256) * phi
                 - (3 * e2 / 8 + 3 * e2 * e2 / 32 + 45 * e2 * e2 * e2 / 1024) * Math.Sin(2 * phi)
                 + (15 * e2 * e2 / 256 + 45 * e2 * e2 * e2 / 1024) * Math.Sin(4 * phi)
                 - (35 * e2 * e2 * e2 / 3072) * Math.Sin(6 * phi));

        internal static UniversalTransverseMercator FromLatLong(double lat, double lon)
        {
            int zone = (int)Math.Floor((lon + 180) / 6) + 1;
            if (zone > 60) zone = 60;
            int band = (int)Math.Floor((lat + 80) / 8);
            string latZone = Bands[Math.Clamp(band, 0, Bands.Length - 1)].ToString();

            double phi = Rad(lat);
            double sin = Math.Sin(phi), cos = Math.Cos(phi), tan = Math.Tan(phi);
            double N = a / Math.Sqrt(1 - e2 * sin * sin);
            double T = tan * tan, C = ep2 * cos * cos;
            double A = cos * Rad(lon - CentralMeridian(zone));
            double M = MeridianArc(phi);

            double easting = k0 * N * (A + (1 - T + C) * Math.Pow(A, 3) / 6
                               + (5 - 18 * T + T * T + 72 * C - 58 * ep2) * Math.Pow(A, 5) / 120) + FalseEasting;
            double northing = k0 * (M + N * tan * (A * A / 2 + (5 - T + 9 * C + 4 * C * C) * Math.Pow(A, 4) / 24
                               + (61 - 58 * T + T * T + 600 * C - 330 * ep2) * Math.Pow(A, 6) / 720));
            if (lat < 0) northing += FalseNorthingSouth;
            return new UniversalTransverseMercator(latZone, zone, easting, northing);
        }

        public static Coordinate ConvertUTMtoLatLong(UniversalTransverseMercator utm)
        {
            double x = utm.Easting - FalseEasting;
            double y = utm.IsSouth ? utm.Northing - FalseNorthingSouth : utm.Northing;

            double M = y / k0;
            double mu = M / (a * (1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256));
            double e1 = (1 - Math.Sqrt(1 - e2)) / (1 + Math.Sqrt(1 - e2));
            double phi1 = mu + (3 * e1 / 2 - 27 * Math.Pow(e1, 3) / 32) * Math.Sin(2 * mu)
                             + (21 * e1 * e1 / 16 - 55 * Math.Pow(e1, 4) / 32) * Math.Sin(4 * mu)
                             + (151 * Math.Pow(e1, 3) / 96) * Math.Sin(6 * mu)
                             + (1097 * Math.Pow(e1, 4) / 512) * Math.Sin(8 * mu);

            double sin = Math.Sin(phi1), cos = Math.Cos(phi1), tan = Math.Tan(phi1);
            double C1 = ep2 * cos * cos, T1 = tan * tan;
            double N1 = a / Math.Sqrt(1 - e2 * sin * sin);
            double R1 = a * (1 - e2) / Math.Pow(1 - e2 * sin * sin, 1.5);
            double D = x / (N1 * k0);

            double lat = phi1 - (N1 * tan / R1) * (D * D / 2 - (5 + 3 * T1 + 10 * C1 - 4 * C1 * C1 - 9 * ep2) * Math.Pow(D, 4) / 24
                           + (61 + 90 * T1 + 298 * C1 + 45 * T1 * T1 - 252 * ep2 - 3 * C1 * C1) * Math.Pow(D, 6) / 720);
            double lon = (D - (1 + 2 * T1 + C1) * Math.Pow(D, 3) / 6
                           + (5 - 2 * C1 + 28 * T1 - 3 * C1 * C1 + 8 * ep2 + 24 * T1 * T1) * Math.Pow(D, 5) / 120) / cos;

            return new Coordinate(Deg(lat), CentralMeridian(utm.LongZone) + Deg(lon));
        }
    }
}
