using Microsoft.Extensions.Configuration;
using Xunit;

namespace melneMex.Tests;

public class ConfigTests
{
    [Fact]
    public void ConfFilesOverrideAppsettingsAndUpdateConfigPersists()
    {
        var conf = Path.Combine(TestEnvironment.Folder, "override.conf");
        File.WriteAllText(conf, "# comment\nCallSign=Override-7\nBROKEN LINE\nFlightPlatform=simulator\n");
        TestEnvironment.LoadConfiguration();
        var config = mavnetConfig.GetInstance();
        config.AppendConfigFile(conf);

        Assert.Equal("Override-7", config.appConfig["CallSign"]);
        Assert.Equal("simulator", config.GetConfigString("FlightPlatform"));
        Assert.Equal(14551, config.GetConfigInteger("FMU_SERIAL"));      // from melneMex.conf
        Assert.Equal("254", config.appConfig["melneMexGCSId"]);  // from appsettings.json

        config.UpdateConfig("CellStateInterval", 7000);
        var fresh = new ConfigurationBuilder().SetBasePath(TestEnvironment.Folder).AddJsonFile("appsettings.json").Build();
        Assert.Equal("7000", fresh["CellStateInterval"]);
        Assert.Equal(7000, config.GetConfigInteger("CellStateInterval"));
        config.UpdateConfig("CellStateInterval", 5000);
    }

    [Fact]
    public void ValuesHoldingEqualsSignsAreReadAndAnUnreadableBooleanGivesTheDefault()
    {
        var conf = Path.Combine(TestEnvironment.Folder, "values.conf");
        File.WriteAllText(conf, "DEVICE_TOKEN=bG9jYWwtZGV2aWNl==\nGCS_PASSTHRU=yes\n");
        TestEnvironment.LoadConfiguration();
        var config = mavnetConfig.GetInstance();
        var token = config.appConfig["DEVICE_TOKEN"];
        config.AppendConfigFile(conf);
        try
        {
            Assert.Equal("bG9jYWwtZGV2aWNl==", config.appConfig["DEVICE_TOKEN"]);
            Assert.True(config.GetConfigBool("GCS_PASSTHRU", true));
        }
        finally
        {
            (config.appConfig["DEVICE_TOKEN"], config.appConfig["GCS_PASSTHRU"]) = (token, "False");
        }
    }
}
