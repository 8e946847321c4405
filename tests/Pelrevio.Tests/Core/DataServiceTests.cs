/*
 * Exercises the data services over a local Realm file after TestDevice.Install. The tests cover
 * five rules: user actions are deduplicated and reset, autofill associations get running numbers,
 * the database encryption key lasts until a reset, the token refresh window is honoured, and
 * credential lists follow the chosen sort option. Every test calls TestDevice.Install, directly or
 * through NewDatabase, before it builds a service or opens a Realm.
 */
using Pelrevio.App.Services;
using Pelrevio.Core;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Helpers;
using Pelrevio.Core.Models;
using Pelrevio.Core.Models.Domain;
using Pelrevio.Core.Services;
using Pelrevio.Core.Services.DataService;
using Realms;
using Xunit;

namespace Pelrevio.Tests.Core;

public class DataServiceTests
{
    /// <summary>
    /// Opens a Realm on the file rules.realm and wraps it in RealmDatabaseService.
    /// TestDevice.Install runs first so that the Realm and the services built on it start on the
    /// installed test device.
    /// </summary>
    private static RealmDatabaseService NewDatabase()
    {
        TestDevice.Install();
        return new RealmDatabaseService(Realm.GetInstance(new RealmConfiguration("rules.realm")));
    }

    [Fact]
    public async Task UserActionsWithinTenSecondsOfTheSameActionAreStoredOnce()
    {
        var database = NewDatabase();
        // The service gets null and an ApiService made of nulls. This test therefore relies on
        // Add, All, Reset and SyncFromApi completing without a reachable server.
        var service = new UserActionDataService(database, null, new ApiService(null, null, null), new Logger());
        var at = DateTimeOffset.Now;

        // For the same item, type and action, the entry at t is stored, so Add returns an object.
        Assert.NotNull(await service.Add(new UserAction { ItemId = 5, ItemType = "Credential", Action = "View", ActionDate = at }));
        // An entry at t+10 s is turned away, so Add returns null.
        Assert.Null(await service.Add(new UserAction { ItemId = 5, ItemType = "Credential", Action = "View", ActionDate = at.AddSeconds(10) }));
        // An entry at t+11 s is stored again. The window therefore includes a gap of exactly ten
        // seconds.
        Assert.NotNull(await service.Add(new UserAction { ItemId = 5, ItemType = "Credential", Action = "View", ActionDate = at.AddSeconds(11) }));
        // A different action on the same item at the same moment counts as its own entry.
        Assert.NotNull(await service.Add(new UserAction { ItemId = 5, ItemType = "Credential", Action = "Edit", ActionDate = at }));
        // Three entries are stored: View at t, View at t+11 and Edit at t.
        Assert.Equal(3, service.All().Count);

        // Reset clears the actions, not the search history.
        var realm = (Realm)database.GetConnection();
        // A search history row is written straight into the same Realm. This shows that Reset
        // removes UserAction rows only.
        await realm.WriteAsync(() => realm.Add(new SearchHistory { Id = Guid.NewGuid(), SearchTerm = "acme" }));
        await service.Reset();
        Assert.Empty(service.All());
        Assert.Single(realm.All<SearchHistory>());

        // A cancelled sync does not cancel the actions stored after it.
        var sync = new CancellationTokenSource();
        await service.SyncFromApi(sync.Token);
        // The sync ran with this token before it was cancelled. The next Add is still expected to
        // store its entry after the cancel.
        sync.Cancel();
        Assert.NotNull(await service.Add(new UserAction { ItemId = 6, ItemType = "Credential", Action = "View", ActionDate = at }));
    }

    [Fact]
    public async Task AutofillAssociationsAreNumberedFromTheLastOne()
    {
        // Add returns the running number: 1 for the first association and 2 for the next.
        var service = new AutofillDataService(NewDatabase(), null, new Logger());

        Assert.Equal(1, await service.Add(new AutofillAssociation { Password_Id = 7, URL = "androidapp://com.acme" }));
        Assert.Equal(2, await service.Add(new AutofillAssociation { Password_Id = 8, URL = "androidapp://com.globex" }));
        // Find(7) returns the association whose Password_Id is 7. The numbers handed out were only
        // 1 and 2, so the lookup goes by Password_Id.
        Assert.Equal(7, service.Find(7).Password_Id);
        // Delete reports true, and one of the two associations is left.
        Assert.True(await service.Delete(service.Find(7)));
        Assert.Single(service.All());
    }

    [Fact]
    public void TheEncryptionKeyIsKeptUntilTheDatabaseIsReset()
    {
        TestDevice.Install();
        // The key is read after the first GetInstance and a write through it.
        var first = RealmDBFactory.GetInstance();
        first.Write(() => first.Add(new Client { Id = 1, Name = "Acme" }));
        var key = AppSettings.RealmDBEncryptionKey;

        // Decoded from Base64, the key is 64 bytes, which is the key length Realm uses for an
        // encrypted file.
        Assert.Equal(64, Convert.FromBase64String(key).Length);
        // A second GetInstance sees the client written through the first one and leaves the stored
        // key unchanged.
        Assert.NotNull(RealmDBFactory.GetInstance().Find<Client>(1));
        Assert.Equal(key, AppSettings.RealmDBEncryptionKey);

        // ResetDatabase replaces both the key and the data: afterwards the key differs and client
        // 1 is gone.
        RealmDBFactory.ResetDatabase();

        Assert.NotEqual(key, AppSettings.RealmDBEncryptionKey);
        Assert.Null(RealmDBFactory.GetInstance().Find<Client>(1));
    }

    [Fact]
    public async Task TheTokenNeedsARefreshInsideTheWindowOrWithoutAnExpiry()
    {
        TestDevice.Install();
        var stateService = new StateService(new SecureStorageService(), new BroadcasterService(new Logger()));
        var tokenService = new TokenService(stateService);
        await stateService.AddAccountAsync(new Account("alice", "pw", "key", Pelrevio.Core.Enums.Region.Local, AccountType.Pelrevio, false));

        // Right after the account is added, no expiry has been set, and a refresh is reported as
        // needed.
        Assert.True(tokenService.TokenNeedsRefresh());

        // The expiry is written in the sortable "s" format without an offset. At ten minutes out,
        // no refresh is needed.
        await tokenService.SetTokenExpirationTimeAsync(DateTime.UtcNow.AddMinutes(10).ToString("s"));
        Assert.False(tokenService.TokenNeedsRefresh());

        // At four minutes out, a refresh is needed with the default window, so that window lies
        // above 4 and at most 10 minutes.
        await tokenService.SetTokenExpirationTimeAsync(DateTime.UtcNow.AddMinutes(4).ToString("s"));
        Assert.True(tokenService.TokenNeedsRefresh());
        // With 3 passed, four minutes left is outside the window. This fits the argument being a
        // window in minutes.
        Assert.False(tokenService.TokenNeedsRefresh(3));
    }

    /// <summary>
    /// Each credential is blank in one field. Sorting by Username gives "a,b," and by Description
    /// gives "Alpha,Beta,", with the trailing empty part being the blank one placed last.
    /// Credential Type has no blanks and sorts as Email, Server, Website.
    /// </summary>
    [Theory]
    [InlineData("Username", "a,b,")]
    [InlineData("Description", "Alpha,Beta,")]
    [InlineData("Credential Type", "Email,Server,Website")]
    public void CredentialsAreSortedByTheChosenOptionWithBlanksLast(string option, string expected)
    {
        TestDevice.Install();
        // The sort reads its option from AppSettings, so the option is set before the call.
        AppSettings.CredentialSortOption = option;
        var credentials = new List<Credential>
        {
            new() { Username = "", Description = "Beta", Credential_Name = "Website" },
            new() { Username = "b", Description = "", Credential_Name = "Email" },
            new() { Username = "a", Description = "Alpha", Credential_Name = "Server" },
        };

        var sorted = CredentialsUtil.SortCredentialList(credentials);

        // Projects each sorted credential onto the field that was sorted on, so the joined string
        // shows the order for that field.
        var field = option switch { "Username" => (Func<Credential, string>)(c => c.Username), "Description" => c => c.Description, _ => c => c.Credential_Name };
        Assert.Equal(expected, string.Join(",", sorted.Select(field)));
    }
}
