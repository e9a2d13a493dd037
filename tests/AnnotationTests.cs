using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xunit;

namespace melneMex.Tests;

// upload_image_dir: the PRIVERIO workflow runs the detector on the image; its detections become annotations at the MavNet server
public class AnnotationTests
{
    static readonly string Images = TestEnvironment.DataFile("images");

    [Theory]
    [InlineData("P0430048.JPG")]
    [InlineData("P0430048.v2.JPG")]   // more than one dot: the detector's labels file is P0430048.v2.txt
    public void DetectorResultsOfAnImageEndAsAnnotationsNearItAndItsProcessedImageAtTheServer(string file)
    {
        TestEnvironment.LoadConfiguration();
        var config = mavnetConfig.GetInstance().appConfig;
        TestEnvironment.LinkStandIn("nvidia-docker", "/usr/bin/nvidia-docker");
        Environment.SetEnvironmentVariable("MELNEMEX_DOCKER_SHARE", config["PRIVERIO_DockerShare"]);   // as with-standins.sh
        Mavnet.GetInstance(Interface_types.UDP);
        var server = TestEnvironment.StartServer();
        try
        {
            string image = Path.Combine(TestEnvironment.Folder, file);
            File.Copy(Path.Combine(Images, "P0430048.JPG"), image, true);
            Assert.True(new ReadImageExif().ReadGeoTag(image, out mavnetImagePosition position));
            string prefix = "DIRTST_";
            // as UploadImageDirectory builds it
            var data = new PRIVERIOImage { ImageFile = image, AnnotationPrefix = prefix, Upload = false, Position = null, Exit = false };

            WorkflowManager.GetInstance().host.StartWorkflow("PRIVERIOWorkflow_Id", 1, data).Wait();

            string name = position.GetAnnotationName(prefix);
            Assert.True(SpinWait.SpinUntil(() => server.PutFiles.Any(p => p.Fields.GetValueOrDefault("AnnotationName") == name), 30000));
            var put = server.PutFiles.Single(p => p.Fields["AnnotationName"] == name);
            Assert.Equal(file, put.FileName);
            Assert.Equal(position.Latitude, double.Parse(put.Fields["Lat"], CultureInfo.InvariantCulture), 4);

            Assert.True(SpinWait.SpinUntil(() => server.Annotations.Any() && !mavnetAnnotationManager.GetInstance().Records.Any(), 15000));   // removed once accepted
            var received = server.Annotations.Select(JsonConvert.DeserializeObject<Dictionary<string, string>>).ToList();
            foreach (var annotation in received)
            {
                Assert.StartsWith(config["CommGroup"] + "-" + Path.GetFileNameWithoutExtension(file) + "-", annotation["Name"]);
                var at = new mavnetPosition(double.Parse(annotation["Lat"], CultureInfo.InvariantCulture), double.Parse(annotation["Lon"], CultureInfo.InvariantCulture), 0);
                Assert.InRange(at.GetDistanceTo(position), 0, 50);
            }
        }
        finally
        {
            server.Stop();
            WorkflowManager.Shutdown();
        }
    }

    // the upload's annotation colour goes with it as RGBA hex, two digits a channel; the name is optional, like the notes
    [Fact]
    public void UploadSendsItsAnnotationColour()
    {
        TestEnvironment.LoadConfiguration();
        var server = TestEnvironment.StartServer();
        try
        {
            string image = Path.Combine(Images, "P0430049.JPG");
            Assert.True(new ReadImageExif().ReadGeoTag(image, out mavnetImagePosition position));
            string mission = Guid.NewGuid().ToString("N");

            Assert.True(new ImageUpload { ImageFile = image, Position = position, Mission = mission, AnnotationColor = Color.Blue }.UploadImage());

            Assert.Equal("0000FFFF", server.PutFiles.Single(p => p.Fields.GetValueOrDefault("Mission") == mission).Fields["AnnotationColor"]);
        }
        finally
        {
            server.Stop();
        }
    }

    // PRIVERIO_SkipDetects: detections whose centre is within that many pixel rows (of 1080) of the top are dropped
    [Fact]
    public void SkipMarginDropsOnlyDetectionsNearTheTop()
    {
        TestEnvironment.LoadConfiguration();
        var config = mavnetConfig.GetInstance().appConfig;
        config["PRIVERIO_SkipDetects"] = "500";
        try
        {
            var results = new PRIVERIO_Results(new FileInfo(Path.Combine(Images, "labels", "P0430048.txt")));
            Assert.Equal(new[] { 0.5 }, results.items.Select(i => i.Center_Y));   // 0.4 of 1080 is row 432
        }
        finally
        {
            config["PRIVERIO_SkipDetects"] = null;
        }
    }

    // upload_procimage_dir: each image with a labels file has its detections' ground positions printed
    [Fact]
    public void ProcessedImageDirectoryGivesThePositionsOfEveryLabelledImage()
    {
        string dir = Path.Combine(TestEnvironment.Folder, "procimages");
        Directory.CreateDirectory(Path.Combine(dir, "labels"));
        File.Copy(Path.Combine(Images, "P0430048.JPG"), Path.Combine(dir, "P0430050.JPG"), true);
        File.Copy(Path.Combine(Images, "labels", "P0430048.txt"), Path.Combine(dir, "labels", "P0430050.txt"), true);

        var run = new ProcessStartInfo("dotnet") { WorkingDirectory = TestEnvironment.Folder, RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "melneMex.dll"), "upload_procimage_dir", "--image-dir", dir }) run.ArgumentList.Add(arg);
        using var process = Process.Start(run);
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000));

        Assert.Equal(2, Regex.Matches(output, "Computed Position").Count);
    }
}
