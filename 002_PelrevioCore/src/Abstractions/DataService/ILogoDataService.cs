/*
 * Extends the generic Logo data service with downloads by URL, in async and sync forms, each
 * returning a long.
 */
using Pelrevio.Core.Models.Legacy;
using System.Threading.Tasks;

namespace Pelrevio.Core.Abstractions.DataService;

public interface ILogoDataService : IDataService<Logo>
{
	Task<long> DownloadLogoAsync(string url);
	long DownloadLogo(string url);
}
