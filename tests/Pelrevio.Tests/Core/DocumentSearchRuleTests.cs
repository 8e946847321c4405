/*
 * Checks how documents and folders are listed and queried, and how global search matches and
 * remembers items. The pure helpers, ApiHelper and DocumentBuilderFactory, are called directly.
 * The search tests build a SearchDataService over a Realm on search.realm, fill it through the
 * returned Realm, and read results back through the service or GlobalSearchViewModel. The last
 * test wraps the real service in SyncRuleTests.Fake so that one history read fails.
 */
using Pelrevio.App.ViewModel;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Pelrevio.Core.Services;
using Pelrevio.Core.Services.DataService;
using Pelrevio.Core.Services.DocumentFactory;
using Pelrevio.Core.Utilities;
using Realms;
using Xunit;

namespace Pelrevio.Tests.Core;

public class DocumentSearchRuleTests
{
    /// <summary>
    /// The template type handed to the folder list helper. The folder test expects the 30 given
    /// here to reach each listed document's TemplateTypeId.
    /// </summary>
    private static readonly TemplateType Articles = new(30, "Articles", "\uf15c", 3);

    /// <summary>
    /// The document, credential and client data services share one database and one logger. The
    /// Realm is returned so that a test can write rows that the search then reads.
    /// </summary>
    private static (SearchDataService search, Realm realm) NewSearch()
    {
        TestDevice.Install();
        var database = new RealmDatabaseService(Realm.GetInstance(new RealmConfiguration("search.realm")));
        var logger = new Logger();
        var search = new SearchDataService(database, null, new DocumentDataService(database, null, logger),
            new CredentialDataService(database, null, logger, null, null), new ClientDataService(database, null, logger), logger);
        return (search, (Realm)database.GetConnection());
    }

    [Fact]
    public void AFolderListHoldsTheTemplatesFoldersUnderTheParentThenItsDocuments()
    {
        // Only folders of type article are expected in the Articles lists. The file folder Shares
        // and the untyped folder Servers never appear.
        var folders = new List<Folder>
        {
            new() { Id = 101, Name = "Procedures", Type = "article" },
            new() { Id = 102, Name = "Onboarding", Type = "article", Parent_Id = 101 },
            new() { Id = 103, Name = "Shares", Type = "file" },
            new() { Id = 7, Name = "Servers" },
        };
        var documents = new List<APIDocument> { new() { Id = 201, Label = "Rotation", Folder_Id = 101 }, new() { Id = 203, Label = "Overview" } };

        // Parent 0 gives the top level: Procedures, which has no parent, and Overview, which has
        // no folder. Onboarding and Rotation sit under 101 and are left out.
        var root = ApiHelper.GetDocumentFolderList(folders, documents, Articles, 0);
        var procedures = ApiHelper.GetDocumentFolderList(folders, documents, Articles, 101);

        // Within each list, folders come before documents.
        Assert.Equal(new[] { "Procedures", "Overview" }, root.Select(x => x.Title));
        Assert.Equal(new[] { "Onboarding", "Rotation" }, procedures.Select(x => x.Title));
        // The second entry under 101 is the document Rotation, and it carries the template's 30.
        Assert.Equal(30, procedures[1].DocumentItem.TemplateTypeId);
    }

    [Fact]
    public void AFieldIsBuiltByItsValueType()
    {
        // The builder is chosen by the value type string; "asset" gets the linked item builder.
        Assert.IsType<StringDocumentBuilder>(DocumentBuilderFactory.GetDocumentBuilder("string"));
        Assert.IsType<HTMLDocumentBuilder>(DocumentBuilderFactory.GetDocumentBuilder("html"));
        Assert.IsType<LinkedItemDocumentBuilder>(DocumentBuilderFactory.GetDocumentBuilder("asset"));
    }

    [Fact]
    public void ADocumentOfATypeWithNoTemplateShowsNoIcon()
    {
        var (search, realm) = NewSearch();
        ServiceContainer.Register("documentDataService", new DocumentDataService(new RealmDatabaseService(realm), null, new Logger()));

        // A document whose type, spreadsheet, has no template gets a blank icon, the space
        // character.
        Assert.Equal(' ', new DocumentFolderView(new APIDocument { Id = 9, Type = "spreadsheet" }).TypeIcon);
    }

    [Fact]
    public void DocumentsAreAskedForTwentyAPageAndFoldersAllAtOnceWhenSaving()
    {
        // The document query carries a page size of 20, the page number 2 passed last, and the
        // type article.
        var query = ApiHelper.GetDocumentParameters(4, 30, 0, 2);

        Assert.Contains(new KeyValuePair<string, string>("resultsPerPage", "20"), query);
        Assert.Contains(new KeyValuePair<string, string>("pageNum", "2"), query);
        Assert.Contains(new KeyValuePair<string, string>("type", "article"), query);
        // The folder query sends parentFolderId by default. With true as the last argument, as
        // when saving, it leaves the parent out so that all folders come at once.
        Assert.Contains(new KeyValuePair<string, string>("parentFolderId", "101"), ApiHelper.GetDocumentFolderParameters(4, "article", 101));
        Assert.DoesNotContain(ApiHelper.GetDocumentFolderParameters(4, "article", 101, true), x => x.Key == "parentFolderId");
    }

    [Fact]
    public async Task EachKindIsMatchedOnItsOwnFields()
    {
        var (search, realm) = NewSearch();
        realm.Write(() =>
        {
            realm.Add(new Credential { Id = 1, Description = "Router", Username = "netops" });
            realm.Add(new Credential { Id = 2, Description = "Network Switch" });
            realm.Add(new APIDocument { Id = 1, Label = "Net Plan", TemplateTypeId = 30 });
            realm.Add(new APIDocument { Id = 3, Label = "Net LAN", TemplateTypeId = 10 });
            realm.Add(new Client { Id = 4, Name = "Acme", Email = "it@net.example" });
            realm.Add(new Client { Id = 5, Name = "Globex" });
        });

        // "NET" matches whatever its case. Credential 2 matches on "Network Switch", while
        // credential 1 is missed even though its Username is "netops". Document 1 with template 30
        // is found and document 3 with template 10 is not. Client 4 matches on its Email alone,
        // and Globex does not match.
        var found = await search.SearchAsync("NET");

        // Results are grouped by kind: credentials, then documents, then clients.
        Assert.Equal(new[] { "Credential 2", "APIDocument 1", "Client 4" }, found.Select(x => $"{x.GetType().Name} {x.Id}"));
    }

    [Fact]
    public async Task TheHistoryShowsTheLastFiveTermsAndItemsOnceEach()
    {
        var (search, realm) = NewSearch();
        var credential = new Credential { Id = 4, Description = "Mail Admin" };
        var client = new Client { Id = 4, Name = "Acme" };
        realm.Write(() => { realm.Add(credential); realm.Add(client); });

        // Four terms with no items are saved first. Together with the later terms, this pushes t1
        // and t2 out of the last five.
        foreach (var term in new[] { "t1", "t2", "t3", "t4" })
            await search.SaveSearchDataAsync(term, new List<ISearchable>());
        await search.SaveSearchDataAsync("mail", new List<ISearchable> { credential });
        await search.SaveSearchDataAsync("acme", new List<ISearchable> { client });
        await search.SaveSearchDataAsync("admin", new List<ISearchable> { credential });
        // MAIL repeats mail in another case. It moves that term to the front, where the history
        // shows it as "mail".
        await search.SaveSearchDataAsync("MAIL", new List<ISearchable> { credential });

        var viewModel = new GlobalSearchViewModel(search, new Logger());
        // Items come latest first and only once each. The credential, saved three times, appears
        // once and ahead of the client.
        var items = await viewModel.LoadSearchHistoryAsync(true);

        Assert.Equal(new[] { "mail", "admin", "acme", "t4", "t3" }, viewModel.SearchHistory.Select(x => x.SearchTerm));
        Assert.Equal(new[] { "Credential Mail Admin", "Client Acme" }, items.Select(x => $"{x.Type} {x.Name}"));
    }

    [Fact]
    public async Task AHistoryThatFailedToLoadIsLoadedAgain()
    {
        var (search, _) = NewSearch();
        await search.SaveSearchDataAsync("mail", new List<ISearchable> { new Credential { Id = 4, Description = "Mail Admin" } });
        var failures = 1;
        // The first GetSearchHistoryAsync call throws, because failures counts down from 1 to 0.
        // Every other call is passed through by reflection to the real service.
        var flaky = SyncRuleTests.Fake<ISearchDataService>((m, a) => m.Name == "GetSearchHistoryAsync" && failures-- > 0
            ? throw new InvalidOperationException("storage busy")
            : m.Invoke(search, a));
        var viewModel = new GlobalSearchViewModel(flaky, new Logger());

        // The failed load yields an empty list rather than an exception.
        Assert.Empty(await viewModel.LoadSearchHistoryAsync());
        // A forced reload reads the store again and now finds the saved term.
        await viewModel.LoadSearchHistoryAsync(true);
        Assert.Equal("mail", viewModel.SearchHistory.Single().SearchTerm);
    }
}
