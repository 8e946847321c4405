/*
 * Legacy data store contract: initialize and sync data, reset, read a credential's password
 * synchronously, list template types and set the user from an Account.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelrevio.Core.Models;
using Pelrevio.Core.Models.Domain;

namespace Pelrevio.Core.Abstractions.Legacy;

public interface IDataStore
{
    Task InitializeData();
    Task SyncDatabaseAsync();
    void Reset();

    string GetPasswordNonAsync(Credential credential);
    List<TemplateType> GetTemplateTypes();
    void SetUser(Account userInfo);
}
