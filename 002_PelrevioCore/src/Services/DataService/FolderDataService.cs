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
public class FolderDataService : BaseDataService<Folder>
{
    public FolderDataService(IDatabase database, IApiService api, ILogger logger) : base(database, api, logger)
    {
    }

    #region Load
    /// <summary>
    /// The credential folders of every client; document folders are left out.
    /// </summary>
    public override List<Folder> All()
    {
        return base.All().Where(x => x.Type is null).ToList();
    }

    public override List<Folder> FromClient(long clientId)
    {
        return All().Where(x => x.Client_Id == clientId).ToList();
    }
    #endregion

    #region Save
    /// <summary>
    /// Creates the folder on the server and stores it under the id the server returns. Null when
    /// the server did not save it.
    /// </summary>
    public override async Task<long?> Add(Folder obj)
    {
        if (obj == null)
            return default;

        return await SaveAsync(() => _api.SaveFolder(obj), true, id => Store(obj, id), "folder");
    }

    /// <summary>
    /// Saves the edited folder on the server and then over the stored one. Null when the server
    /// did not save it.
    /// </summary>
    public override async Task<long?> Update(Folder obj)
    {
        if (obj == null || obj.Id < 1)
            return default;

        return await SaveAsync(() => _api.SaveFolder(obj), false, id => Store(obj, id), "folder");
    }

    /// <summary>
    /// Upserts a saved folder with the client name taken from the stored client.
    /// </summary>
    private async Task<long> Store(Folder obj, long id)
    {
        if (id > 0)
            obj.Id = id;

        Normalize(obj);

        var client = (db as Realm)?.Find<Client>(obj.Client_Id);
        if (client != null)
            obj.Client_Name = client.Name;

        await StoreAsync(obj);

        return obj.Id;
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
    public override async Task SyncFromApi(CancellationToken cancellationToken)
    {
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

        await ReplaceStoredAsync(newFolders, x => x.Id, cancellationToken, x => x.Type is null);
    }
    #endregion

    #region Reset
    /// <summary>
    /// Removes the credential folders; the document folders are cleared by DocumentDataService.
    /// </summary>
    public override async Task Reset()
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
