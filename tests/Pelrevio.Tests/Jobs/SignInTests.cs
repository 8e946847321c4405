using Xunit;

namespace Pelrevio.Tests.Jobs;

public class SignInTests
{
    [Fact]
    public async Task SignInWithoutMfaReachesTheUnlockSetup()
    {
        await using var app = await AppSession.StartAsync();
        app.WaitFor("== LoginChoiceDialog");

        var screen = app.SignIn("bob@northwind.example", "Bob#Vault2");

        app.WaitFor("Choose Unlock Method");
    }
}
