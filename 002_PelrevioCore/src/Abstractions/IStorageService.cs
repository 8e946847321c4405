/*
 * Generic async key-value storage that gets, saves and removes typed values by string key.
 */
using System.Threading.Tasks;

namespace Pelrevio.Core.Abstractions;

public interface IStorageService
{
    Task<T> GetAsync<T>(string key);
    Task SaveAsync<T>(string key, T obj);
    Task RemoveAsync(string key);
}
