/*
 * Extends the generic Client data service with a check for any clients, a load flag, and two vault
 * lookups that each return a single Client.
 */
using Pelrevio.Core.Models;

namespace Pelrevio.Core.Abstractions.DataService
{
    public interface IClientDataService : IDataService<Client>
    {
        bool HasClients();
        bool IsDBLoaded { get; }
        Client GetMyVault();
        Client GetCompanyVault();
    }
}
