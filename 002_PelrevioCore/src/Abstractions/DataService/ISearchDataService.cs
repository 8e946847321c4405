/*
 * Search contract over the SearchHistory data service: it runs a text search with optional type
 * filters, saves a term with its ISearchable results as history, reads that history and its
 * details back, and resolves names, template types and detailed objects of found items by id and
 * type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelrevio.Core.Models;

namespace Pelrevio.Core.Abstractions.DataService;

public interface ISearchDataService : IDataService<SearchHistory>
{
    /// <summary>
    /// filterTypes defaults to null, so SearchAsync(searchText) is a valid call.
    /// </summary>
    Task<List<ISearchable>> SearchAsync(string searchText, List<string> filterTypes = null);
    Task<List<SearchHistory>> SaveSearchDataAsync(string searchTerm, List<ISearchable> searchResults);
    Task<List<SearchHistory>> GetSearchHistoryAsync();
    /// <summary>
    /// Takes a list of (ObjectType, id) tuples and returns the names in a dictionary keyed by long
    /// id.
    /// </summary>
    Task<Dictionary<long, string>> GetNamesByTypeAndIdsAsync(List<(ObjectType type, long id)> items);
    Task<string> GetTemplateTypeForDocument(long id);
    Task<object> GetDetailedObjectAsync(long objectId, string type);
    Task<string> GetCredentialByIdAsync(long credentialId);
    Task<string> GetAPIDocumentByIdAsync(long documentID);
    Task<string> GetClientByIdAsync(long clientId);
    List<SearchHistoryDetail> AllSearchHistoryDetail();
}
