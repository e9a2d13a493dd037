/*
 * Reads the geotag and camera orientation from an image file so that a workflow can decide whether
 * to upload it and at what position. Run calls ReadGeoTag, which hands off to the RedCorners
 * reader. Two other readers, one that runs the external exiftool program and one that uses
 * GroupDocs, fill the same position object under the same contract: true with a filled tag, or
 * false after logging. GetImageSize uses GroupDocs on its own to find pixel dimensions. The step's
 * Position, Upload and Exit properties are its outputs, which the workflow copies back into its
 * data object.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using GroupDocs.Metadata;
using GroupDocs.Metadata.Common;
using GroupDocs.Metadata.Formats.Image;
using GroupDocs.Metadata.Standards.Exif;
using Microsoft.VisualBasic;
using RedCorners.ExifLibrary;
using WorkflowCore.Interface;
using WorkflowCore.Models;
using ExifTag = RedCorners.ExifLibrary.ExifTag;

namespace melneMex
{
    /// <summary>
    /// Workflow step: ImageFile, UsePosition and Position come in as inputs, and Position, Upload
    /// and Exit are read back out as outputs once Run returns.
    /// </summary>
    public class ReadImageExif : StepBody
    {
        NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        public string ImageFile { get; set; }
        public mavnetImagePosition Position { get; set; }
        /// <summary>
        /// Defaults to true, so a run that skips the read because UsePosition is set still reports
        /// the image as ready to upload.
        /// </summary>
        public bool Upload { get; set; } = true;
        /// <summary>
        /// When true, Run reads nothing and the incoming Position is what goes back out.
        /// </summary>
        public bool UsePosition { get; set; }
        public bool Exit { get; set; }

        public override ExecutionResult Run(IStepExecutionContext context)
        {
            try
            {
                if (!UsePosition)
                {
                    // A false result here means no coordinates were found or an exception was
                    // swallowed inside the reader.
                    if (ReadGeoTag(ImageFile, out mavnetImagePosition tag))
                    {
                        // Replaces any position that came in as input with the one read from the
                        // file.
                        Position = tag; // Careful!
                        Upload = true;
                    }
                    else
                    {
                        log.Error("ReadGeoTag failed, canceling upload.");
                        // A failed read sets both flags, so the workflow takes its exit branch and
                        // never reaches the upload branch.
                        Upload = false;
                        Exit = true;
                    }
                }

                return ExecutionResult.Next();
            }
            catch (Exception e)
            {
                log.Error("Re-throwing Unhandled {0} in ReadImageExif. {1}", e.GetType(), e.Message);
                // Rethrowing hands the error to the workflow engine rather than turning it into an
                // Exit result.
                throw;
            }

        }

        /// <summary>
        /// Every caller of ReadGeoTag goes through the RedCorners reader; switching readers only
        /// means changing this one call.
        /// </summary>
        public bool ReadGeoTag(String filename, out mavnetImagePosition tag)
        {
            return ReadGeoTag_RedCorners(filename, out tag);
        }

        public bool ReadGeoTag_RedCorners(String filename, out mavnetImagePosition tag)
        {
            log.Debug("ReadGeoTag(RedCorners) filename:{0}", filename);
            // The out tag is created before anything can fail, so callers always get an object,
            // possibly half filled when the result is false.
            tag = new mavnetImagePosition();

            bool isAnafi = false;
            try
            {
                RedCorners.ExifLibrary.ImageFile rcFile = RedCorners.ExifLibrary.ImageFile.FromFile(filename);
                // Images whose description starts with "Anafi" skip the orientation mapping
                // further down. If the description value is not a string, the cast gives null, the
                // call throws, and the catch below returns false.
                if (rcFile.Properties.ContainsKey(ExifTag.ImageDescription) && ((rcFile.Properties[ExifTag.ImageDescription].Value as String).StartsWith("Anafi")))
                {
                    isAnafi = true;
                }

                (float, float)? gpsTag = RedCorners.ExifLibrary.GPSExtensions.GetGPSCoords(rcFile);
                // GetGPSCoords gives null when the file has no usable coordinates, and that alone
                // makes the read fail; Item1 is taken as latitude and Item2 as longitude.
                if (gpsTag != null)
                {
                    tag.Latitude = gpsTag.Value.Item1;
                    tag.Longitude = gpsTag.Value.Item2;
                }
                else { log.Warn("No GPS position in {0}", filename); return false; }

                if (rcFile.Properties.ContainsKey(ExifTag.GPSAltitude))
                {
                    Object altitude = rcFile.Properties[ExifTag.GPSAltitude].Value;
                    Object altitude_ref = rcFile.Properties.ContainsKey(ExifTag.GPSAltitudeRef) ? rcFile.Properties[ExifTag.GPSAltitudeRef].Value : null;
                    // Altitude ref 1 means below sea level in EXIF, so the sign flips. For
                    // example, 12.5 with ref 1 gives -12.5. A missing ref passes null to
                    // Convert.ToByte, which yields 0 and keeps the value positive.
                    tag.Altitude = Convert.ToDouble(altitude) * (Convert.ToByte(altitude_ref) == 1 ? -1 : 1);
                }
                // The EXIF original time carries no zone; ToUniversalTime treats an unspecified
                // kind as the machine's local time.
                if (rcFile.Properties.ContainsKey(ExifTag.DateTimeOriginal)) tag.UTCTime = ((DateTime)rcFile.Properties[ExifTag.DateTimeOriginal].Value).ToUniversalTime();

                // Speed
                if (rcFile.Properties.ContainsKey(ExifTag.GPSSpeed))
                {
                    tag.Speed = Convert.ToDouble(rcFile.Properties[ExifTag.GPSSpeed].Value);
                }

                // Anafi images keep the default Yaw, Roll and Pitch values because none of the
                // tags below are read for them.
                if (!isAnafi)
                {
                    if (rcFile.Properties.ContainsKey(ExifTag.GPSImgDirection))
                    {
                        // The image direction serves as both yaw and course.
                        tag.Yaw = Convert.ToSingle(rcFile.Properties[ExifTag.GPSImgDirection].Value);
                        tag.Course = tag.Yaw;
                    }
                    else
                    {
                        tag.Yaw = Single.NaN;
                    }

                    if (rcFile.Properties.ContainsKey(ExifTag.GPSTrack))
                    {
                        // GPSTrack is stored as roll; as with yaw and pitch, a missing tag becomes
                        // NaN so that absence is not mistaken for zero.
                        tag.Roll = Convert.ToSingle(rcFile.Properties[ExifTag.GPSTrack].Value);
                    }
                    else
                    {
                        tag.Roll = Single.NaN;
                    }

                    if (rcFile.Properties.ContainsKey(ExifTag.GPSDestDistance))
                    {
                        // GPSDestDistance is stored as pitch.
                        tag.Pitch = Convert.ToSingle(rcFile.Properties[ExifTag.GPSDestDistance].Value);
                    }
                    else
                    {
                        tag.Pitch = Single.NaN;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception, such as an unreadable file or an unexpected value type, becomes a
                // false result, which Run treats as a missing geotag.
                log.Error("Ignoring Unhandled {0} in ReadGeoTag(). {1}", e.GetType(), Utils.Detail(e));
                return false;
            }
        }

        // This is lazy.
        public bool ReadGeoTag_EXIF(String filename, out mavnetImagePosition tag)
        {
            log.Debug("ReadGeoTag() filename:{0}", filename);
            tag = new mavnetImagePosition();
            try
            {
                // Runs exiftool as a child process and reads its standard output; the path is
                // fixed, so the reader only works where exiftool is installed there.
                var procInfo = new ProcessStartInfo
                {
                    FileName = @"/usr/bin/exiftool",
                    UseShellExecute = false,
                    CreateNoWindow = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true
                };

                // The -c format prints coordinates as signed decimal degrees with six places, so
                // south and west come out negative and double.Parse reads them without any
                // reference letter.
                procInfo.ArgumentList.Add("-c");
                procInfo.ArgumentList.Add("%+6f");
                // The -d format fixes how dates print, so that DateTime.Parse below can read them.
                procInfo.ArgumentList.Add("-d");
                procInfo.ArgumentList.Add("%Y-%m-%dT%H:%M:%S");
                procInfo.ArgumentList.Add("-EXIF:GPS");
                procInfo.ArgumentList.Add("-GPSLatitude");
                procInfo.ArgumentList.Add("-GPSLongitude");
                procInfo.ArgumentList.Add("-GPSAltitude");
                procInfo.ArgumentList.Add("-DateTimeOriginal");

                // Anafi Parrot
                procInfo.ArgumentList.Add("-VisibleCameraRollDegree");
                // The three camera-angle tags are requested in roll, yaw, pitch order, and the
                // reads below expect exactly that order.
                procInfo.ArgumentList.Add("-VisibleCameraYawDegree");
                procInfo.ArgumentList.Add("-VisibleCameraPitchDegree");

                // ArgumentList passes each argument separately, so a filename with spaces stays
                // one argument.
                procInfo.ArgumentList.Add(filename);

                log.Debug("ReadGeoTag Cmd:" + procInfo.FileName + " " + string.Join(" ", procInfo.ArgumentList));

                using (Process p = Process.Start(procInfo))
                {
                    using (StreamReader sr = p.StandardOutput)
                    {

                        String s;
                        String[] m;

                        // Parsing assumes one "Label : value" line per requested tag, in request
                        // order. Splitting at the first colon only keeps the colons inside time
                        // values intact. A missing line leaves s null, the call throws, and the
                        // catch returns false.
                        s = sr.ReadLine();
                        m = s.Split(new Char[] { ':' }, 2);
                        tag.Latitude = double.Parse(m[1]);
                        Console.WriteLine("Latitude ->" + tag.Latitude.ToString());

                        s = sr.ReadLine();
                        m = s.Split(new Char[] { ':' }, 2);
                        tag.Longitude = double.Parse(m[1]);
                        Console.WriteLine("Longitude ->" + tag.Longitude.ToString());

                        // "Altitude                        : 0 m Above Sea Level"	string
                        s = sr.ReadLine();
                        // For " 0 m Above Sea Level", splitting on spaces gives an empty first
                        // element, then "0", so m[1] is the number. Any sign or reference text
                        // after it is ignored.
                        m = s.Split(new Char[] { ':' }, 2)[1].Split(' ');
                        Console.WriteLine("Altitude ->" + m[1]);
                        tag.Altitude = double.Parse(m[1]);

                        s = sr.ReadLine();
                        Console.WriteLine(s);

                        // "Date/Time Original                  : 2022-06-05T09:47:48.001987"	string
                        m = s.Split(new Char[] { ':' }, 2);
                        // The time is parsed with the current culture and stored as parsed, with
                        // no zone conversion.
                        tag.UTCTime = DateTime.Parse(m[1]);
                        Console.WriteLine("UTCTime ->" + tag.UTCTime.ToString());

                        s = sr.ReadLine();
                        m = s.Split(new Char[] { ':' }, 2);
                        tag.Roll = float.Parse(m[1]);
                        Console.WriteLine("Roll ->" + tag.Roll.ToString());

                        s = sr.ReadLine();
                        m = s.Split(new Char[] { ':' }, 2);
                        tag.Yaw = float.Parse(m[1]);
                        // The yaw line is parsed twice, so that Yaw and Course hold the same
                        // value.
                        tag.Course = float.Parse(m[1]);
                        Console.WriteLine("Yaw (Course?) ->" + tag.Yaw.ToString());

                        s = sr.ReadLine();
                        m = s.Split(new Char[] { ':' }, 2);
                        tag.Pitch = float.Parse(m[1]);
                        Console.WriteLine("Pitch ->" + tag.Pitch.ToString());
                    }

                    // Waiting happens only after all output has been read, so the child cannot
                    // block on a full output pipe.
                    p.WaitForExit();
                }

                return true;
            }
            catch (Exception e)
            {
                log.Error("Ignoring Unhandled {0} in ReadGeoTag(Exiftool). {1}", e.GetType(), Utils.Detail(e));
                return false;
            }

        }

        // Why is this so broken, do I need to know a GroupDocs trick? This doesn't do EXIF tags.
        public bool ReadGeoTag_GroupDocs(String filename, out mavnetImagePosition tag)
        {
            log.Debug("ReadGeoTag() filename:{0}", filename);

            // Fields whose tags are missing keep their defaults or are set to NaN below, and the
            // result is still true.
            tag = new mavnetImagePosition();
            try
            {
                /////////////////////////////
                // Bizarre:
                // WAAAAAY huge filesizes, due to *abundance* of original metadata, no obvious way to remove.
                // Opening the original image (as well as other thumbnails) in libreoffice (what /usr/bin/soffice uses to open
                if (filename.Equals("Thumbs.db"))
                {
                    log.Info("Skipping Thumbs.db, you should not have asked for it!");
                    return false;
                }

                // file = hugeImage.jpg is read with exif.GpsPackage.Longitude as zero and an error dialog opens in libreoffice about corrupted junk, which is at odds with GroupDocs not opening it either.
                using (Metadata metadata = new Metadata(filename))
                {
                    // The root package only casts to IExif for formats that carry EXIF; otherwise
                    // exif is null and the read fails.
                    IExif exif = metadata.GetRootPackage() as IExif;

                    if (exif == null || exif.ExifPackage == null)
                    {
                        log.Warn("No EXIF Data found for {0}", filename);
                        return false;
                    }

                    if (exif.ExifPackage.GpsPackage.Altitude != null)
                    {
                        tag.Altitude = exif.ExifPackage.GpsPackage.Altitude.Value;
                    }
                    else
                    {
                        // A missing altitude becomes NaN, not zero.
                        tag.Altitude = Double.NaN;
                        log.Info("ReadGeoTag, missing altitude setting it to zero!");
                    }

                    if (exif.ExifPackage.GpsPackage.Speed != null)
                    {
                        tag.Speed = exif.ExifPackage.GpsPackage.Speed.Value;
                    }
                    else
                    {
                        tag.Speed = Double.NaN;
                        log.Info("ReadGeoTag, missing Speed setting it to NAN!");
                    }

                    if (exif.ExifPackage.GpsPackage.ImgDirection != null)
                    {
                        // Image direction fills both yaw and course, and a missing direction sets
                        // both to NaN.
                        tag.Yaw = (float)exif.ExifPackage.GpsPackage.ImgDirection.Value;
                        tag.Course = exif.ExifPackage.GpsPackage.ImgDirection.Value;
                    }
                    else
                    {
                        tag.Yaw = float.NaN;
                        tag.Course = Double.NaN;
                        log.Info("ReadGeoTag, missing ImgDirection setting YAW/COURSE to NAN.");
                    }

                    if (exif.ExifPackage.GpsPackage.Longitude != null)
                    {
                        // Degrees, minutes and seconds combine into decimal degrees. For example,
                        // 45, 30 and 36 give 45 + 0.5 + 0.01 = 45.51. A "W" reference then makes
                        // the value negative.
                        tag.Longitude = exif.ExifPackage.GpsPackage.Longitude[0].Value + (exif.ExifPackage.GpsPackage.Longitude[1].Value / 60) + (exif.ExifPackage.GpsPackage.Longitude[2].Value / 3600);
                        if (exif.ExifPackage.GpsPackage.LongitudeRef.Equals("W"))
                        {
                            tag.Longitude *= -1;
                        }
                    }
                    else
                    {
                        log.Info("ReadGeoTag, missing longitude setting it to zero!");
                    }

                    if (exif.ExifPackage.GpsPackage.Latitude != null)
                    {
                        // Same conversion as longitude, with "S" making the value negative.
                        tag.Latitude = exif.ExifPackage.GpsPackage.Latitude[0].Value + (exif.ExifPackage.GpsPackage.Latitude[1].Value / 60) + (exif.ExifPackage.GpsPackage.Latitude[2].Value / 3600);
                        if (exif.ExifPackage.GpsPackage.LatitudeRef.Equals("S"))
                        {
                            tag.Latitude *= -1;
                        }
                    }
                    else
                    {
                        log.Info("ReadGeoTag, missing latitude setting it to zero!");
                    }

                    CultureInfo ci = new CultureInfo("en-US");
                    if (exif.ExifPackage.DateTime != null)
                    {
                        // EXIF writes dates with colons in the date part. The value is read as
                        // local time and then converted to UTC.
                        tag.UTCTime = DateTime.ParseExact(exif.ExifPackage.DateTime, @"yyyy:MM:dd HH:mm:ss", ci, DateTimeStyles.AssumeLocal).ToUniversalTime();
                    }
                    else
                    {
                        log.Info("ReadGeoTag, missing datetime");
                    }

                    TiffRational destBearing = exif.ExifPackage.GpsPackage.DestBearing;
                    if (exif.ExifPackage.GpsPackage.DestBearing != null)
                    {

                        destBearing = exif.ExifPackage.GpsPackage.DestBearing;
                    }
                    else if (exif.ExifPackage.GpsPackage.ImgDirection == null)
                    {
                        log.Info("ReadGeoTag, missing course/bearing");
                        tag.Course = Double.NaN;
                    }
                    //////////////////////////////
                    // Anafi Specific
                    //////////////////////////////

                    if (exif.ExifPackage.ImageDescription != null)
                    {
                        if (exif.ExifPackage.ImageDescription.StartsWith("Anafi"))
                        {
                            // Parrot camera angles are read from properties whose names start with
                            // "drone-parrot"; other names are ignored by the switch.
                            var properties = metadata.FindProperties(delegate (MetadataProperty p) { return p.Name.StartsWith("drone-parrot"); });
                            foreach (var prop in properties)
                            {
                                switch (prop.Name)
                                {
                                    case "drone-parrot:VisibleCameraRollDegree":
                                        tag.Roll = Single.Parse(prop.Value.ToString());
                                        break;
                                    case "drone-parrot:VisibleCameraPitchDegree":
                                        tag.Pitch = Single.Parse(prop.Value.ToString());
                                        break;
                                    case "drone-parrot:VisibleCameraYawDegree":
                                        // The camera yaw goes into Course only; Yaw keeps whatever
                                        // image direction set above.
                                        tag.Course = Single.Parse(prop.Value.ToString());
                                        break;
                                }
                            }

                            var cameraProperties = metadata.FindProperties(delegate (MetadataProperty p) { return p.Name.StartsWith("Camera:"); });
                            foreach (var prop in cameraProperties)
                            {
                                if (prop.Name == "Camera:AboveGroundAltitude")
                                {
                                    var alt = prop.Value.ToString().Split("/");
                                    // The above-ground altitude is a rational
                                    // "numerator/denominator" and replaces the GPS altitude. For
                                    // example, "1234/100" gives 12.34.
                                    tag.Altitude = Double.Parse(alt[0]) / Double.Parse(alt[1]);
                                }
                            }
                        }
                    } // Anafi

                    ///////////////////////////////
                    // SkyDio Drones
                    if (exif.ExifPackage.ImageDescription != null)
                    {
                        // For descriptions starting with "PRIVERIO", GPS track and destination
                        // distance are used as roll and pitch, the same mapping the RedCorners
                        // reader applies to all non-Anafi images.
                        if (exif.ExifPackage.ImageDescription.StartsWith("PRIVERIO"))
                        {
                            if (exif.ExifPackage.GpsPackage.GpsTrack != null)
                            {
                                tag.Roll = (float)exif.ExifPackage.GpsPackage.GpsTrack.Value;
                            }
                            if (exif.ExifPackage.GpsPackage.DestDistance != null)
                            {
                                tag.Pitch = (float)exif.ExifPackage.GpsPackage.DestDistance.Value;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                log.Error("Ignoring Unhandled {0} in ReadGeoTag. {1}", e.GetType(), e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns width then height, taken from properties named exactly "Width" and "Height".
        /// </summary>
        public Tuple<int, int> GetImageSize(String filename)
        {
            // (0, 0) is what every failure path returns: a skipped file, no EXIF, or an exception.
            Tuple<int, int> size = new Tuple<int, int>(0, 0);
            int Height = 0;
            int Width = 0;

            try
            {
                //Bizarre:
                // WAAAAAY huge filesizes, due to *abundance* of original metadata, no obvious way to remove.
                // Opening the original image (as well as other thumbnails) in libreoffice (what /usr/bin/soffice uses to open
                if (filename.Equals("Thumbs.db"))
                {
                    log.Info("Skipping Thumbs.db, you should not have asked for it!");
                    return size;
                }
                // file = hugeImage.jpg is read with exif.GpsPackage.Longitude as zero and an error dialog opens in libreoffice about corrupted junk, which is at odds with GroupDocs not opening it either.
                using (Metadata metadata = new Metadata(filename))
                {
                    IExif exif = metadata.GetRootPackage() as IExif;

                    if (exif == null || exif.ExifPackage == null)

                    {
                        log.Info("No EXIF Data found for {0}", filename);
                        return size;
                    }

                    // The predicate accepts every property. If a name appears more than once, the
                    // last value parsed wins.
                    var properties = metadata.FindProperties(delegate (MetadataProperty p) { return true; });
                    foreach (var prop in properties)
                    {

                        switch (prop.Name)
                        {
                            case "Width":
                                Width = Int32.Parse(prop.Value.ToString());
                                break;
                            case "Height":
                                Height = Int32.Parse(prop.Value.ToString());
                                break;
                        }
                    }

                    // Item1 is width and Item2 is height.
                    size = new Tuple<int, int>(Width, Height);
                    return size;
                }

            }
            catch (Exception e)
            {
                log.Error("Ignoring Unhandled {0} in GetImageSize. {1}", e.GetType(), e.Message);
                return size;
            }
        }
    }
}
