/*
 * Wraps a single Realm instance behind IDatabase. The instance is supplied by the constructor or
 * SetConnection, and ResetDatabase replaces it with a new one from RealmDBFactory.
 */
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Helpers;
using Realms;

namespace Pelrevio.Core.Services
{

    public class RealmDatabaseService : IDatabase
    {
        private Realm? _database;

        public RealmDatabaseService()
        {
        }
        public RealmDatabaseService(IDisposable database)
        {
            // Any argument that is not a Realm leaves the field null, after which ResetDatabase
            // and DeleteData throw InvalidOperationException.
            _database = database as Realm;
        }

        public IDisposable? GetConnection()
        {
            return _database;
        }

        public void SetConnection(IDisposable database)
        {
            _database = database as Realm;
        }

        // Can only be called from the main thread.
        public void ResetDatabase()
        {
            if (_database == null)
            {
                throw new InvalidOperationException("Database is not set.");
            }

            // The current instance is disposed before the factory resets. The field is then
            // pointed at the factory's new instance, so later calls use that one.
            _database.Dispose();
            RealmDBFactory.ResetDatabase();
            SetConnection(RealmDBFactory.GetInstance());
        }
        //Will delete only data, keep the schema intact.
        public async Task DeleteData()
        {
            if (_database == null)
            {
                throw new InvalidOperationException("Database is not set.");
            }
            await _database.WriteAsync(() =>
            {
                _database.RemoveAll();
            });
        }
    }
}
