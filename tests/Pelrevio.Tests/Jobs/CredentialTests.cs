/*
 * Tests the credential screens against the test server: the detail page (reveal, copy, launch,
 * disable), the row quick menu, the edit form and the add form. OpenFirewall and Code are
 * internal, so the rest of the test assembly can use them. Code computes the TOTP the firewall
 * credential should show from its seeded secret. Clipboard reads the phone's clipboard through the
 * clipboard command. Results are checked both on the screen text and on app.Server.Data, the
 * server's stored records.
 */
using System.Text.RegularExpressions;
using OtpNet;
using Xunit;

namespace Pelrevio.Tests.Jobs;

public class CredentialTests
{
    /// <summary>Signed in as Alice, on Acme's firewall credential (Network > Firewalls, with a TOTP secret),
    /// opened through its quick menu's View.</summary>
    internal static async Task<AppSession> OpenFirewall()
    {
        return await (await AppSession.StartAsync()).Through(app =>
        {
            app.SignInAsAlice();
            // Each step taps by visible text, going down the client's password folders to the
            // firewall row; the last entry opens that row's quick menu.
            foreach (var step in new[] { "Clients", "Acme Corporation", "Passwords", "Network", "Firewalls", "Acme Edge Firewall > ..." })
                app.Tap(step);
            app.Do("tap View Credential Button");
            app.WaitFor("== CredentialDetail");
        });
    }

    /// <summary>
    /// The code depends on the current time window, so a caller reading a screen should accept a
    /// code computed just before or just after.
    /// </summary>
    internal static string Code() => new Totp(Base32Encoding.ToBytes("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ")).ComputeTotp();

    /// <summary>
    /// Group 1 takes everything between the quotes; if the pattern fails to match, Value is an
    /// empty string, not null.
    /// </summary>
    private static string Clipboard(AppSession app) => Regex.Match(app.Do("clipboard"), "clipboard: \"(.*)\"").Groups[1].Value;

    [Fact]
    public async Task DetailRevealsAndCopiesThenDisablesAfterConfirming()
    {
        await using var app = await OpenFirewall();

        var before = Code();
        var screen = app.Do("tap btnViewPassword");
        Assert.Contains("lblPassword: F1rew@ll#Acme", screen);
        // The TOTP window may roll over between computing before and reading the screen, so either
        // that code or a freshly computed one is accepted.
        Assert.Matches($"totpCode: ({before}|{Code()})", screen);
        app.DoAndWaitFor("tap btnCopyPassword", "Password copied to clipboard");
        // Each copy raises an alert that is dismissed before the clipboard is read or the next
        // button is tapped.
        app.Do("answer OK");
        Assert.Equal("F1rew@ll#Acme", Clipboard(app));
        app.Do("tap btnCopyUsername");
        app.Do("answer OK");
        Assert.Equal("fwadmin", Clipboard(app));
        Assert.Contains("opened: https://fw.acme.example", app.Do("tap btnLaunchWebsite"));

        app.Do("tap BtnDelete");
        // Answering No keeps the detail page open; only the second attempt, answered Yes, removes
        // the row.
        Assert.Contains("== CredentialDetail", app.Do("answer No"));
        app.Do("tap BtnDelete");
        app.DoAndWaitForGone("answer Yes", "Acme Edge Firewall");
        // Deleting sets the server record to disabled instead of removing it; the record with id 3
        // is the one edited and checked in the other tests.
        Assert.True(app.Server.Data.Credentials.Single(c => c.Id == 3).Disabled);
    }

    [Fact]
    public async Task LaunchingASiteCopiesThePasswordOnlyForWhoMayViewIt()
    {
        await using var app = await AppSession.StartAsync();
        // Permissions 10 and 13 are removed from user 2 before sign-in, so the launch below runs
        // with that reduced set.
        app.Server.Edit(d => d.Users.Single(u => u.Id == 2).PermissionIds.RemoveAll(id => id is 10 or 13));
        app.SignInAsBob();
        app.Do("tap Settings");
        // The always-copy switch is turned on before the credential is opened, so launching the
        // site would copy the password if it were allowed.
        app.Do("toggle switchURLAlwaysCopyPassword");
        app.Do("tap Company Vault");
        app.Tap("Shared Accounts");
        app.Tap("Vendor Portal");

        Assert.Contains("opened: https://portal.vendor.example", app.Do("tap btnLaunchWebsite"));
        // NotEqual instead of an emptiness check: the clipboard may hold anything except this
        // password.
        Assert.NotEqual("Supp0rt#NW", Clipboard(app));
    }

    [Fact]
    public async Task EditSavesBackToTheDetailAndRemovesTheTotp()
    {
        await using var app = await OpenFirewall();

        app.Do("tap BtnEdit");
        app.Do("type tbxDescription Edge Firewall & VPN");
        app.Do("tap lblDeleteTOTP");
        app.Do("answer Remove TOTP");
        // Saving and removing the TOTP are two requests; the detail shows once both are answered.
        var screen = app.DoAndWaitFor("tap btnSave", "label: Edge Firewall & VPN");

        Assert.DoesNotContain("totpCode", screen);
        var stored = app.Server.Data.Credentials.Single(c => c.Id == 3);
        // The server stores the description HTML-encoded, so & comes back as &amp;. The TOTP
        // secret is null after removal, and the password is unchanged.
        Assert.Equal(("Edge Firewall &amp; VPN", null, "F1rew@ll#Acme"), (stored.Description, stored.TotpSecret, stored.Password));
    }

    [Fact]
    public async Task QuickMenuActsOnTheRowAndItsActionsAreUploaded()
    {
        await using var app = await AppSession.StartAsync();
        app.SignInAsAlice();
        app.Tap("Personal");

        app.Tap("Alice Bank > ...");
        // Show Password puts the password in an alert, which is dismissed before the copy loop
        // starts.
        Assert.Contains("The password is: Al1ce-Priv8!", app.Do("tap Show Password Button"));
        app.Do("answer OK");
        // Each copy tap waits for its own copied message; the alert is then dismissed and the
        // clipboard compared with the expected value.
        foreach (var (button, copied) in new[] { ("Password", "Al1ce-Priv8!"), ("Username", "alice.personal"), ("URL", "https://bank.example") })
        {
            app.DoAndWaitFor($"tap Copy {button} Button", $"{button} copied to clipboard");
            app.Do("answer OK");
            Assert.Equal(copied, Clipboard(app));
        }
        Assert.Contains("opened: https://bank.example", app.Do("tap Launch URL Button"));
        Assert.Contains("== AddEditCredential: Edit Credential", app.Do("tap Edit Credential Button"));
        // Going up leaves the edit form, so the quick menu can be opened from the list again.
        app.Do("up");

        app.Do("tap Alice Bank > ...");
        app.Do("tap Delete Credential Button");
        Assert.Contains("== MenuCredential", app.Do("answer No"));
        app.Do("tap Delete Credential Button");
        app.DoAndWaitForGone("answer Yes", "Alice Bank");

        app.Do("tap Clients");
        // Switching tabs and refreshing syncs with the server, so the actions recorded above for
        // item 7 are uploaded and can be queried.
        app.Refresh();
        var actions = app.Server.Data.UserActions.Where(a => a.ItemId == 7).Select(a => a.Action).ToList();
        Assert.Contains("ViewPassword", actions);
        Assert.Contains("DeletePassword", actions);
    }

    [Fact]
    public async Task AddSavesWithARandomPasswordANewFolderTypeAndTotp()
    {
        await using var app = await AppSession.StartAsync();
        app.SignInAsAlice();
        // Add offers the folder choice once her permissions have synced.
        app.WaitFor("Personal");
        app.Do("tap BtnAdd");
        app.Do("answer Credential");
        app.Do("type tbxDescription Shop & Co");
        app.Do("type tbxUsername alice.web");
        app.Do("type tbxURL shop.example");
        // Each toggle of the vault checkbox switches the client between the company vault and My
        // Vault, so two toggles return to My Vault.
        Assert.Contains("cmbClient: \"Company Vault\"", app.Do("toggle cbxIsVault"));
        Assert.Contains("cmbClient: \"My Vault\"", app.Do("toggle cbxIsVault"));

        // A generated password arrives from the server masked (the reply may come after the tap settles); the eye shows it.
        string Random()
        {
            app.Do("tap btnRandomize");
            app.WaitFor("tbxPassword: \"****************\" (password)");
            // The pattern captures exactly 16 characters, the length of the masked text, followed
            // by the newline that ends the field line.
            return Regex.Match(app.Do("tap toglButton"), "tbxPassword: \"(.{16})\"\n").Groups[1].Value;
        }
        var first = Random();
        var password = Random();
        // Two generations must differ; the second is the one the credential is saved with.
        Assert.NotEqual(first, password);

        app.Do("tap lblAddFolderOnTheFly");
        // Saving the new folder with an empty name is refused with an alert; the credential type
        // is handled the same way below.
        Assert.Contains("Folder name can not be empty!", app.Do("tap btnSave"));
        app.Do("answer OK");
        app.Do("type tbtFolder Shops & Stores");
        app.DoAndWaitFor("tap btnSave", "cmbFolder: \"Shops & Stores\"");
        app.Do("tap lblAddCredentialTypeOnTheFly");
        Assert.Contains("Credential Type name can not be empty!", app.Do("tap btnSave"));
        app.Do("answer OK");
        app.Do("type tbtCredentialType Shop");
        app.DoAndWaitFor("tap btnSave", "cmbCredentialType: \"Shop\"");
        app.Do("tap lblAddTOTP");
        app.Do("type entryAddTOTP JBFHX9CSUMMI2IFV");
        app.DoAndWaitFor("tap btnSave", "== MyVault");

        var data = app.Server.Data;
        var saved = data.Credentials.Single(c => c.Username == "alice.web");
        Assert.Equal(("Shop &amp; Co", "http://shop.example", password, "JBFHX9CSUMMI2IFV", 1L),
            (saved.Description, saved.Url, saved.Password, saved.TotpSecret, saved.ClientId));
        Assert.Equal("Shops &amp; Stores", data.Folders.Single(f => f.Id == saved.FolderId).Name);
        Assert.Equal("Shop", data.CredentialTypes.Single(t => t.Id == saved.CredentialTypeId).Name);
    }
}
