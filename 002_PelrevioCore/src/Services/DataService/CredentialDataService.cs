using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Models;
using Realms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrevio.Core.Services.DataService;

/// <summary>
/// Keeps the credentials of every client the user can reach. Passwords are never kept locally:
/// each one is fetched from the server when asked for, and each view, add, edit and disable is
/// recorded as a UserAction for the next upload.
/// </summary>
public class CredentialDataService : BaseDataService<Credential>, ICredentialDataService
{
    private IEnvironmentService _environmentService;
    private IDataService<UserAction> _userActionDataService;

    public CredentialDataService(
        IDatabase database,
        IApiService api,
        ILogger logger,
        IEnvironmentService environmentService,
        IDataService<UserAction> userActionDataService)
        : base(database, api, logger)
    {
        _environmentService = environmentService;
        _userActionDataService = userActionDataService;
    }

    #region Load
    /// <summary>
    /// Client id 0 stands for no particular client and returns the credentials of every client.
    /// </summary>
    public override List<Credential> FromClient(long clientId)
    {
        if (clientId == 0)
            return All();

        return All().Where(x => x.Client_Id == clientId).ToList();
    }
    #endregion

    #region Passwords
    /// <summary>
    /// Asks the server for the password and records the view. Null when it could not be fetched.
    /// </summary>
    public async Task<string> GetPasswordAsync(Credential credential)
    {
        if (credential == null)
            return null;

        try
        {
            var id = credential.Id;
            var password = await _api.GetPassword(credential);

            if (password != null)
                await AddUserAction(id, UserActionType.ViewPassword);

            return password;
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Failed to get password", ex);
        }

        return null;
    }

    public string GetPasswordNonAsync(Credential credential)
    {
        if (credential == null)
            return null;

        return GetPasswordFromIdNonAsync(credential.Id);
    }

    /// <summary>
    /// Synchronous twin of GetPasswordAsync. The view is recorded without waiting for the write.
    /// </summary>
    public string GetPasswordFromIdNonAsync(long id)
    {
        try
        {
            var password = _api.GetPasswordFromIdNonAsync(id);

            if (password != null)
                _ = AddUserAction(id, UserActionType.ViewPassword);

            return password;
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Failed to get password", ex);
        }

        return null;
    }
    #endregion

    #region Save
    /// <summary>
    /// Creates the credential on the server and stores it under the id the server returns. Null
    /// when the server did not save it.
    /// </summary>
    public override async Task<long?> Add(Credential obj)
    {
        if (obj == null)
            return default;

        return await SaveAsync(() => _api.SavePassword(obj), true, id => Store(obj, id, UserActionType.AddPassword), "credential");
    }

    /// <summary>
    /// Saves the edited credential on the server and then over the stored one. Null when the
    /// server did not save it.
    /// </summary>
    public override async Task<long?> Update(Credential obj)
    {
        if (obj == null || obj.Id < 1)
            return default;

        return await SaveAsync(() => _api.SavePassword(obj), false, id => Store(obj, id, UserActionType.EditPassword), "credential");
    }

    /// <summary>
    /// Disables the credential on the server and, once that succeeds, removes it locally. Errors
    /// from the server reach the caller.
    /// </summary>
    public override async Task<bool> Delete(Credential obj)
    {
        if (obj == null || obj.Id < 1)
            return false;

        var id = obj.Id;
        var result = await _api.DisableCredential(obj);

        if (result == null || !result.Success)
            return false;

        await AddUserAction(id, UserActionType.DeletePassword);

        try
        {
            if (db is Realm conn)
            {
                await conn.WriteAsync(() =>
                {
                    // Looked up again inside the write, as the row may already be gone.
                    var stored = conn.Find<Credential>(id);
                    if (stored != null)
                        conn.Remove(stored);
                });
            }
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Failed to remove disabled credential", ex);
        }

        return true;
    }

    /// <summary>
    /// Upserts a saved credential, without its password and with the client and credential type
    /// names taken from the stored client and type, and records the action.
    /// </summary>
    private async Task<long> Store(Credential obj, long id, UserActionType actionType)
    {
        if (id > 0)
            obj.Id = id;

        if (db is Realm conn)
        {
            obj.Password = null;

            var client = conn.Find<Client>(obj.Client_Id);
            if (client != null)
                obj.Client_Name = client.Name;

            var credentialType = conn.Find<CredentialType>(obj.CredentialId);
            if (credentialType != null)
                obj.Credential_Name = credentialType.Name;

            await StoreAsync(obj);
        }

        await AddUserAction(obj.Id, actionType);

        return obj.Id;
    }

    private async Task AddUserAction(long credentialId, UserActionType actionType)
    {
        if (_userActionDataService == null)
            return;

        try
        {
            await _userActionDataService.Add(new UserAction
            {
                ItemId = credentialId,
                ItemType = nameof(ObjectType.Credential),
                Action = actionType.ToString(),
                ActionDate = DateTimeOffset.Now
            });
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Failed to record user action", ex);
        }
    }
    #endregion

    #region Sync
    /// <summary>
    /// Pulls the credentials of every client, flattens the per-client lists and replaces the
    /// table. Passwords are dropped before storing. Errors reach the caller, so a failed sync
    /// leaves the stored credentials as they were.
    /// </summary>
    public override async Task SyncFromApi(CancellationToken cancellationToken)
    {
        // The call is synchronous, so it runs on the thread pool to keep a calling UI thread free.
        var clientCredentials = await Task.Run(() => _api.GetListOfClientWithPasswords(cancellationToken), cancellationToken);

        // A null list means nothing was fetched, which is not the same as no credentials.
        if (clientCredentials == null)
            return;

        cancellationToken.ThrowIfCancellationRequested();

        var newCredentials = clientCredentials
            .Where(x => x != null)
            .SelectMany(x => x)
            .Where(x => x != null)
            .ToList();

        foreach (var credential in newCredentials)
        {
            credential.Password = null;
        }

        await ReplaceStoredAsync(newCredentials, x => x.Id, cancellationToken);
    }
    #endregion
}
