// Replaces RedCorners.ExifLibrary (no registry serves it): the EXIF reading members ReadImageExif calls
// (ImageFile.FromFile, Properties by ExifTag, GPSExtensions.GetGPSCoords). The reading is done by the served
// MetadataExtractor package. Rational values are given as float (the original boxes its own fraction type).
using System;
using System.Collections.Generic;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace RedCorners.ExifLibrary
{
    public enum ExifTag
    {
        ImageDescription,
        GPSAltitudeRef,
        GPSAltitude,
        GPSSpeed,
        GPSTrack,
        GPSImgDirection,
        GPSDestDistance,
        DateTimeOriginal,
    }

    public class ExifProperty
    {
        public ExifProperty(ExifTag tag, object value) { Tag = tag; Value = value; }
        public ExifTag Tag { get; }
        public object Value { get; }
        public override string ToString() => Value?.ToString();
    }

    /// <summary>The tags an image has; the indexer throws KeyNotFoundException for a tag it lacks.</summary>
    public class ExifPropertyCollection : Dictionary<ExifTag, ExifProperty> { }

    public class ImageFile
    {
        public ExifPropertyCollection Properties { get; } = new ExifPropertyCollection();
        internal (float, float)? GpsCoords;

        public static ImageFile FromFile(string filename)
        {
            var dirs = ImageMetadataReader.ReadMetadata(filename);
            var file = new ImageFile();

            var ifd0 = dirs.OfType<ExifIfd0Directory>().FirstOrDefault();
            string description = ifd0?.GetString(ExifDirectoryBase.TagImageDescription);
            if (description != null) file.Add(ExifTag.ImageDescription, description);
            var subIfd = dirs.OfType<ExifSubIfdDirectory>().FirstOrDefault();
            if (subIfd != null && subIfd.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out DateTime taken)) file.Add(ExifTag.DateTimeOriginal, taken);

            var gps = dirs.OfType<GpsDirectory>().FirstOrDefault();
            if (gps != null)
            {
                if (gps.TryGetByte(GpsDirectory.TagAltitudeRef, out byte altRef)) file.Add(ExifTag.GPSAltitudeRef, altRef);
                file.AddRational(gps, GpsDirectory.TagAltitude, ExifTag.GPSAltitude);
                file.AddRational(gps, GpsDirectory.TagSpeed, ExifTag.GPSSpeed);
                file.AddRational(gps, GpsDirectory.TagTrack, ExifTag.GPSTrack);
                file.AddRational(gps, GpsDirectory.TagImgDirection, ExifTag.GPSImgDirection);
                file.AddRational(gps, GpsDirectory.TagDestDistance, ExifTag.GPSDestDistance);
                var loc = gps.GetGeoLocation(); // signed by the N/S and E/W references
                if (loc != null) file.GpsCoords = ((float)loc.Latitude, (float)loc.Longitude);
            }
            return file;
        }

        void Add(ExifTag tag, object value) => Properties[tag] = new ExifProperty(tag, value);

        void AddRational(MetadataExtractor.Directory dir, int tagType, ExifTag tag)
        {
            if (dir.TryGetRational(tagType, out Rational r)) Add(tag, r.ToSingle());
        }
    }

    public static class GPSExtensions
    {
        /// <summary>Latitude and longitude in signed degrees, or null when the image has no GPS position.</summary>
        public static (float, float)? GetGPSCoords(this ImageFile file) => file.GpsCoords;
    }
}
