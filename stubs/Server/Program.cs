// Stand-in for the product's backend: `dotnet run --project stubs/Server` serves Base on
// 127.0.0.1:8081 and Atom on 127.0.0.1:8082 until Ctrl+C. Options come from the command line
// (--BasePort 9081 --AtomPort 9082 --DataFile path --TokenLifetimeSeconds 30) or from the
// environment (PELREVIO_SERVER_BASEPORT and so on).
using Microsoft.Extensions.Configuration;

namespace Pelrevio.Server;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var options = new ConfigurationBuilder()
            .AddEnvironmentVariables("PELREVIO_SERVER_")
            .AddCommandLine(args)
            .Build();
        var lifetime = options.GetValue<int?>("TokenLifetimeSeconds");

        var server = await BackendServer.StartAsync(
            options.GetValue("BasePort", 8081),
            options.GetValue("AtomPort", 8082),
            options["DataFile"],
            lifetime == null ? null : TimeSpan.FromSeconds(lifetime.Value));
        Console.WriteLine($"Base: {server.BaseUrl}");
        Console.WriteLine($"Atom: {server.AtomUrl}");

        await server.WaitForShutdownAsync();
        await server.DisposeAsync();
    }
}
