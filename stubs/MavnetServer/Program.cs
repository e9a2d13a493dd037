// Stand-in for the MavNet fleet server: command-line host for MavnetServerStub.
// dotnet run --project stubs/MavnetServer -- [--url http://127.0.0.1:5080/] [--dir /tmp/mavnet-server] [--refuse-reset SERIAL,...]
// Serials to refuse may also come from env MAVNET_STUB_REFUSE_RESET (comma-separated).
namespace MavnetServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string url = "http://127.0.0.1:5080/";
            string dir = "/tmp/mavnet-server";
            string refuse = Environment.GetEnvironmentVariable("MAVNET_STUB_REFUSE_RESET") ?? "";
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--url" when next != null: url = next; i++; break;
                    case "--dir" when next != null: dir = next; i++; break;
                    case "--refuse-reset" when next != null: refuse = next; i++; break;
                    default:
                        Console.Error.WriteLine($"unknown or incomplete argument: {args[i]}");
                        Console.Error.WriteLine("usage: MavnetServer [--url http://127.0.0.1:5080/] [--dir /tmp/mavnet-server] [--refuse-reset SERIAL,...]");
                        return 2;
                }
            }

            var server = new MavnetServerStub(url, dir) { Log = line => Console.WriteLine($"{DateTime.UtcNow:O} {line}") };
            foreach (string s in refuse.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                server.RefuseReset.Add(s);
            server.Start();
            Console.WriteLine($"MavNet server stand-in listening on {server.Prefix}, storing in {server.StoreDir}" +
                              (server.RefuseReset.Count > 0 ? $", refusing reset for {string.Join(",", server.RefuseReset)}" : ""));

            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => done.Set();
            done.Wait();
            server.Stop();
            return 0;
        }
    }
}
