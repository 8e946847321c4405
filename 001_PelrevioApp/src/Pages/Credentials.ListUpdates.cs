/*
 * Keeps the credential list on the Credentials page in step with the local Realm database and the
 * search box. Realm change notifications for credentials, clients, folders and permissions all
 * lead to UpdateFromDB. UpdateFromDB runs UpdateCredentialListAsync on the main thread, which
 * rebuilds the shared _credentialListView and rebinds CredentialView. Searching goes through
 * UpdateFromDBCritical. Inside a folder it filters that list in memory; at the top level it
 * queries the client's credentials and folders again.
 */
using Pelrevio.App.Controls;
using Pelrevio.App.Interfaces;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Helpers;
using Pelrevio.Core.Models;
using Microsoft.Maui.Controls;
using Pelrevio.App.Models;
using Realms;
using Shell = Microsoft.Maui.Controls.Shell;

namespace Pelrevio.App.Pages;

public partial class Credentials : BasePage
{
    /// <summary>
    /// Realm passes a null ChangeSet on the first notification after subscribing, so only later
    /// changes trigger a rebuild; the returned Task is not awaited.
    /// </summary>
    private void UpdateFromDB(IRealmCollection<Pelrevio.Core.Models.Credential> sender, ChangeSet changes)
    {
        if (changes is not null)
        {
            UpdateFromDB();
        }
    }
    
    private void UpdateFromDB(IRealmCollection<Pelrevio.Core.Models.Client> sender, ChangeSet changes)
    {
        if (changes is not null)
        {
            UpdateFromDB();
        }
    }
    
    private void UpdateFromDB(IRealmCollection<Pelrevio.Core.Models.Folder> sender, ChangeSet changes)
    {
        if (changes is not null)
        {
            UpdateFromDB();
        }
    }
    
    private void UpdateFromDB(IRealmCollection<Pelrevio.Core.Models.Permission> sender, ChangeSet changes)
    {
        if (changes is not null)
        {
            UpdateFromDB();
        }
    }

    /// <summary>
    /// Rebuilds the list from the local database on the main thread, which is where Realm runs its
    /// change handlers.
    /// </summary>
    private Task UpdateFromDB() => MainThread.InvokeOnMainThreadAsync(UpdateCredentialListAsync);

    private void FilterListBySearch() => UpdateFromDBCritical();

    /// <summary>
    /// Because this is async void, callers of FilterListBySearch cannot await it or see its
    /// exceptions.
    /// </summary>
    private async void UpdateFromDBCritical()
    {
        var searchText = srbPasswords.Text?.ToLower() ?? "";
        
        // Inside a folder, the search filters the entries left in _credentialListView by the last
        // rebuild and does not query the database.
        if (ParentCredentialView != null)
        {
            if (string.IsNullOrEmpty(searchText))
            {
                CredentialView.ItemsSource = _credentialListView.OrderBy(x => x.SortOrder).ThenBy(x => x.Description);
            }
            else
            {
                CredentialView.ItemsSource = _credentialListView.Where(y => y.SearchString(searchText))
                    .OrderBy(x => x.SortOrder).ThenBy(x => x.Description);
            }
        }
        else
        {
            if (string.IsNullOrEmpty(searchText))
            {
                // Clearing the search at the top level restores the full folder-grouped list
                // instead of the flat search result.
                UpdateFromDB();
                return;
            }

            _credentialListView.Clear();

            // Since && binds tighter than ||, a credential matches when its non-null Description
            // or its non-null Username contains the lowercased text.
            var credentials = (await _credentialDataService.FromClientAsync(ClientId))
                .Where(y => y.Description != null && y.Description.ToLower().Contains(searchText) || y.Username != null && y.Username.ToLower().Contains(searchText)).ToList();

            var folders = (await _folderDataService.FromClientAsync(ClientId))
                .Where(y => y.Name.ToLower().Contains(searchText)).ToList();

            // Search results are flat: matching folders and credentials are listed side by side,
            // and the final order comes from SortOrder then Title.
            foreach (var folder in folders)
            {
                var item = new FolderListView(folder);
                    
                _credentialListView.Add(item);
            }
            
            foreach (var credential in credentials)
            {
                var item = new CredentialListView(credential);
                    
                _credentialListView.Add(item);
            }

            CredentialView.ItemsSource = _credentialListView.OrderBy(x => x.SortOrder).ThenBy(x => x.Title);
        }

    }

    private async Task UpdateCredentialListAsync()
    {
        // Without a client id above zero or a bound context, the list and _isEmpty are left
        // unchanged.
        if (ClientId > 0 && BindingContext is not null)
        {    
            var credentials = await _credentialDataService.FromClientAsync(ClientId);
            var folders = await _folderDataService.FromClientAsync(ClientId);


            // Inside a folder, credentials are matched against the parent's FolderId, while
            // subfolders are matched against its Id.
            if (ParentCredentialView is not null)
            {
                credentials = credentials
                    .Where(x => x.Folder_Id == ParentCredentialView.FolderId).ToList();
                folders = folders.Where(x => x.Parent_Id == ParentCredentialView.Id).ToList();
            }

            // Only folders with a null Type are kept for grouping and display.
            folders = folders.Where(x => x.Type is null).OrderBy(x => x.Name).ToList();

            credentials = CredentialsUtil.SortCredentialList(credentials);

            _credentialListView.Clear();

            foreach (var credential in credentials)
            {
                if (ParentCredentialView is not null)
                {
                    if (credential.Folder_Id == ParentCredentialView.FolderId)
                    {
                        var item = new CredentialListView(credential);
                    
                        _credentialListView.Add(item);
                    }
                }
                else
                {
                    // At the top level, a credential inside a folder is shown through its folder,
                    // and only when that folder is in the filtered list with no parent.
                    // Credentials with Folder_Id 0 are shown directly.
                    if (credential.Folder_Id != 0)
                    {
                        if (folders is not null && folders.Any(x => x.Id == credential.Folder_Id && x.Parent_Id is null))
                        {
                            var folderViewItem = new FolderListView(folders.FirstOrDefault(x => x.Id == credential.Folder_Id));
                            // The Any check keeps a folder that holds several credentials from
                            // being added once per credential.
                            if (folderViewItem is not null && folderViewItem.FolderId != 0
                                && !_credentialListView.Any(y => y.GetType() == typeof(FolderListView) && y.FolderId == folderViewItem.Id))
                            {
                                _credentialListView.Add(folderViewItem);
                            }
                        }
                    }
                    else
                    {
                        var item = new CredentialListView(credential);
                    
                        _credentialListView.Add(item);
                    }
                }
            }

            // At the top level ParentCredentialView?.FolderId is null, so this picks the client's
            // parentless folders, including ones the loop skipped because they hold no
            // credentials.
            var items = folders?.Where(x => x.Client_Id == ClientId 
                                           && x.Parent_Id == ParentCredentialView?.FolderId).ToList();
            
            // This pulls back folders that are top level in credentials but associated to a client
            // In some cases folders can be top level with client credentials. We are only pulling
            // the folders and not credentials, since they were added above
            if (items != null)
            {
                // Example: top-level folders 5 and 7, where only 5 holds credentials. Folder 5 got
                // its entry in the loop, so only 7 is added here, as long as no entry has FolderId
                // 7.
                var folderViewList = items.Where(x => _credentialListView.All(y => x.Id != y.FolderId));

                foreach (var folderItem in folderViewList)
                {
                    var folderViewItem = new FolderListView(folderItem);
                    _credentialListView.Add(folderViewItem);
                }
            }
            
            // Unlike the search path there is no secondary key, so entries with equal SortOrder
            // keep their insertion order.
            CredentialView.ItemsSource = _credentialListView.OrderBy(x => x.SortOrder);

            // _isEmpty becomes true only when the list, the extra folders and the loaded
            // credentials are all empty; any other result sets it false.
            if (_credentialListView.Count == 0)
            {
                if (items is null || items.Count == 0)
                {
                    if (credentials is null || credentials.Count == 0)
                    {
                        _isEmpty = true;
                        return;
                    }
                }
            }
            
            _isEmpty = false;
        }
    }
}
