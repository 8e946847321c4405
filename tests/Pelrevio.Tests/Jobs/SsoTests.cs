/*
 * Tests SSO sign-in, which goes from the sign-in choice through the datacenter selector to a web
 * page served by the test server. SubmitDatacenter fills the form and picks the Local region, and
 * OpenSsoPage then waits for the page's password field. The tests cover a page that cannot be
 * fetched, a wrong and then a right password on the page, and an auth code the API accepts only
 * once.
 */
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Models.Domain;
using Pelrevio.Core.Utilities;
using Xunit;

namespace Pelrevio.Tests.Jobs;

public class SsoTests
{
    /// <summary>From the sign-in choice through the datacenter selector (Local) to the SSO web page.</summary>
    private static string OpenSsoPage(AppSession app, string username)
    {
        SubmitDatacenter(app, username);
        return app.WaitFor("field password");
    }

    private static void SubmitDatacenter(AppSession app, string username)
    {
        app.WaitFor("== LoginChoiceDialog");
        app.Do("tap Branovik SSO");
        app.Do($"type tbxUsername {username}");
        app.Do("type tbxPassphrase NWIT-7731");
        for (var i = 0; i < 5; i++)
            app.Do("tap Country:");
        app.Do("pick ddlCountry Local");
        app.Do("tap btnLogin");
    }

    [Fact]
    public async Task AnSsoPageThatCannotBeFetchedIsReported()
    {
        await using var app = await AppSession.StartAsync();
        // The server is restarted with withAtom false, so the page the app tries to load cannot be
        // fetched.
        await app.RestartServerAsync(withAtom: false);

        SubmitDatacenter(app, "bob@northwind.example");

        app.WaitFor("The sign-in page could not be loaded.");
        app.Do("answer OK");
        Assert.Empty(app.Phone.Crashes);
    }

    [Fact]
    public async Task SsoSignInOnTheWebPageReachesTheUnlockSetup()
    {
        await using var app = await AppSession.StartAsync();
        OpenSsoPage(app, "bob@northwind.example");

        app.Do("type password Bob#Sso1");
        // The first password is refused on the web page itself, and the second, right one
        // completes sign-in.
        app.DoAndWaitFor("tap Sign in", "Incorrect user name or password.");
        app.Do("type password Bob#Sso2");
        app.Do("tap Sign in");

        app.WaitFor("Choose Unlock Method");
    }

    [Fact]
    public async Task AnSsoCodeIsExchangedOnlyOnce()
    {
        await using var app = await AppSession.StartAsync();
        var page = OpenSsoPage(app, "bob@northwind.example");

        // The code the sign-in page hands to its redirect, fetched as the page's form sends it.
        var atom = new Uri(page.Split("webview webPage: ")[1].Split('\n')[0]).GetLeftPart(UriPartial.Authority);
        // Redirects are not followed, so the reply's Location header, which carries the code,
        // stays readable.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var reply = await browser.PostAsync($"{atom}/sso/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["redirect_uri"] = $"{atom}/sso/callback", ["username"] = "bob@northwind.example", ["password"] = "Bob#Sso2",
        }));
        var code = Pelrevio.Core.Helpers.SSOHelper.GetSSOCode(reply.Headers.Location!.ToString());

        var api = ServiceContainer.Resolve<IApiService>("apiService");
        // The account matches what the form builds: same username and passphrase, Local region,
        // with the fetched code set as its auth code.
        var account = new Account("bob@northwind.example", null, "NWIT-7731", Pelrevio.Core.Enums.Region.Local, AccountType.Branovik, false);
        account.Tokens.AuthCode = code;
        Assert.True(api.SSOAuthentication("everything", account).Success);
        // A second exchange of the same code must fail with the server's message.
        var again = api.SSOAuthentication("everything", account);
        Assert.False(again.Success);
        Assert.Equal("Invalid or expired SSO code", again.Message);
    }
}
