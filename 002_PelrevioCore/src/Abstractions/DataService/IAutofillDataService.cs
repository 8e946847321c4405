/*
 * Extends the generic data service for AutofillAssociation records with a lookup that takes both
 * an id and a URL.
 */
using System.Threading.Tasks;
using Pelrevio.Core.Models;

namespace Pelrevio.Core.Abstractions.DataService;

public interface IAutofillDataService : IDataService<AutofillAssociation>
{
    Task<AutofillAssociation> FindAsync(long id, string url);
}
