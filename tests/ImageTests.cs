using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using MavnetServer;
using melneMex;
using WorkflowCore.Persistence.Sqlite;
using Xunit;

namespace melneMex.Tests
{
    /// <summary>
    /// The image jobs (upload_image, upload_procimage_dir, work) through the workflow host WorkflowManager builds,
    /// against the MavNet server stand-in at SERVER_ADDRESS, in the tests' working folder (workflows.db is kept there).
    /// </summary>
    public class ImageTests
    {
        static readonly string Images = TestEnvironment.DataFile("images");

        static ImgUploadObject UploadOf(string image) => new ImgUploadObject
        {
            Name = "CAMTST_" + Guid.NewGuid().ToString("N"), Mission = "cam test", Notes = "cam test", AnnotationColor = Color.Blue,
            ImageFile = image, UsePosition = false, Upload = true, Exit = false,
        };

        static PutFileRecord WaitForUpload(MavnetServerStub server, string name, int seconds)
        {
            PutFileRecord put = null;
            SpinWait.SpinUntil(() => (put = server.PutFiles.FirstOrDefault(p => p.Fields.GetValueOrDefault("AnnotationName") == name)) != null, seconds * 1000);
            return put;
        }

        [Fact]
        public void UploadedImageReachesServerWithItsPosition()
        {
            string image = Path.Combine(Images, "P0430049.JPG");
            var data = UploadOf(image);
            var server = TestEnvironment.StartServer();
            try
            {
                WorkflowManager.GetInstance().host.StartWorkflow("ImgUploadWorkflow_Id", 1, data).Wait();

                var put = WaitForUpload(server, data.Name, 20);
                Assert.NotNull(put);
                Assert.Equal("P0430049.JPG", put.FileName);
                Assert.Equal(36.1012, double.Parse(put.Fields["Lat"], CultureInfo.InvariantCulture), 4);
                Assert.Equal(-84.2021, double.Parse(put.Fields["Lon"], CultureInfo.InvariantCulture), 4);
                Assert.Equal(new FileInfo(image).Length, put.Size);
                Assert.StartsWith("2024-04-30T", put.Fields["DateTime"]); // when it was taken (DateTimeOriginal), not when it was read
            }
            finally
            {
                server.Stop();
                WorkflowManager.Shutdown();
            }
        }

        [Fact]
        public void YoloLabelGivesGroundPositionNearTheImageForANadirCamera()
        {
            var results = new PRIVERIO_Results(new FileInfo(Path.Combine(Images, "labels", "P0430048.txt")));
            Assert.True(new ReadImageExif().ReadGeoTag(Path.Combine(Images, "P0430048.JPG"), out mavnetImagePosition camera));

            Assert.Equal(2, results.items.Count);
            var centre = results.items[0].GetAnnotation(camera);   // detection at the image centre
            var offCentre = results.items[1].GetAnnotation(camera); // 0.6, 0.4: right of and above the centre
            Assert.Equal(mavnetConfig.GetInstance().appConfig["CommGroup"] + "-P0430048-0", centre.Name);
            Assert.Equal("FF0000", offCentre.Color); // class 1: damaged pole

            // 30 m above ground, looking straight down: the centre pixel is under the camera, the other a few metres off
            Assert.True(centre.Position.GetDistanceTo(camera) < 2.0, $"centre {centre.Position} camera {camera}");
            Assert.InRange(offCentre.Position.GetDistanceTo(camera), 2.0, 10.0);
            Assert.True(offCentre.Position.Latitude > camera.Latitude && offCentre.Position.Longitude > camera.Longitude); // north-east, course 0
        }

        [Fact]
        public void GeoTagIsReadWithoutAltitudeAndKeepsTheImageDirectionWithoutBearing()
        {
            // P0430049.JPG with its GPSAltitude entry (tag 6, one RATIONAL) turned into an unknown tag: a position without altitude
            byte[] jpeg = File.ReadAllBytes(Path.Combine(Images, "P0430049.JPG"));
            jpeg[jpeg.AsSpan().IndexOf(new byte[] { 0, 6, 0, 5, 0, 0, 0, 1 }) + 1] = 0x7F;
            string noAltitude = Path.Combine(TestEnvironment.Folder, "noaltitude.jpg");
            File.WriteAllBytes(noAltitude, jpeg);
            Assert.True(new ReadImageExif().ReadGeoTag(noAltitude, out mavnetImagePosition position));
            Assert.Equal(36.1012, position.Latitude, 4);

            // P0430048.JPG has GPSImgDirection 0 and no GPSDestBearing
            Assert.True(new ReadImageExif().ReadGeoTag_GroupDocs(Path.Combine(Images, "P0430048.JPG"), out mavnetImagePosition tagged));
            Assert.Equal(0.0, tagged.Course);
        }

        [Fact]
        public void PositionIsWrittenAsExifRationals()
        {
            // whole degrees, 2.5 m below home at 5 m/s, course unknown, yawed, pitched and rolled to the left/down, on a machine west of UTC
            var position = new mavnetImagePosition(new MavnetCore.Mavlink.MAVLink.mavlink_global_position_int_t { lat = 360000000, lon = -840000000, relative_alt = -2500, vx = 300, vy = 400 })
            { Course = double.NaN, Yaw = -45, Pitch = -90, Roll = -10, UTCTime = new DateTime(2024, 4, 30, 1, 5, 10, DateTimeKind.Utc) };
            string Exif(params GroupDocs.Metadata.Formats.Image.TiffRational[] values) => string.Join(" ", values.Select(v => v.ToString()));
            string tz = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.Equal("36/1 0/1 0/1", Exif(position.LatitudeEXIF(out bool south)));
                Assert.Equal("84/1 0/1 0/1", Exif(position.LongitudeEXIF(out bool west)));
                Assert.True(west && !south);
                Assert.Equal("5/2 5/1 315/1 270/1 350/1", Exif(position.AltitudeEXIF(), position.SpeedEXIF(), position.CourseEXIF(), position.PitchEXIF(), position.RollEXIF()));
                Assert.Equal("1/1 5/1 10/1", Exif(position.UTCTimeEXIF()));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void ImageDirectoryWithoutLabelsIsRefused()
        {
            string dir = Path.Combine(TestEnvironment.Folder, "nolabels");
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Images, "P0430048.JPG"), Path.Combine(dir, "P0430048.JPG"), true);
            File.Copy(Path.Combine(Images, "labels", "P0430048.txt"), Path.Combine(dir, "P0430048.txt"), true); // beside, not in labels/

            // the command itself, in its own process: its exit cleanup shuts the program's singletons down
            var run = new ProcessStartInfo("dotnet") { WorkingDirectory = TestEnvironment.Folder, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "melneMex.dll"), "upload_procimage_dir", "--image-dir", dir }) run.ArgumentList.Add(arg);
            using var process = Process.Start(run);
            var stderr = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));

            Assert.Contains("Labels directory is missing!", output + stderr.Result);
            Assert.DoesNotContain("Computed Position", output);
        }

        [Fact]
        public void WorkflowLeftQueuedByOneHostIsFinishedByTheNext()
        {
            var data = UploadOf(Path.Combine(Images, "P0430048.JPG"));
            var server = TestEnvironment.StartServer();
            try
            {
                // the first run stops before it gets to the workflow it has just queued
                var firstHost = WorkflowManager.GetInstance().host;
                WorkflowManager.Shutdown();
                string id = firstHost.StartWorkflow("ImgUploadWorkflow_Id", 1, data).Result;
                Assert.Null(WaitForUpload(server, data.Name, 2));

                // `work`: the next run starts the host, which continues the workflow from workflows.db
                WorkflowManager.GetInstance();
                var put = WaitForUpload(server, data.Name, 30);
                Assert.NotNull(put);
                Assert.Equal(36.1, double.Parse(put.Fields["Lat"], CultureInfo.InvariantCulture), 4);

                var store = new SqlitePersistenceProvider($"Data Source={WorkflowManager.DbFile}", false);
                Assert.True(SpinWait.SpinUntil(() => store.GetWorkflowInstance(id).Result.Status == WorkflowCore.Models.WorkflowStatus.Complete, 5000));
            }
            finally
            {
                server.Stop();
                WorkflowManager.Shutdown();
            }
        }
    }
}
