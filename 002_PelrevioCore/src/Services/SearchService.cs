/*
 * Builds dropdown search results for a text. It matches credentials whose description or username
 * contains the text, and clients whose name contains it, all case-insensitively, with credentials
 * listed first and clients sorted by name.
 */
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Pelrevio.Core.Models.Legacy;

namespace Pelrevio.Core.Services
{
    public class SearchService
    {
        protected readonly IClientDataService _clientDataService;
        private readonly IDataService<Credential> _credentialDataService;
        private readonly IDataService<Folder> _folderDataService;

        public SearchService(IClientDataService clientDataService, IDataService<Credential> credentialDataService, IDataService<Folder> folderDataService)
        {
            _clientDataService = clientDataService;
            _credentialDataService = credentialDataService;
            _folderDataService = folderDataService;
        }

        public async Task<List<SearchModel>> GetNamesForDropdown(string searchText)
        {
            var credentialList = await _credentialDataService.FromClientAsync(0);
            // Credentials with a null description or username are skipped for that field rather
            // than throwing.
            credentialList = credentialList.Where(y => (y.Description != null && y.Description.Contains(searchText, StringComparison.OrdinalIgnoreCase)) || (y.Username != null && y.Username.Contains(searchText, StringComparison.OrdinalIgnoreCase))).ToList();

            var clientList = (await _clientDataService.AllAsync()).Where(x => x.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase)).OrderBy((x) => x.Name).ToList();
            List<SearchModel> result = new List<SearchModel>();

            // The displayed name is Credential_Name, which is not one of the searched fields, so a
            // matched credential can show a name that does not contain the search text.
            var credentials = credentialList
                .Select(x => new SearchModel() { Id = x.CredentialId, Name = x.Credential_Name, ObjectType = "Credential" });
            var clients = clientList
                .Select(x => new SearchModel() { Id = x.Id, Name = x.Name, ObjectType = "Client" });

            // Credentials keep the data service's order and come before clients. For example,
            // searching "ab" lists every matching credential first, then clients such as "Abbot"
            // before "Cabal".
            result.AddRange(credentials);
            result.AddRange(clients);

            return result;
        }
    }
}
