using Android.StandIn;
using Xunit;

// The app keeps its services, settings and database in process-wide state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelrevio.Tests;

/// <summary>
/// Installs the phone's Essentials parts and points the database at a fresh folder for rule tests.
/// </summary>
public static class TestDevice
{
    public static string Install()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pelrevio-tests", Guid.NewGuid().ToString("N"));
        AndroidDevice.Install(dir);
        Realms.RealmConfiguration.DefaultBaseDirectory = Path.Combine(dir, "files");
        return dir;
    }
}
