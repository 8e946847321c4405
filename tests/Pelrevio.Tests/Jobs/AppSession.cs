using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Pelrevio.Device;
using Pelrevio.Server;
using Xunit;

namespace Pelrevio.Tests.Jobs;

/// <summary>
/// One job's world: the backend on this process's two loopback ports, freshly seeded, and the app booted
/// on a clean data folder through the phone stand-in. Sign-in helpers act as the user does.
/// </summary>
public sealed class AppSession : IAsyncDisposable
{
    // The app reads the Local environment's addresses once per process, so every session uses the same ports.
    private static readonly int BasePort = FreePort(Random.Shared.Next(20000, 30000)), AtomPort = FreePort(BasePort + 1);

    public BackendServer Server { get; private set; }
    public Phone Phone { get; private set; }

    /// <summary>Points the Local environment at the sessions' ports as the tests load, since a rule test may make the
    /// app read its addresses before any session starts.</summary>
    [ModuleInitializer]
    internal static void PointLocalAtTheSessions()
    {
        Environment.SetEnvironmentVariable("PELREVIO_LOCAL_BASE", $"http://127.0.0.1:{BasePort}");
        Environment.SetEnvironmentVariable("PELREVIO_LOCAL_ATOM", $"http://127.0.0.1:{AtomPort}");
    }

    public static async Task<AppSession> StartAsync(TimeSpan? tokenLifetime = null)
    {
        var session = new AppSession { Server = await BackendServer.StartAsync(BasePort, AtomPort, null, tokenLifetime) };
        try
        {
            session.Phone = Phone.Boot(Path.Combine(Path.GetTempPath(), "pelrevio-tests", Guid.NewGuid().ToString("N")));
        }
        catch
        {
            await session.DisposeAsync();
            throw;
        }
        return session;
    }

    /// <summary>Sends one command and returns the screen after it.</summary>
    public string Do(string command) => Phone.Send(command);

    /// <summary>Sends commands until the screen shows the text, within a few tries.</summary>
    public string WaitFor(string text, int tries = 10)
    {
        var screen = Phone.Screen();
        for (var i = 0; i < tries && !screen.Contains(text); i++)
            screen = Do("wait 1");
        Assert.True(screen.Contains(text), $"not on screen: {text}\n{screen}");
        return screen;
    }

    /// <summary>Sends one command and waits until the screen shows the text (which may be in its first screen only,
    /// as a notice is).</summary>
    public string DoAndWaitFor(string command, string text)
    {
        var screen = Do(command);
        return screen.Contains(text) ? screen : WaitFor(text);
    }

    /// <summary>Takes the session through a helper's steps and returns it; if a step fails, the session is disposed, so
    /// its server does not keep the ports from the tests after it.</summary>
    public async Task<AppSession> Through(Action<AppSession> steps)
    {
        try
        {
            steps(this);
            return this;
        }
        catch
        {
            await DisposeAsync();
            throw;
        }
    }

    /// <summary>Sends one command and waits until the screen no longer shows the text, within a few tries.</summary>
    public string DoAndWaitForGone(string command, string text)
    {
        var screen = Do(command);
        for (var i = 0; i < 10 && screen.Contains(text); i++)
            screen = Do("wait 1");
        Assert.DoesNotContain(text, screen);
        return screen;
    }

    /// <summary>Sends the command again, a second apart, until the screen shows the text: for a tab that the app
    /// rebuilds once its data has loaded, which a tap before that leaves.</summary>
    public string DoUntil(string command, string text)
    {
        var screen = Do(command);
        for (var i = 0; i < 15 && !screen.Contains(text); i++)
        {
            Do("wait 1");
            screen = Do(command);
        }
        Assert.True(screen.Contains(text), $"not on screen: {text}\n{screen}");
        return screen;
    }

    /// <summary>Waits until the row (or the part's row) is on screen, then taps it.</summary>
    public string Tap(string target)
    {
        WaitFor(target.Split(" > ")[0]);
        return Do($"tap {target}");
    }

    /// <summary>Pulls the list on screen to refresh and waits until it has stopped refreshing.</summary>
    public string Refresh()
    {
        var screen = Do("refresh");
        for (var i = 0; i < 30 && screen.Contains("refreshing"); i++)
            screen = Do("wait 1");
        Assert.DoesNotContain("refreshing", screen);
        return screen;
    }

    /// <summary>Ends the app and starts it again on the same data folder.</summary>
    public string Restart()
    {
        Phone = Phone.Boot(Phone.DataDirectory);
        return Phone.Screen();
    }

    /// <summary>From the sign-in choice: the Local country (five taps on its label) and the three fields.</summary>
    public string SignIn(string username, string password, string organizationKey = "NWIT-7731")
    {
        if (!Phone.Screen().Contains("== LoginDialog"))
        {
            WaitFor("== LoginChoiceDialog");
            Do("tap Pelrevio");
        }
        WaitFor("== LoginDialog");
        for (var i = 0; i < 5; i++)
            Do("tap Country:");
        Do("pick ddlCountry Local");
        Do($"type tbxUsername {username}");
        Do($"type tbxPassword {password}");
        Do($"type tbxPassphrase {organizationKey}");
        return Do("tap BtnLogin");
    }

    /// <summary>Signs in as the seed user without MFA and chooses no unlock method, ending on My Vault.</summary>
    public string SignInAsBob()
    {
        SignIn("bob@northwind.example", "Bob#Vault2");
        WaitFor("Choose Unlock Method");
        Do("tap None");
        return WaitFor("== MyVault");
    }

    /// <summary>Signs in as the seed user with MFA (the current code of her TOTP secret) and chooses no unlock
    /// method, ending on My Vault. Each dialog is waited for, as it may open a moment after the tap.</summary>
    public string SignInAsAlice()
    {
        SignIn("alice@northwind.example", "Alice#Vault1");
        WaitFor("Enter your MFA Code");
        Do($"type tbxMFACode {new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes("JBSWY3DPEHPK3PXP")).ComputeTotp()}");
        Do("tap btnOK");
        WaitFor("Choose Unlock Method");
        Do("tap None");
        return WaitFor("== MyVault");
    }

    /// <summary>Takes the backend down and starts it again on the same ports, its data read from the seed again;
    /// without the Atom, the app's Atom port stays closed.</summary>
    public async Task RestartServerAsync(bool withAtom = true)
    {
        await Server.DisposeAsync();
        Server = await BackendServer.StartAsync(BasePort, withAtom ? AtomPort : FreePort(AtomPort + 1));
    }

    public async ValueTask DisposeAsync()
    {
        Phone?.Dispose();
        if (Server != null)
            await Server.DisposeAsync();
    }

    /// <summary>The first free port from the one given. The ports are taken below the system's range for outgoing
    /// connections (32768 and up), so no connection made between two sessions can hold one.</summary>
    private static int FreePort(int from)
    {
        for (var port = from; ; port++)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }
}
