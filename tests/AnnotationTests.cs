using System.Globalization;
using Newtonsoft.Json;
using Xunit;

namespace melneMex.Tests;

// upload_image_dir: the PRIVERIO workflow runs the detector on the image; its detections become annotations at the MavNet server
public class AnnotationTests
{
    [Fact]
    public void DetectorResultsOfAnImageEndAsAnnotationsNearItAndItsProcessedImageAtTheServer()
    {
        TestEnvironment.LoadConfiguration();
        var config = mavnetConfig.GetInstance().appConfig;
        TestEnvironment.LinkStandIn("nvidia-docker", "/usr/bin/nvidia-docker");
        Environment.SetEnvironmentVariable("MELNEMEX_DOCKER_SHARE", config["PRIVERIO_DockerShare"]);   // as with-standins.sh
        Mavnet.GetInstance(Interface_types.UDP);
        var server = TestEnvironment.StartServer();
        try
        {
            string image = Path.Combine(TestEnvironment.DataFile("images"), "P0430048.JPG");
            Assert.True(new ReadImageExif().ReadGeoTag(image, out mavnetImagePosition position));
            string prefix = "DIRTST_";
            // as UploadImageDirectory builds it
            var data = new PRIVERIOImage { ImageFile = image, AnnotationPrefix = prefix, Upload = false, Position = null, Exit = false };

            WorkflowManager.GetInstance().host.StartWorkflow("PRIVERIOWorkflow_Id", 1, data).Wait();

            string name = position.GetAnnotationName(prefix);
            Assert.True(SpinWait.SpinUntil(() => server.PutFiles.Any(p => p.Fields.GetValueOrDefault("AnnotationName") == name), 30000));
            var put = server.PutFiles.Single(p => p.Fields["AnnotationName"] == name);
            Assert.Equal("P0430048.JPG", put.FileName);
            Assert.Equal(position.Latitude, double.Parse(put.Fields["Lat"], CultureInfo.InvariantCulture), 4);

            Assert.True(SpinWait.SpinUntil(() => server.Annotations.Any() && !mavnetAnnotationManager.GetInstance().Records.Any(), 15000));   // removed once accepted
            var received = server.Annotations.Select(JsonConvert.DeserializeObject<Dictionary<string, string>>).ToList();
            foreach (var annotation in received)
            {
                Assert.StartsWith(config["CommGroup"] + "-P0430048-", annotation["Name"]);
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
}
