/*
 * Abstracts the database connection as an IDisposable that can be read or replaced, with a reset
 * and an asynchronous data deletion.
 */
using System;
using System.Threading.Tasks;

namespace Pelrevio.Core.Abstractions.DataService;

public interface IDatabase
{
    IDisposable GetConnection();
    void SetConnection(IDisposable database);
    void ResetDatabase();
    Task DeleteData();
}
