/*
 * Searches credentials, documents and clients by case-insensitive substring and records each
 * search term, with the objects it found, as history in a Realm database. SearchAsync builds one
 * mixed ISearchable list, optionally narrowed by type names. SaveSearchDataAsync takes such a
 * list, reuses the history entry whose term matches ignoring case or creates a new one, and
 * rewrites its details inside a single write. The name and detail lookups turn stored object ids
 * back into display text or objects through the three injected data services. The token handed to
 * SyncFromApi is kept and passed to later WriteAsync calls.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using Realms;
using Pelrevio.Core.Models;
using Pelrevio.Core.Services.DataService;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Abstractions;

public class SearchDataService : BaseDataService, ISearchDataService
{
    IDocumentDataService _documentDataService;
    IDataService<Credential> _credentialDataService;
    IClientDataService _clientDataService;
    /// <summary>
    /// Set only by SyncFromApi and passed to Realm in WriteAsync; until then it is the default
    /// token, which never cancels.
    /// </summary>
    private CancellationToken _cancellationToken;

    ILogger _logger;

    public SearchDataService(IDatabase database, IApiService api, IDocumentDataService documentDataService, IDataService<Credential> credentialDataService, IClientDataService clientDataService, ILogger logger) : base(database, api,logger)
    {
        this._documentDataService= documentDataService;
        this._credentialDataService= credentialDataService;
        this._clientDataService = clientDataService;
        this._logger = logger;
    }
    /// <summary>
    /// Perform Search with Filter
    /// </summary>
    /// <param name="searchText"></param> - Search String
    /// <param name="filterTypes"></param> - Types of Object
    /// <returns></returns>
    public async Task<List<ISearchable>> SearchAsync(string searchText, List<string> filterTypes = null)
    {
        // Results accumulate in the order credentials, documents, clients; if a later query
        // throws, the groups already added are still returned.
        var results = new List<ISearchable>();

        try
        {
            // A null filter searches all three types; otherwise only types whose exact,
            // case-sensitive name is in the list are searched, so an empty list returns nothing.
            if (filterTypes == null || filterTypes.Contains("Credential"))
            {
                // Both sides are lowered before the substring test, e.g. "bank" matches "My Bank
                // Login"; a null searchText throws here and the catch below returns the empty
                // list.
                var credentials = _credentialDataService.All().Where(c => c.Description != null && c.Description.ToLower().Contains(searchText.ToLower())).ToList();
              
                results.AddRange(credentials);
            }

            if (filterTypes == null || filterTypes.Contains("APIDocument"))
            {
                // Besides the label match, only documents whose TemplateTypeId is 1 or 30 are
                // included.
                var documents = _documentDataService.All().Where(d => d.Label != null && d.Label.ToLower().Contains(searchText.ToLower()) && (d.TemplateTypeId == 1 || d.TemplateTypeId == 30)).ToList();
               
                results.AddRange(documents);
            }

            if (filterTypes == null || filterTypes.Contains("Client"))
            {
                // A client matches if either its name or its email contains the text; null fields
                // are skipped rather than failing.
                var clients = _clientDataService.All().Where(c => (c.Name != null && c.Name.ToLower().Contains(searchText.ToLower())) || (c.Email != null && c.Email.ToLower().Contains(searchText.ToLower()))).ToList();
              
                results.AddRange(clients);
            }
        }
        catch (Exception ex)
        {
            // The error is logged, not rethrown, so the caller receives whatever was collected
            // before the failure.
            _logger.Error($"Error while Searching {ex}");
        }
        

        return results;
    }
    /// <summary>
    /// Save Search Data in SearchHistory and SearchHistoryDetail
    /// Save or update SearchHistory
    /// </summary>
    /// <param name="searchTerm"></param>
    /// <param name="searchResults"></param>
    /// <returns></returns>
    public async Task<List<SearchHistory>> SaveSearchDataAsync(string searchTerm, List<ISearchable> searchResults)
    {
        try
        {

            var realmDB = GetRealmDB();
            // Because the comparison ignores case, "Bank" and "bank" share one entry, and the
            // stored SearchTerm keeps the spelling of its first search.
            var history = await GetSearchHistoryAsync();
            var searchHistory =  history.Where(x => x.SearchTerm.ToLower() == searchTerm.ToLower()).FirstOrDefault();
            // Both branches run in one write transaction; an unknown result type throws from the
            // switch, ends the write, and the catch below returns null.
            await realmDB.WriteAsync(() =>
            {
                if (searchHistory != null)
                {
                    // Update existing record
                    searchHistory.Details.Clear(); // Clear previous details

                    // Each result becomes a new detail with a fresh Guid; its Type is picked from
                    // the object's runtime class.
                    foreach (var result in searchResults)
                    {
                        var detail = new SearchHistoryDetail
                        {
                            Id = Guid.NewGuid(),
                            ObjectId = result.Id,
                            Type = result switch
                            {
                                Credential => ObjectType.Credential,
                                Client => ObjectType.Client,
                                APIDocument => ObjectType.APIDocument,
                                _ => throw new InvalidOperationException("Unknown object type")
                            },
                            SearchDetailDate = DateTimeOffset.Now,
                        };
                        searchHistory.Details.Add(detail);
                    }
                    // Refreshing the date lets a reused entry record when the term was last
                    // searched.
                    searchHistory.SearchDate = DateTimeOffset.Now;
                }
                else
                {
                    // Create new record
                    searchHistory = new SearchHistory
                    {
                        Id = Guid.NewGuid(),
                        SearchTerm = searchTerm,
                        SearchDate = DateTimeOffset.Now,
                        IsFavorite = false,
                    };

                    foreach (var result in searchResults)
                    {
                        var detail = new SearchHistoryDetail
                        {
                            Id = Guid.NewGuid(),
                            ObjectId = result.Id,
                            Type = result switch
                            {
                                Credential => ObjectType.Credential,
                                Client => ObjectType.Client,
                                APIDocument => ObjectType.APIDocument,
                                _ => throw new InvalidOperationException("Unknown object type")
                            },
                            SearchDetailDate = DateTimeOffset.Now

                        };
                        // Only for a new term: the first earlier detail for the same object is deleted,
                        // whichever history owns it, before the new detail is added.
                        var previousDetail = realmDB.All<SearchHistoryDetail>().Where(x => x.ObjectId == detail.ObjectId && x.TypeInt == detail.TypeInt).FirstOrDefault();

                        if(previousDetail != null)
                            realmDB.Remove(previousDetail);

                        searchHistory.Details.Add(detail);
                    }
                }

                // With update: true the call also accepts an entry that is already stored, so this
                // one line serves both branches.
                realmDB.Add(searchHistory, update: true);
            });

            // Returns every stored history entry, not only the one just saved.
            return realmDB.All<SearchHistory>().ToList();
        }
        catch (Exception ex)
        {
            _logger.Error($"Error while Saving Search Data {ex}");
            return null;
        }

    }
    /// <summary>
    /// Get get Search History
    /// </summary>
    /// <returns></returns>
    public async Task<List<SearchHistory>> GetSearchHistoryAsync()
    {
        var realmDB = GetRealmDB();
        // The query runs synchronously; Task.FromResult only wraps the materialized list.
        return await Task.FromResult(realmDB.All<SearchHistory>().ToList());
    }
    /// <summary>
    ///Get Object Name
    /// </summary>
    /// <param name="items"></param>
    /// <returns></returns>
    public async Task<Dictionary<long, string>> GetNamesByTypeAndIdsAsync(List<(ObjectType type, long id)> items)
    {
        // Keyed by id alone, so items of different types with the same id collide: for credential
        // 5 then client 5, only the client's name remains.
        var names = new Dictionary<long, string>();

        foreach (var item in items)
        {
            // Each lookup is awaited in turn; an enum value not listed maps to "Unknown".
            string name = item.type switch
            {
                ObjectType.Credential => await GetCredentialByIdAsync(item.id),
                ObjectType.APIDocument => await GetAPIDocumentByIdAsync(item.id),
                ObjectType.Client => await GetClientByIdAsync(item.id),
                _ => "Unknown"
            };
            names[item.id] = name;
        }

        return names;
    }
    /// <summary>
    ///Get Object Name - Credential
    /// </summary>
    /// <param name="credentialId"></param>
    /// <returns></returns>    
    public async Task<string> GetCredentialByIdAsync(long credentialId)
    {
        var credential = _credentialDataService.Find(credentialId);
        // A missing credential or one without a description yields "Unknown".
        return await Task.FromResult(credential?.Description ?? "Unknown");
    }

    /// <summary>
    /// Get Object Name - Document
    /// </summary>
    /// <param name="documentID"></param>
    /// <returns></returns>
    public async Task<string> GetAPIDocumentByIdAsync(long documentID)
    {
        var document = _documentDataService.Find(documentID);
        return await Task.FromResult(document?.Label ?? "Unknown");
    }
    /// <summary>
    /// Get Object Name - Client
    /// </summary>
    /// <param name="clientId"></param>
    /// <returns></returns>
    public async Task<string> GetClientByIdAsync(long clientId)
    {
        var client = _clientDataService.Find(clientId);
        return await Task.FromResult(client?.Name ?? "Unknown");
    }
    /// <summary>
    /// Get APIDocument TemplateType
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<string> GetTemplateTypeForDocument(long id)
    {
        var doc = _documentDataService.Find(id);
        // Two lookups: the document, then the template type whose Id equals its TemplateTypeId; if
        // either is missing, the result is "Unknown".
        var templateTypeName = doc == null ? "Unknown" : _documentDataService.GetTemplateTypes().Find(x => x.Id == doc.TemplateTypeId)?.Name ?? "Unknown";
        return await Task.FromResult(templateTypeName);
    }
    /// <summary>
    /// Get object deatil
    /// </summary>
    /// <param name="objectId"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    public async Task<object> GetDetailedObjectAsync(long objectId, string type)
    {
        // These type strings are matched case-sensitively and differ from SearchAsync's filter
        // names: documents are reached through "Asset" or "Articles", not "APIDocument"; any other
        // string returns null.
        switch (type)
        {
            case "Credential":
                return await _credentialDataService.FindAsync(objectId);
            case "Client":
                return await _clientDataService.FindAsync(objectId);
            case "Asset":
            case "Articles":
                return await _documentDataService.FindAsync(objectId);
            default:
                return null;
        }
    }

    public async Task Reset()
    {
        var realmDB = GetRealmDB();
        // Clearing both collections in one transaction removes the history entries and their
        // details together.
        await realmDB.WriteAsync(() =>
        {
            realmDB.RemoveAll<SearchHistory>();
            realmDB.RemoveAll<SearchHistoryDetail>();
        });
    }
    /// <summary>
    /// If db is not a Realm, an empty list is returned rather than null.
    /// </summary>
    public List<SearchHistory> All()
    {
        return (db as Realm)?.All<SearchHistory>().ToList() ?? new List<SearchHistory>();
    }
    public List<SearchHistoryDetail> AllSearchHistoryDetail()
    {
        return (db as Realm)?.All<SearchHistoryDetail>().ToList() ?? new List<SearchHistoryDetail>();
    }
    /// <summary>
    /// Wraps the synchronous All in a completed task.
    /// </summary>
    public async Task<List<SearchHistory>> AllAsync()
    {
        return await Task.FromResult(All());
    }

    public SearchHistory Find(long id)
    {
        throw new NotImplementedException();
    }

    public async Task<SearchHistory> FindAsync(long id)
    {
        throw new NotImplementedException();
    }

    public List<SearchHistory> FromClient(long clientId)
    {
        throw new NotImplementedException();
    }

    public Task<List<SearchHistory>> FromClientAsync(long clientId)
    {
        throw new NotImplementedException();
    }

    public async Task<long?> Update(SearchHistory obj)
    {
        throw new NotImplementedException();
    }

    public async Task<bool> Delete(SearchHistory obj)
    {
        throw new NotImplementedException();
    }

    public async Task<long?> Add(SearchHistory obj)
    {
        throw new NotImplementedException();
    }

    public Task WriteAsync(Action action)
    {
        // When db is not a Realm, the action is not run and an already completed task is returned.
        if (db is Realm realm)
            return realm.WriteAsync(action, _cancellationToken);

        return Task.CompletedTask;
    }

    public async Task SyncFromApi(CancellationToken cancellationToken)
    {
        // Only stores the token, which later WriteAsync calls pass to Realm; nothing is fetched
        // here.
        _cancellationToken = cancellationToken;
    }
}
