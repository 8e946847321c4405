/*
 * Lets the user create or edit a folder and pick its parent from the folders of the same client.
 * The constructor wraps the folder in a FolderView that is bound to the page, and it fills the
 * picker. The picker's selection handler keeps the view's ParentId in step with the choice. Saving
 * writes the view back to a Folder, stores it through the folder data service, removes this page
 * from navigation and hands the id to the calling credential page.
 */
using Pelrevio.App.Controls;
using Pelrevio.App.Models;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Pelrevio.Core.Utilities;

namespace Pelrevio.App.Pages;

public partial class AddEditFolder : BasePage
{
    private AddEditCredential _callingPage;
    private FolderView _folderView;
    private IDataService<Folder> _dataService;

    /// <summary>
    /// Rebuilt from the data service on every read, so each access returns a new list; index 0
    /// holds a placeholder with Id 0 that means no parent.
    /// </summary>
    private List<FolderView> Folders
    {
        get
        {
            var folders =
                _dataService.FromClient(_folderView.ClientId).Select(f => new FolderView(f)).ToList();
            var noFolder = new FolderView(new Folder() { Name = "No Folder Selected", Id = 0 });
            folders.Insert(0, noFolder);
            return folders;
        }
    }

    public AddEditFolder(Folder folder, AddEditCredential callingPage = null)
    {
        _dataService = ServiceContainer.Resolve<IDataService<Folder>>("folderDataService");
        InitializeComponent();
        _callingPage   = callingPage;
        _folderView    = new FolderView(folder);
        BindingContext = _folderView;
        cmbFolder.ItemDisplayBinding = new Binding("Name");
        cmbFolder.ItemsSource        = Folders;
        // A nonzero parent preselects its folder; otherwise the Id 0 placeholder at index 0 is
        // chosen.
        if (_folderView.ParentId != 0)
        {
            cmbFolder.SelectedItem = Folders.FirstOrDefault(x => x.Id == _folderView.ParentId);
        }
        else
        {
            cmbFolder.SelectedIndex =  0;
        }
    }

    private async void btnSave_Clicked(object sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(tbtFolder.Text))
        {
            await DisplayAlert("Save Failed", "Folder name can not be empty!", "OK");    
        }
        else
        {
           var result = await SaveFolder();
           // A null id from SaveFolder counts as a failed save.
           if (result == null)
           {
               btnSave.IsVisible = !btnSave.IsVisible;
               lblStatus.Text    = "Failed to save folder.";
               lblStatus.IsVisible  = true;
           }
           else
           {
               btnSave.IsVisible = !btnSave.IsVisible;
               UpdateUI();
               _callingPage?.SetFolder(result.Value);
           }
        }
    }
    private async Task<long?> SaveFolder()
    {
        var folder = _folderView.Save();
        // Id 0 marks a folder not yet stored, so it is added; any other id updates the existing
        // record.
        return folder.Id == 0 ?
            await _dataService.Add(folder) :
            await _dataService.Update(folder);
    }
    private void UpdateUI()
    {
        // Stops after removing the first AddEditFolder page, so enumeration does not go on over
        // the changed stack.
        foreach (var page in Navigation.NavigationStack)
        {
            if (page?.GetType() == typeof(AddEditFolder))
            {
                Navigation.RemovePage(page);
                break;
            }
        }
    }

    private void cmbFolder_SelectedIndexChanged(object sender, EventArgs e)
    {
        var folderView = (FolderView)cmbFolder.SelectedItem;
        // The placeholder's Id 0 becomes a null ParentId.
        if (folderView.Id != 0)
        {
            _folderView.ParentId =  folderView.Id;
        }
        else
        {
            _folderView.ParentId = null;
        }
    }
}
