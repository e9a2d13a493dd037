using System.Globalization;
using MavnetServer;
using Newtonsoft.Json;
using Xunit;

namespace melneMex.Tests;

// upload_image_dir: the detector's labels become annotations at the MavNet server
public class AnnotationTests
{
    [Fact]
    public void TwoDetectionsEndAsTwoAnnotationsAtTheServer()
    {
        TestEnvironment.LoadConfiguration();
        Mavnet.GetInstance(Interface_types.UDP);
        var server = new MavnetServerStub(mavnetConfig.GetInstance().appConfig["SERVER_ADDRESS"] + "/", Path.Combine(TestEnvironment.Folder, "server"));
        server.Start();
        try
        {
            var images = TestEnvironment.DataFile("images");
            Assert.True(new ReadImageExif().ReadGeoTag(Path.Combine(images, "P0430048.JPG"), out mavnetImagePosition position));
            var labels = new FileInfo(Path.Combine(images, "labels", "P0430048.txt"));

            new PRIVERIO_Results(labels).UploadResults(position);   // as PRIVERIOProcessImage hands them on

            var expected = new PRIVERIO_Results(labels).items.Select(i => i.GetAnnotation(position)).ToList();
            Assert.True(SpinWait.SpinUntil(() => server.Annotations.Count >= 2, 15000));
            var received = server.Annotations.Select(JsonConvert.DeserializeObject<Dictionary<string, string>>).ToList();
            Assert.Equal(2, received.Count);
            foreach (var annotation in expected)
            {
                var match = received.Single(r => r["Name"] == annotation.Name);
                Assert.Equal(annotation.Position.Latitude, double.Parse(match["Lat"], CultureInfo.InvariantCulture), 6);
                Assert.Equal(annotation.Position.Longitude, double.Parse(match["Lon"], CultureInfo.InvariantCulture), 6);
            }
            Assert.True(SpinWait.SpinUntil(() => !mavnetAnnotationManager.GetInstance().Records.Any(), 5000));   // removed once accepted
        }
        finally
        {
            server.Stop();
        }
    }
}
