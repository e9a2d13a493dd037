// Replaces GroupDocs.Metadata (no registry serves it): the EXIF/XMP reading members ImgUploadExif and mavnetPosition
// call (Metadata, IExif.ExifPackage.GpsPackage, TiffRational, FindProperties). The reading is done by the served
// MetadataExtractor package.
using System;
using System.Collections.Generic;
using System.Linq;
using GroupDocs.Metadata.Common;
using GroupDocs.Metadata.Formats.Image;
using GroupDocs.Metadata.Standards.Exif;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;
using MetadataExtractor.Formats.Xmp;
using MeDirectory = MetadataExtractor.Directory;

namespace GroupDocs.Metadata.Formats.Image
{
    public class TiffRational
    {
        public TiffRational(uint numerator, uint denominator) { Numerator = numerator; Denominator = denominator; }
        public uint Numerator { get; }
        public uint Denominator { get; }
        public double Value => (double)Numerator / Denominator;
        public override string ToString() => $"{Numerator}/{Denominator}";
    }
}

namespace GroupDocs.Metadata.Common
{
    public class MetadataProperty
    {
        public MetadataProperty(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }
}

namespace GroupDocs.Metadata.Standards.Exif
{
    public interface IExif
    {
        ExifPackage ExifPackage { get; }
    }

    public class ExifPackage
    {
        public ExifGpsPackage GpsPackage { get; internal set; } = new ExifGpsPackage();
        /// <summary>IFD0 DateTime, "yyyy:MM:dd HH:mm:ss".</summary>
        public string DateTime { get; internal set; }
        public string ImageDescription { get; internal set; }
    }

    public class ExifGpsPackage
    {
        public TiffRational Altitude { get; internal set; }
        public TiffRational Speed { get; internal set; }
        public TiffRational ImgDirection { get; internal set; }
        public TiffRational DestBearing { get; internal set; }
        public TiffRational GpsTrack { get; internal set; }
        public TiffRational DestDistance { get; internal set; }
        public TiffRational[] Latitude { get; internal set; }
        public TiffRational[] Longitude { get; internal set; }
        public string LatitudeRef { get; internal set; }
        public string LongitudeRef { get; internal set; }
    }
}

namespace GroupDocs.Metadata
{
    public class RootPackage : IExif
    {
        public ExifPackage ExifPackage { get; internal set; }
    }

    public class Metadata : IDisposable
    {
        private readonly IReadOnlyList<MeDirectory> dirs;

        public Metadata(string filePath) { dirs = ImageMetadataReader.ReadMetadata(filePath); }

        public RootPackage GetRootPackage()
        {
            var ifd0 = dirs.OfType<ExifIfd0Directory>().FirstOrDefault();
            var gps = dirs.OfType<GpsDirectory>().FirstOrDefault();
            if (ifd0 == null && gps == null) return new RootPackage();

            var exif = new ExifPackage
            {
                DateTime = ifd0?.GetString(ExifDirectoryBase.TagDateTime),
                ImageDescription = ifd0?.GetString(ExifDirectoryBase.TagImageDescription),
            };
            if (gps != null)
            {
                var p = exif.GpsPackage;
                p.Altitude = Rational(gps, GpsDirectory.TagAltitude);
                p.Speed = Rational(gps, GpsDirectory.TagSpeed);
                p.ImgDirection = Rational(gps, GpsDirectory.TagImgDirection);
                p.DestBearing = Rational(gps, GpsDirectory.TagDestBearing);
                p.GpsTrack = Rational(gps, GpsDirectory.TagTrack);
                p.DestDistance = Rational(gps, GpsDirectory.TagDestDistance);
                p.Latitude = Rationals(gps, GpsDirectory.TagLatitude);
                p.Longitude = Rationals(gps, GpsDirectory.TagLongitude);
                p.LatitudeRef = gps.GetString(GpsDirectory.TagLatitudeRef);
                p.LongitudeRef = gps.GetString(GpsDirectory.TagLongitudeRef);
            }
            return new RootPackage { ExifPackage = exif };
        }

        /// <summary>The image's properties (XMP paths such as "drone-parrot:…" and "Camera:…", plus "Width"/"Height") that match.</summary>
        public IEnumerable<MetadataProperty> FindProperties(Func<MetadataProperty, bool> predicate)
        {
            var all = new List<MetadataProperty>();
            foreach (var xmp in dirs.OfType<XmpDirectory>())
                foreach (var kv in xmp.GetXmpProperties())
                    all.Add(new MetadataProperty(kv.Key, kv.Value));
            var jpeg = dirs.OfType<JpegDirectory>().FirstOrDefault();
            if (jpeg != null)
            {
                all.Add(new MetadataProperty("Width", jpeg.GetImageWidth()));
                all.Add(new MetadataProperty("Height", jpeg.GetImageHeight()));
            }
            return all.Where(predicate).ToList();
        }

        public void Dispose() { }

        static TiffRational ToTiff(MetadataExtractor.Rational r) => new TiffRational((uint)r.Numerator, (uint)r.Denominator);

        static TiffRational Rational(MeDirectory dir, int tag) =>
            dir.TryGetRational(tag, out MetadataExtractor.Rational r) ? ToTiff(r) : null;

        static TiffRational[] Rationals(MeDirectory dir, int tag) => dir.GetRationalArray(tag)?.Select(ToTiff).ToArray();
    }
}
