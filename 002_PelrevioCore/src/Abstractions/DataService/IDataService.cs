/*
 * Generic contract that the typed data services in this folder extend, with synchronous and
 * Task-returning reads of all rows, one row by id, or the rows of one client, plus writes, a
 * reset, an Action wrapper for writes and a cancellable sync from the API.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrevio.Core.Abstractions.DataService;

public interface IDataService<T>
{
    List<T> All();
    Task<List<T>> AllAsync();
    T Find(long id);
    Task<T> FindAsync(long id);
    List<T> FromClient(long clientId);
    Task<List<T>> FromClientAsync(long clientId);
    /// <summary>
    /// Add and Update return a nullable long, so callers must handle a null result; Delete reports
    /// a bool instead.
    /// </summary>
    Task<long?> Add(T obj);
    Task<long?> Update(T obj);
    Task<bool> Delete(T obj);
    Task Reset();
    Task WriteAsync(Action action);
    Task SyncFromApi(CancellationToken cancellationToken);
}
