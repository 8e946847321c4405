/*
 * Tests the document side of the app: category lists for a client and the company vault, folders,
 * pull-to-refresh, paging, document detail fields, documents the user may not open, and documents
 * brought in by a full sync. OpenAcmeCategory signs in and opens one category of a client. Some
 * tests add a DocumentRecord on the server through Server.Edit and then check that a refresh or a
 * sync shows it. Count counts how often a text occurs on the screen, which catches rows appended
 * twice by paging.
 */
using Pelrevio.Server;
using Xunit;

namespace Pelrevio.Tests.Jobs;

public class DocumentTests
{
    /// <summary>Signed in as Alice (who may view documents), on one of Acme's document categories.</summary>
    private static async Task<AppSession> OpenAcmeCategory(string category)
    {
        return await (await AppSession.StartAsync()).Through(app =>
        {
            app.SignInAsAlice();
            // The Clients tab only appears once sign-in data has synced, hence the longer wait of
            // 30.
            app.WaitFor("tab: Clients", 30);
            app.Do("tap Clients");
            app.Do("tap Acme Corporation");
            app.Do($"tap {category}");
        });
    }

    /// <summary>
    /// Splitting yields one more piece than there are matches; for example "a x b x" split on "x"
    /// gives three pieces, so Count returns 2.
    /// </summary>
    private static int Count(string screen, string text) => screen.Split(text).Length - 1;

    [Fact]
    public async Task AClientAndTheCompanyVaultOpenTheirCategories()
    {
        await using var app = await AppSession.StartAsync();
        app.SignInAsAlice();
        app.WaitFor("tab: Clients", 30);

        // DoUntil repeats the tap because the tab is rebuilt as the document list once the data
        // loads.
        app.DoUntil("tap Company Vault", "== ClientDocumentList: Company Vault");
        app.Do("tap Clients");
        Assert.Contains("Articles", app.Do("tap Acme Corporation"));
        Assert.Contains("== Credentials: Acme Corporation", app.Do("tap Passwords"));
    }

    [Fact]
    public async Task ACategoryListsFoldersFirstAndOpensThemAndBack()
    {
        await using var app = await OpenAcmeCategory("Articles");

        var root = app.WaitFor("Network Overview");
        // Folders are listed before documents, and a document inside a folder does not appear at
        // the root.
        Assert.True(root.IndexOf("Procedures") < root.IndexOf("Network Overview"));
        Assert.DoesNotContain("Password Rotation", root);
        var folder = app.Do("tap Procedures");
        Assert.True(folder.IndexOf("Onboarding") < folder.IndexOf("Password Rotation"));
        Assert.Contains("New Starter Checklist", app.Do("tap Onboarding"));
        Assert.Contains("== Documents: Procedures", app.Do("up"));
    }

    [Fact]
    public async Task PullToRefreshBringsANewDocument()
    {
        await using var app = await OpenAcmeCategory("Articles");
        app.WaitFor("Network Overview");

        // The new article belongs to client 4, the client whose Articles list is open, so only a
        // refresh can bring it in.
        app.Server.Edit(d => d.Documents.Add(new DocumentRecord { Id = 206, ClientId = 4, Type = "article", Label = "Disaster Recovery" }));

        Assert.Contains("Disaster Recovery", app.Refresh());
    }

    [Fact]
    public async Task TheNextPageComesWhenTheLastRowAppears()
    {
        await using var app = await OpenAcmeCategory("Asset");

        var first = app.WaitFor("Workstation 19");
        // The first page ends at Workstation 19. One scroll loads the next page exactly once, and
        // a second scroll must not append it again.
        Assert.DoesNotContain("Workstation 20", first);
        var both = app.Do("scroll");
        Assert.Equal(1, Count(both, "Workstation 20"));
        Assert.Equal(1, Count(both, "Workstation 21"));
        Assert.Equal(1, Count(app.Do("scroll"), "Workstation 21"));
        // A refresh shows the first page again, and the next page comes again.
        Assert.DoesNotContain("Workstation 21", app.Refresh());
        Assert.Equal(1, Count(app.Do("scroll"), "Workstation 21"));
    }

    [Fact]
    public async Task ADocumentShowsItsStringHtmlAndLinkedFields()
    {
        await using var app = await OpenAcmeCategory("Asset");

        var detail = app.Tap("Domain Controller");

        Assert.Contains("== DocumentDetail: Domain Controller", detail);
        Assert.Contains("label: SN-4471-DC", detail);
        Assert.Contains("text: Warranty until", detail);
        Assert.Contains("label: Network Overview", detail);
    }

    [Fact]
    public async Task AnInaccessibleDocumentOpensNothing()
    {
        await using var app = await OpenAcmeCategory("Articles");

        // Tapping a document the user may not open leaves the category list on screen, so the
        // returned screen still starts with its header.
        Assert.StartsWith("== Documents: Articles", app.Tap("Restricted Runbook"));
    }

    [Fact]
    public async Task AFullSyncAlsoSyncsTheDocuments()
    {
        await using var app = await AppSession.StartAsync();
        app.SignInAsAlice();
        app.WaitFor("tab: Clients", 30);
        app.Do("tap Clients");

        // The document is added while no client is open, so it can only arrive through the full
        // sync that Refresh starts on the Clients tab.
        app.Server.Edit(d => d.Documents.Add(new DocumentRecord { Id = 206, ClientId = 4, Type = "article", Label = "Disaster Recovery" }));
        app.Refresh();
        app.Do("tap Acme Corporation");

        Assert.Contains("Disaster Recovery", app.Do("tap Articles"));
    }
}
