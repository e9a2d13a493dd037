/*
 * Extension methods on mavnetPosition for geodesy on a spherical earth. DistanceTo gives the
 * great-circle distance by the spherical law of cosines, computed in statute miles and converted
 * through a UnitOfLength. position_offset projects a point along a bearing for a given distance.
 * UnitOfLength is only a multiplier from miles, with three fixed instances.
 */
namespace melneMex;

public static class CoordinatesDistanceExtensions
{
    
    public static double DistanceTo(this mavnetPosition baseCoordinates, mavnetPosition targetCoordinates)
    {
        // Without a unit, the result is in kilometres.
        return DistanceTo(baseCoordinates, targetCoordinates, UnitOfLength.Kilometers);
    }

    public static double DistanceTo(this mavnetPosition baseCoordinates, mavnetPosition targetCoordinates, UnitOfLength unitOfLength)
    {
        var baseRad = Math.PI * baseCoordinates.Latitude / 180;
        var targetRad = Math.PI * targetCoordinates.Latitude / 180;
        var theta = baseCoordinates.Longitude - targetCoordinates.Longitude;
        var thetaRad = Math.PI * theta / 180;

        double dist =
            Math.Sin(baseRad) * Math.Sin(targetRad) + Math.Cos(baseRad) *
            Math.Cos(targetRad) * Math.Cos(thetaRad);
        dist = Math.Acos(Math.Min(1.0, dist)); // rounding can pass 1 for the same point

        dist = dist * 180 / Math.PI;
        // 60 nautical miles per degree of arc, times 1.1515, gives statute miles. One degree comes
        // to about 69.09 miles, or 111.19 km, which matches the 6371 km radius used below.
        dist = dist * 60 * 1.1515;

        return unitOfLength.ConvertFromMiles(dist);
    }
    
    /// <summary>
    /// _bearing is in degrees clockwise from north and _distance is in metres. Altitude is copied
    /// unchanged, and the longitude is not wrapped to ±180. Going due north for 1000 m raises the
    /// latitude by about 0.009 degrees.
    /// </summary>
    public static mavnetPosition position_offset(this mavnetPosition target, double _bearing, double _distance) {
        double distance = _distance / 1000; // distance in Km
        double radius = 6371; //earth's radius in Km
        
        double brng = Math.PI / 180 * _bearing; //Converting the bearing to radian

        //Converting the latitude, longitude of target to radian
        double lat1 = Math.PI / 180 * target.Latitude;
        double lon1 = Math.PI / 180 * target.Longitude;

        //Calculating the new latitude
        double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(distance / radius) + Math.Cos(lat1) * Math.Sin(distance / radius) * Math.Cos(brng));

        double dLon = Math.Atan2(Math.Sin(brng) * Math.Sin(distance / radius) * Math.Cos(lat1), Math.Cos(distance / radius) - Math.Sin(lat1) * Math.Sin(lat2));

        //Calculating the new longitude
        double lon2 = lon1 + dLon;


        //Converting the latitude, longitude from radian to degree
        lat2 = (180 / Math.PI) * lat2;
        lon2 = (180 / Math.PI) * lon2;

        return new mavnetPosition(lat2, lon2, target.Altitude);
    }
}

/// <summary>
/// The constructor is private, so the only instances are Kilometers, NauticalMiles and Miles.
/// ConvertFromMiles multiplies by the stored factor, so 10 miles gives 16.09344 km.
/// </summary>
public class UnitOfLength
{
    private readonly double _fromMilesFactor;
    UnitOfLength(double fromMilesFactor)
    {
        _fromMilesFactor = fromMilesFactor;
    }

    public double ConvertFromMiles(double input)
    {
        return input * _fromMilesFactor;
    }

    public static UnitOfLength Kilometers = new UnitOfLength(1.609344);
    public static UnitOfLength NauticalMiles = new UnitOfLength(0.8684);
    public static UnitOfLength Miles = new UnitOfLength(1);
}
