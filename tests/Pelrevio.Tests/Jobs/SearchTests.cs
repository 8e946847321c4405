/*
 * Tests global search over credentials, clients and documents, and its recent items and recent
 * terms. OpenSearch signs in and polls the device's document store until a known document is
 * present, because search reads documents locally and they sync last. Search types a term, submits
 * it and returns the resulting screen.
 */
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Utilities;
using Xunit;

namespace Pelrevio.Tests.Jobs;

public class SearchTests
{
    /// <summary>Signed in as Alice with everything synced, on the Search tab.</summary>
    private static async Task<AppSession> OpenSearch()
    {
        return await (await AppSession.StartAsync()).Through(app =>
        {
            app.SignInAsAlice();
            app.WaitFor("tab: Clients", 30);
            // The documents sync last, in the background, and the search reads them from the device.
            var documents = ServiceContainer.Resolve<IDocumentDataService>("documentDataService");
            // Polls at most 30 times, waiting one each time and reading the store through
            // Phone.Invoke; if the document never arrives, the loop still ends and the later
            // assertions fail.
            for (var i = 0; i < 30 && !app.Phone.Invoke(() => documents.All().Any(d => d.Label == "Network Overview")); i++)
                app.Do("wait 1");
            app.Do("tap Search");
        });
    }

    private static string Search(AppSession app, string term)
    {
        app.Do($"type searchBar {term}");
        return app.Do("submit searchBar");
    }

    [Fact]
    public async Task ASearchFindsCredentialsClientsAndDocuments()
    {
        await using var app = await OpenSearch();

        var globex = Search(app, "Globex");
        Assert.Contains("== GlobalSearchFilter: Globex", globex);
        Assert.Contains("Globex Mail Admin | Credential", globex);
        Assert.Contains("Globex Industries | Client", globex);
        // Going up returns from the results to the search page before the next term is searched.
        app.Do("up");
        Assert.Contains("Network Overview | Articles", Search(app, "network"));
        Assert.Contains("== DocumentDetail: Network Overview", app.Do("tap Network Overview"));
    }

    [Fact]
    public async Task ASearchForNothingSaysNoResults()
    {
        await using var app = await OpenSearch();

        Assert.Contains("-- alert: No Results --", Search(app, "zzz"));
    }

    [Fact]
    public async Task ARecentItemOpensAndARecentTermFillsTheSearchBar()
    {
        await using var app = await OpenSearch();
        Search(app, "Globex");
        app.Do("up");

        // Tapping a recent term only fills the search bar, while tapping a recent item opens it.
        Assert.Contains("search searchBar: \"Globex\"", app.Do("tap Globex"));
        Assert.Contains("== ClientDocumentList: Globex Industries", app.Do("tap Globex Industries"));
    }

    [Fact]
    public async Task ARecentItemRemovedOnTheServerSaysItIsGone()
    {
        await using var app = await OpenSearch();
        Search(app, "Billing");
        app.Do("up");

        // The credential is removed on the server and the Clients-tab refresh syncs that, so the
        // recent item now points at a record the app no longer has.
        app.Server.Edit(d => d.Credentials.RemoveAll(c => c.Description == "Billing Database"));
        app.Do("tap Clients");
        app.Refresh();
        app.Do("tap Search");

        Assert.Contains("-- alert: Item Deleted --", app.Do("tap Billing Database"));
    }
}
