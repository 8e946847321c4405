/*
 * Tests username and password sign-in: reaching the unlock setup without MFA, the TOTP second
 * factor, a push second factor retried after a network failure, the alerts for an empty field and
 * a wrong password, and the end of a session when a token refresh is refused. OpenSignInForm is
 * internal so other test classes can open the form the same way. The last test resolves the token
 * and authentication services from ServiceContainer and calls them directly.
 */
using OtpNet;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Utilities;
using Xunit;

namespace Pelrevio.Tests.Jobs;

public class SignInTests
{
    /// <summary>The choice is broadcast, so the form shows a moment after the tap; SignIn's own tap then finds nothing.</summary>
    internal static void OpenSignInForm(AppSession app)
    {
        app.WaitFor("== LoginChoiceDialog");
        app.Do("tap Pelrevio");
        app.WaitFor("Country:");
    }

    [Fact]
    public async Task SignInWithoutMfaReachesTheUnlockSetup()
    {
        await using var app = await AppSession.StartAsync();
        OpenSignInForm(app);

        var screen = app.SignIn("bob@northwind.example", "Bob#Vault2");

        app.WaitFor("Choose Unlock Method");
        // The launched activity took the app's theme.
        Assert.Equal(Pelrevio.App.Resource.Style.MainTheme, Pelrevio.App.Droid.MainActivity.CurrentActivity.ThemeResId);
    }

    [Fact]
    public async Task SignInWithMfaRefusesAWrongCodeAndTakesTheRightOne()
    {
        await using var app = await AppSession.StartAsync();
        OpenSignInForm(app);
        app.SignIn("alice@northwind.example", "Alice#Vault1");
        app.WaitFor("Enter your MFA Code");

        app.Do("type tbxMFACode 000000");
        app.Do("tap btnOK");
        // A wrong code raises an alert; after it is dismissed the MFA dialog is back for another
        // try.
        app.WaitFor("The code entered is not correct");
        app.Do("answer OK");
        app.WaitFor("== MFADialog");
        // The code is computed at the moment of typing from the user's seeded secret, so it
        // belongs to the current window.
        app.Do($"type tbxMFACode {new Totp(Base32Encoding.ToBytes("JBSWY3DPEHPK3PXP")).ComputeTotp()}");
        app.Do("tap btnOK");

        app.WaitFor("Choose Unlock Method");
    }

    [Fact]
    public async Task AFailedDuoPushCanBeSentAgain()
    {
        await using var app = await AppSession.StartAsync();
        // User 2 is switched to the push method before sign-in, so the push button appears instead
        // of a code field.
        app.Server.Edit(d => d.Users.Single(u => u.Id == 2).MfaMethod = "duo");
        OpenSignInForm(app);
        app.SignIn("bob@northwind.example", "Bob#Vault2");
        app.WaitFor("btnDuoPush");

        app.Do("net off");
        app.DoAndWaitFor("tap btnDuoPush", "Duo Push Failed");
        app.Do("answer Ok");
        app.Do("net on");
        // The app hears that the network is back a moment later; until then a push fails the same way.
        var screen = app.Do("tap btnDuoPush");
        // At most ten retries, each after dismissing the failure alert and waiting one; after
        // that, the final WaitFor decides the result.
        for (var i = 0; i < 10 && screen.Contains("Duo Push Failed"); i++)
        {
            app.Do("answer Ok");
            app.Do("wait 1");
            screen = app.Do("tap btnDuoPush");
        }

        app.WaitFor("Choose Unlock Method");
        // None of the failed pushes may have crashed the app.
        Assert.Empty(app.Phone.Crashes);
    }

    [Fact]
    public async Task AnEmptyFieldOrAWrongPasswordIsRefused()
    {
        await using var app = await AppSession.StartAsync();
        OpenSignInForm(app);

        // An empty username is refused with an alert right away, and the screen returned by SignIn
        // already shows it.
        Assert.Contains("Username is required", app.SignIn("", "Bob#Vault2"));
        app.Do("answer OK");
        app.Do("type tbxUsername bob@northwind.example");
        app.Do("type tbxPassword Bob#Wrong");
        app.Do("tap BtnLogin");
        app.WaitFor("Invalid username or password");
        app.Do("answer OK");
        app.WaitFor("== LoginDialog");
    }

    [Fact]
    public async Task ARefusedRefreshEndsTheSession()
    {
        // Tokens live a minute, so each check of the session refreshes them first.
        await using var app = await AppSession.StartAsync(TimeSpan.FromMinutes(1));
        OpenSignInForm(app);
        app.SignInAsBob();
        var tokens = ServiceContainer.Resolve<ITokenService>("tokenService");
        var auth = ServiceContainer.Resolve<IAuthenticationService>("authenticationService");

        var before = await tokens.GetTokenAsync();
        auth.RefreshTokenExpiration();
        // Reading the token before and after RefreshTokenExpiration shows that a refresh took
        // place.
        Assert.NotEqual(before, await tokens.GetTokenAsync());

        // A refresh token the server will not accept makes the next refresh fail, which must end
        // the session.
        await tokens.SetRefreshTokenAsync("revoked");
        auth.RefreshTokenExpiration();
        Assert.False(await auth.IsAuthenticated());
    }
}
