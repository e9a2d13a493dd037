using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using MavnetServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace melneMex.Tests;

// Every test runs in one working folder holding a copy of the program's settings, as the program runs from its settings folder.
public static class TestEnvironment
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "melneMex-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    public static void Initialize()
    {
        Directory.CreateDirectory(Folder);
        foreach (var name in new[] { "appsettings.json", "melneMex.conf", "mavnet.conf", "video.conf", "NLog.config" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(Folder, name), true);
        // the tests' server stand-in listens on a free port, not on the one of the README's launcher
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(Folder, "appsettings.json")));
        settings["SERVER_ADDRESS"] = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        File.WriteAllText(Path.Combine(Folder, "appsettings.json"), settings.ToJsonString());
        Directory.SetCurrentDirectory(Folder);
    }

    // the program's own loading of its settings, with the default .conf files
    public static void LoadConfiguration() =>
        Program.LoadConfiguration(new FileInfo("melneMex.conf"), new FileInfo("mavnet.conf"), new FileInfo("video.conf"));

    // the MavNet server stand-in at the settings' SERVER_ADDRESS
    public static MavnetServerStub StartServer()
    {
        var server = new MavnetServerStub(mavnetConfig.GetInstance().appConfig["SERVER_ADDRESS"] + "/", Path.Combine(Folder, "server"));
        server.Start();
        return server;
    }

    public static string DataFile(string relative) => Path.Combine(AppContext.BaseDirectory, "data", relative);

    // this file's folder is tests/ (the test assembly may be built elsewhere, e.g. with --artifacts-path)
    public static string RepoRoot([CallerFilePath] string file = "") => Path.GetDirectoryName(Path.GetDirectoryName(file));

    // the program runs some tools by absolute path: the stand-in in stubs/bin is linked there, as with-standins.sh does
    public static string LinkStandIn(string name, string path)
    {
        string standIn = Path.Combine(RepoRoot(), "stubs", "bin", name);
        var link = new FileInfo(path);
        if (link.LinkTarget?.EndsWith("stubs/bin/" + name) == true)
        {
            link.Delete();   // the stand-in of another checkout
        }
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(link.DirectoryName);
            File.CreateSymbolicLink(path, standIn);
        }
        return standIn;
    }
}
