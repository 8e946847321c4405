/*
 * Extends the generic Credential data service with password retrieval: synchronous calls by
 * credential or by id, and an asynchronous call by credential.
 */
using System.Threading.Tasks;
using Pelrevio.Core.Models;

namespace Pelrevio.Core.Abstractions.DataService;

public interface ICredentialDataService : IDataService<Credential> {
	public string GetPasswordNonAsync(Credential credential);
	public string GetPasswordFromIdNonAsync(long id);
	Task<string> GetPasswordAsync(Credential credential);
}
