/*
 * Tests the vault lists: which vaults each user sees under their permissions, and the Clients tab
 * with its search, refresh and client pages. It also checks that the tab is left out with no
 * clients and that Add works without a personal vault. Further tests cover folders, sort order,
 * credentials removed on the server, permissions changed across a reconnect, and branding after
 * sign-in. SignedInAsBob can edit the server data before signing in and waits for the no-access
 * message; Rows pulls the list rows from the screen text in order. Several tests poll with DoUntil
 * or a bounded loop because tabs and menus are rebuilt when background syncs land.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Pelrevio.Server;
using Xunit;

namespace Pelrevio.Tests.Jobs;

public class VaultTests
{
    /// <summary>
    /// seed runs before sign-in, so the first sync already sees the edited data.
    /// </summary>
    private static async Task<AppSession> SignedInAsBob(Action<BackendData> seed = null)
    {
        return await (await AppSession.StartAsync()).Through(app =>
        {
            if (seed != null)
                app.Server.Edit(seed);
            app.SignInAsBob();
            // Bob has no MyVaultAccess.
            app.WaitFor("You do not have access to this vault.", 30);
        });
    }

    /// <summary>The rows of the list on screen, in order.</summary>
    private static List<string> Rows(string screen) =>
        screen.Split('\n').Where(l => l.TrimStart().StartsWith("row: ")).Select(l => l.Trim()[5..]).ToList();

    [Fact]
    public async Task EachUserSeesTheVaultsTheirPermissionsAllow()
    {
        await using var app = await AppSession.StartAsync();
        app.SignInAsAlice();
        Assert.Equal(new[] { "Personal | ..." }, Rows(app.WaitFor("Personal")));
        // Alice may see documents, so her Company Vault tab is rebuilt as the document list once her data loads.
        app.DoUntil("tap Company Vault", "== ClientDocumentList");

        app.Do("tap Settings");
        app.Do("tap btnLogin");
        // The settings page's btnLogin starts sign-in again, and SignInAsBob then signs in the
        // second user.
        app.SignInAsBob();

        var myVault = app.WaitFor("You do not have access to this vault.");
        Assert.DoesNotContain("Personal", myVault);
        // The no-access message must come alone, without a network error.
        Assert.DoesNotContain("Network unavailable", myVault);
        // The Company Vault tab is rebuilt for Bob once his permissions load, so it is tapped until it shows his vault.
        var companyVault = app.DoUntil("tap Company Vault", "Billing Database");
        Assert.Equal(new[] { "Shared Accounts | ...", "sa | Billing Database | ..." }, Rows(companyVault));
        // Back on the vault he may not open, no Add or Search is offered.
        Assert.DoesNotContain("toolbar Btn", app.Do("tap My Vault"));
    }

    [Fact]
    public async Task AddOnTheClientsTabOpensTheFormWithoutAPersonalVault()
    {
        await using var app = await AppSession.StartAsync();
        // Client 1 is removed before sign-in, so there is no personal vault and Add on the Clients
        // tab must still open the form without a crash.
        app.Server.Edit(d => d.Clients.RemoveAll(c => c.Id == 1));
        app.SignInAsAlice();
        app.WaitFor("tab: Clients");
        app.Do("tap Clients");
        app.WaitFor("Acme Corporation");

        app.DoAndWaitFor("tap add.png", "== AddEditCredential");
        Assert.Empty(app.Phone.Crashes);
    }

    [Fact]
    public async Task TheClientsTabSearchesRefreshesAndOpensAClient()
    {
        await using var app = await SignedInAsBob();

        app.WaitFor("tab: Clients");
        app.Do("tap Clients");
        app.Do("tap search.png");
        // Filtering by "glo" leaves a single client row.
        Assert.Single(Rows(app.Do("type srbVault glo")));
        Assert.Contains("Globex Mail Admin", app.Do("tap Globex Industries"));
        app.Do("up");
        app.Server.Edit(d => d.Clients.Add(new ClientRecord { Id = 6, OrganizationId = 1, Name = "Initech", SortOrderId = 2 }));
        // Typing nothing clears the filter, so the added client can appear after the refresh.
        app.Do("type srbVault");
        Assert.Contains("Initech", app.Refresh());
    }

    [Fact]
    public async Task TheClientsTabIsLeftOutWhenThereAreNoClients()
    {
        // Clients with ids above 3 are removed before sign-in, and the tabs are checked only after
        // the company vault has synced.
        await using var app = await SignedInAsBob(d => d.Clients.RemoveAll(c => c.Id > 3));
        // Once the company vault has synced, the tabs are final.
        app.Do("tap Company Vault");
        app.WaitFor("Billing Database");

        Assert.DoesNotContain("tab: Clients", app.Do("show"));
    }

    [Fact]
    public async Task TheListShowsFoldersFirstGoesIntoThemAndBackAndSearchesEveryLevel()
    {
        await using var app = await SignedInAsBob();
        app.WaitFor("tab: Clients");
        app.Do("tap Clients");
        app.Do("tap Acme Corporation");

        // At each level folders come first, then credentials; the search started at the root finds
        // the firewall two folders down.
        Assert.Equal(new[] { "Network | ...", "administrator | Acme Domain Controller | ..." }, Rows(app.WaitFor("administrator")));
        Assert.Equal(new[] { "Firewalls | ...", "netadmin | Acme Core Switch | ..." }, Rows(app.Do("tap Network")));
        Assert.Equal(new[] { "fwadmin | Acme Edge Firewall | ..." }, Rows(app.Do("tap Firewalls")));
        app.Do("up");
        Assert.Contains("== Credentials: Acme Corporation", app.Do("up"));
        app.Do("tap BtnSearch");
        Assert.Equal(new[] { "fwadmin | Acme Edge Firewall | ..." }, Rows(app.Do("type srbPasswords edge")));
    }

    [Fact]
    public async Task TheSortOptionFromSettingsReordersTheList()
    {
        await using var app = await SignedInAsBob(d => d.Credentials.Add(new CredentialRecord
        {
            Id = 9, ClientId = 3, CredentialTypeId = 1, Username = "wifi", Password = "W1fi!", Description = "Access Points"
        }));

        app.Do("tap Company Vault");
        // Row 0 is the folder row, so index 1 is the first credential. Sorted by description,
        // Access Points comes before Billing Database; sorted by username, sa comes before wifi.
        Assert.Equal("wifi | Access Points | ...", Rows(app.WaitFor("wifi"))[1]);
        app.Do("tap Settings");
        app.Do("pick pickerCredentialSortOption Username");
        Assert.Equal("sa | Billing Database | ...", Rows(app.Do("tap Company Vault"))[1]);
    }

    [Fact]
    public async Task PullToRefreshDropsACredentialRemovedOnTheServer()
    {
        await using var app = await SignedInAsBob();
        app.Do("tap Company Vault");
        app.WaitFor("Billing Database");

        // Disabling the record on the server is enough for the refresh to drop it from the list.
        app.Server.Edit(d => d.Credentials.Single(c => c.Id == 6).Disabled = true);

        Assert.DoesNotContain("Billing Database", app.Refresh());
    }

    [Fact]
    public async Task AfterTheServerAndNetworkComeBackTheAddMenuFollowsTheNewPermissions()
    {
        await using var app = await SignedInAsBob();
        app.Do("tap Company Vault");
        app.WaitFor("Billing Database");

        // Bob may add credentials but not folders, so Add opens the credential form at once.
        Assert.Contains("== AddEditCredential", app.Do("tap BtnAdd"));
        app.Do("up");
        app.Do("net off");
        await app.RestartServerAsync();
        // The server restarts while the phone is offline, and permission 36 is given to user 2
        // before the network comes back.
        app.Server.Edit(d => d.Users.Single(u => u.Id == 2).PermissionIds.Add(36));
        app.Do("net on");

        // The sync that the reconnect starts takes a moment; until it lands, Add still opens the form.
        var screen = app.Do("tap BtnAdd");
        // Polls at most 30 times, leaving the opened form with up each time, until Add shows the
        // choice menu.
        for (var i = 0; i < 30 && !screen.Contains("buttons: [Credential]"); i++)
        {
            app.Do("up");
            app.Do("wait 1");
            screen = app.Do("tap BtnAdd");
        }
        Assert.Contains("buttons: [Credential] [Folder] [Cancel]", screen);
    }

    [Fact]
    public async Task BrandingColoursAndTheLogoComeAfterSignIn()
    {
        await using var app = await AppSession.StartAsync();
        app.SignInAsAlice();

        string Primary() => app.Phone.Invoke(() => ((Color)Application.Current.Resources["ColorPrimary"]).ToArgbHex());
        // Up to ten waits for the branding to apply after sign-in, then the colour is asserted.
        for (var i = 0; i < 10 && Primary() != "#1B4F72"; i++)
            app.Do("wait 1");
        Assert.Equal("#1B4F72", Primary());
        app.Do("tap Settings");
        app.Do("tap btnLogin");
        // After the branding loaded, the sign-in choice shows an image.
        Assert.Contains("image: (image)", app.WaitFor("== LoginChoiceDialog"));
    }
}
