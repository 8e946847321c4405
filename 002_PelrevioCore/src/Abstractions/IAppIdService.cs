/*
 * Supplies an app id string asynchronously through a single method.
 */
using System.Threading.Tasks;

namespace Pelrevio.Core.Abstractions;

public interface IAppIdService
{
    Task<string> GetAppIdAsync();
}
