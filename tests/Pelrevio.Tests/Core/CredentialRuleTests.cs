/*
 * Checks credential rules in two ways: FormatUrl directly, and the rest through an AppSession. The
 * session drives the app with text commands such as tap, type, pick and answer, and the tests read
 * labels from the screen text each command returns. Server data is read or changed through
 * app.Server, and each session is disposed when its test ends.
 */
using System.Text.RegularExpressions;
using Pelrevio.Core.Models;
using Pelrevio.Core.Utilities.Legacy;
using Pelrevio.Tests.Jobs;
using Xunit;

namespace Pelrevio.Tests.Core;

public class CredentialRuleTests
{
    [Theory]
    [InlineData(null, "")]
    [InlineData("shop.example/login", "http://shop.example/login")]
    [InlineData("https://shop.example", "https://shop.example")]
    [InlineData("HTTP://Shop.example", "HTTP://Shop.example")]
    public void FormatUrlAddsHttpOnlyWhenNoSchemeIsGiven(string url, string formatted)
    {
        Assert.Equal(formatted, new CredentialHelper(new Credential()).FormatUrl(url));
    }

    [Fact]
    public async Task SaveChecksTheFormInOrderAndThePasswordsLengthAndEnds()
    {
        await using var app = await AppSession.StartAsync();
        app.SignInAsAlice();
        // Add offers the folder choice once her permissions have synced.
        app.WaitFor("Personal");
        app.Do("tap BtnAdd");
        app.Do("answer Credential");
        // Taps Save and returns only the lblStatus text, so each assert sees the first rule the
        // form still breaks.
        string Save() => Regex.Match(app.Do("tap btnSave"), "lblStatus: (.*)").Groups[1].Value;

        Assert.Equal("Credential Type is required", Save());
        app.Do("pick cmbCredentialType Website");
        Assert.Equal("Username is required", Save());
        app.Do("type tbxUsername alice.web");
        Assert.Equal("Description is required", Save());
        app.Do("type tbxDescription Shop");
        Assert.Equal("Password is required", Save());
        foreach (var password in new[] { "\" Shop#1\"", "\"Shop#1 \"" })
        {
            app.Do($"type tbxPassword {password}");
            Assert.Equal("Password cannot have leading or trailing white space.", Save());
        }
        app.Do($"type tbxPassword {new string('x', 151)}");
        Assert.Equal("Password is too long, must be upto 150 characters.", Save());

        // At 150 characters the save goes through and MyVault is shown. The server's record then
        // holds all 150 characters, so nothing was cut.
        app.Do($"type tbxPassword {new string('x', 150)}");
        Assert.Contains("== MyVault", app.Do("tap btnSave"));
        Assert.Equal(150, app.Server.Data.Credentials.Single(c => c.Username == "alice.web").Password.Length);
    }

    [Fact]
    public async Task TheShownTotpCodeTurnsWithTheStepAndStaysMaskedOnceHidden()
    {
        await using var app = await CredentialTests.OpenFirewall();
        // Milliseconds until two seconds into the next 30-second step. The code is revealed at least five
        // seconds into a step, so a count of a full 30 seconds from the reveal would turn it too late.
        int PastNextStep() => 32000 - (int)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() % 30000);
        // When fewer than 5 s have passed in the step, this waits until 5 s in. For example, at
        // 1000 ms PastNextStep is 31000, so the wait is 4000 ms.
        if (PastNextStep() > 27000)
            Thread.Sleep(PastNextStep() - 27000);

        app.Do("tap btnViewPassword");
        // If the code is revealed 6000 ms into a step, this sleeps 26000 ms. The show then runs 2
        // s into the next step and must list the code for that step.
        Thread.Sleep(PastNextStep());
        Assert.Contains($"totpCode: {CredentialTests.Code()}", app.Do("show"));

        app.Do("tap btnViewPassword");
        Thread.Sleep(PastNextStep());
        // Once hidden, the field stays masked even after the step changes.
        Assert.Contains("totpCode: ••••", app.Do("show"));
    }

    [Fact]
    public async Task WithoutPermissionsOnlyOwnVaultPasswordsAreShown()
    {
        await using var app = await AppSession.StartAsync();
        // Permission ids 10, 11 and 13 are removed from user 1 before sign-in, so she signs in
        // without them.
        app.Server.Edit(d => d.Users.Single(u => u.Id == 1).PermissionIds.RemoveAll(id => id is 10 or 11 or 13));
        app.SignInAsAlice();

        foreach (var step in new[] { "Personal", "Alice Bank" })
            app.Tap(step);
        Assert.Contains("lblPassword: Al1ce-Priv8!", app.Do("tap btnViewPassword"));
        foreach (var step in new[] { "Clients", "Acme Corporation", "Passwords", "Acme Domain Controller" })
            app.Tap(step);
        // In the client folder, each of the four buttons answers with a refusal naming its action,
        // and answer OK closes the refusal before the next tap.
        foreach (var (button, action) in new[] { ("btnViewPassword", "view"), ("btnCopyPassword", "copy"), ("BtnEdit", "edit"), ("BtnDelete", "disable") })
        {
            Assert.Contains($"You do not have access to {action} passwords", app.Do($"tap {button}"));
            app.Do("answer OK");
        }
    }
}
