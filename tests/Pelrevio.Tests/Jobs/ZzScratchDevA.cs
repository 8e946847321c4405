using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Utilities;
using Xunit;

namespace Pelrevio.Tests.Jobs;

public class ZzScratchDevA
{
    [Fact]
    public async Task Explore()
    {
        var log = new System.Text.StringBuilder();
        string D(AppSession a, string c) { var s = a.Do(c); log.Append("> " + c + "\n" + s); return s; }
        await using var app = await AppSession.StartAsync();
        try
        {
            SignInTests.OpenSignInForm(app);
            app.SignIn("bob@northwind.example", "Bob#Vault2");
            app.WaitFor("Choose Unlock Method");
            D(app, "tap Pin");
            D(app, "type txtPIN 4321");
            D(app, "tap btnOK");
            app.WaitFor("== MyVault");
            await ServiceContainer.Resolve<IStateService>("stateService").SetLastUnlock(DateTimeOffset.Now.AddMinutes(-11));
            D(app, "show");
            D(app, "tap Company Vault");
            D(app, "tap Billing Database");
            D(app, "tap btnViewPassword");
            D(app, "type txtPIN 4321");
            D(app, "tap btnOK");
            D(app, "tap btnViewPassword");
            D(app, "wait 1");
        }
        finally { File.WriteAllText("/tmp/devA/scratch.txt", log.ToString()); }
    }
}
