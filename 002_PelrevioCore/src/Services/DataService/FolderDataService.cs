using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Realms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrevio.Core.Services.DataService;

/// <summary>
/// Keeps the credential folders. They share the Folder table with the document folders, which
/// carry a Type and belong to DocumentDataService; credential folders have no Type. A top-level
/// folder is stored with a null Parent_Id, a nested one with its parent folder's id.
/// </summary>
public class FolderDataService : BaseDataService, IDataService<Folder>
{
    private ILogger _logger;
    private CancellationToken _cancellationToken;

    public FolderDataService(IDatabase database, IApiService api, ILogger logger) : base(database, api, logger)
    {
        _logger = logger;
    }

    #region Load
    /// <summary>
    /// The credential folders of every client; document folders are left out.
    /// </summary>
    public List<Folder> All()
    {
        // Returns an empty list when the database is not a Realm instance.
        return (db as Realm)?.All<Folder>().ToList().Where(x => x.Type is null).ToList() ?? new List<Folder>();
    }

    public async Task<List<Folder>> AllAsync() => await Task.FromResult(All());

    public Folder Find(long id)
    {
        return (db as Realm)?.Find<Folder>(id);
    }

    public async Task<Folder> FindAsync(long id) => await Task.FromResult(Find(id));

    public List<Folder> FromClient(long clientId)
    {
        return All().Where(x => x.Client_Id == clientId).ToList();
    }

    public async Task<List<Folder>> FromClientAsync(long clientId) => await Task.FromResult(FromClient(clientId));
    #endregion

    #region Save
    /// <summary>
    /// Creates the folder on the server and stores it under the id the server returns. Null when
    /// the server did not save it.
    /// </summary>
    public async Task<long?> Add(Folder obj)
    {
        if (obj == null)
            return default;

        try
        {
            var result = await _api.SaveFolder(obj);

            if (result == null || !result.Success || result.Id < 1)
            {
                _logger.WriteLog($"Failed to save folder: {result?.Message}");
                return default;
            }

            obj.Id = result.Id;
            await Store(obj);

            return obj.Id;
        }
        catch (Exception ex)
        {
            _logger.WriteLog("Failed to save folder", ex);
        }

        return default;
    }

    /// <summary>
    /// Saves the edited folder on the server and then over the stored one. Null when the server
    /// did not save it.
    /// </summary>
    public async Task<long?> Update(Folder obj)
    {
        if (obj == null || obj.Id < 1)
            return default;

        try
        {
            var result = await _api.SaveFolder(obj);

            if (result == null || !result.Success)
            {
                _logger.WriteLog($"Failed to update folder: {result?.Message}");
                return default;
            }

            if (result.Id > 0)
                obj.Id = result.Id;

            await Store(obj);

            return obj.Id;
        }
        catch (Exception ex)
        {
            _logger.WriteLog("Failed to update folder", ex);
        }

        return default;
    }

    public async Task<bool> Delete(Folder obj)
    {
        throw new NotSupportedException();
    }

    public Task WriteAsync(Action action)
    {
        if (db is Realm realm)
            return realm.WriteAsync(action, _cancellationToken);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Upserts a saved folder with the client name taken from the stored client.
    /// </summary>
    private async Task Store(Folder obj)
    {
        if (db is not Realm conn)
            return;

        Normalize(obj);

        var client = conn.Find<Client>(obj.Client_Id);
        if (client != null)
            obj.Client_Name = client.Name;

        // Not tied to a sync's cancellation: the server has already saved it.
        await conn.WriteAsync(() =>
        {
            conn.Add(obj, update: true);
            conn.Refresh();
        });
    }

    /// <summary>
    /// A parent id of 0 means top level, which the lists read as a null Parent_Id; an empty Type
    /// is a credential folder.
    /// </summary>
    private static void Normalize(Folder folder)
    {
        if (folder.Parent_Id == 0)
            folder.Parent_Id = null;

        if (string.IsNullOrEmpty(folder.Type))
            folder.Type = null;
    }
    #endregion

    #region Sync
    /// <summary>
    /// Pulls the organization's folders and replaces the credential folders: the new ones are
    /// upserted and the stored ones the server no longer sends are removed. Document folders are
    /// not touched. Errors reach the caller, so a failed sync leaves the stored folders as they
    /// were.
    /// </summary>
    public async Task SyncFromApi(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;

        // The call is synchronous, so it runs on the thread pool to keep a calling UI thread free.
        var folderList = await Task.Run(() => _api.GetOrgFolders(), cancellationToken);

        // A missing list means nothing was fetched, which is not the same as no folders.
        if (folderList?.data?.folders == null)
            return;

        cancellationToken.ThrowIfCancellationRequested();

        var newFolders = folderList.data.folders.Where(x => x != null).ToList();

        foreach (var folder in newFolders)
        {
            Normalize(folder);
        }

        var newIds = new HashSet<long>(newFolders.Select(x => x.Id));

        var realmDB = GetRealmDB();
        // The models do not override Equals, so the removed folders are chosen by Id here.
        var removedFolders = realmDB.All<Folder>().ToList()
            .Where(x => x.Type is null && !newIds.Contains(x.Id)).ToList();

        await realmDB.WriteAsync(() =>
        {
            foreach (var folder in newFolders)
            {
                realmDB.Add(folder, update: true);
            }
        }, cancellationToken);

        RemoveDeletedItems(realmDB, removedFolders, newFolders);
    }
    #endregion

    #region Reset
    /// <summary>
    /// Removes the credential folders; the document folders are cleared by DocumentDataService.
    /// </summary>
    public async Task Reset()
    {
        var realmDB = GetRealmDB();
        await realmDB.WriteAsync(() =>
        {
            foreach (var folder in realmDB.All<Folder>().ToList().Where(x => x.Type is null))
            {
                realmDB.Remove(folder);
            }
        });
    }
    #endregion
}
