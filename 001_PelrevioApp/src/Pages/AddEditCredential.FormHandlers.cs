/*
 * Handles the credential form's events. The save handler validates the password and the required
 * fields, swaps the save button for a loading label while SavePassword runs, and then applies any
 * TOTP changes against the returned id. The two tap handlers set a flag and open a page for adding
 * a folder or a credential type, passing this page to it.
 */
using Pelrevio.App.Controls;
using Pelrevio.App.Models;
using Pelrevio.Core.Models;
using System.ComponentModel;

namespace Pelrevio.App.Pages;

public partial class AddEditCredential : BasePage
{
    /// <summary>
    /// Validation stops at the first failure and leaves only that message in lblStatus; the
    /// password check runs before the required-field checks, so its error is shown first.
    /// </summary>
    private async void btnSave_Clicked(object sender, EventArgs e)
    {
        // The typed value is preferred; when the textbox is null the stored password is used, so
        // an edit without retyping rechecks the existing one.
        var password = tbxPassword.Text ?? Credential.Password ?? "";

        if (!string.IsNullOrEmpty(password))
        {
            if (CheckPassword(password, out string error))
                Credential.Password = password;
            else
            {
                lblStatus.Text = error;
                lblStatus.IsVisible = true;
                return;
            }
        }

        if (cmbCredentialType.SelectedIndex < 0 || cmbCredentialType.SelectedItem is null)
        {
            lblStatus.Text = $"Credential Type is required";
            lblStatus.IsVisible = true;
            return;
        }
        if (string.IsNullOrEmpty(tbxUsername.Text))
        {
            lblStatus.Text = $"Username is required";
            lblStatus.IsVisible = true;
            return;
        }
        if (string.IsNullOrEmpty(tbxDescription.Text))
        {
            lblStatus.Text = $"Description is required";
            lblStatus.IsVisible = true;
            return;
        }
        // Only a new credential (Id 0) needs a typed password; an existing one can keep its stored
        // value.
        if (Credential.Id == 0 && string.IsNullOrEmpty(tbxPassword.Text))
        {
            lblStatus.Text = $"Password is required";
            lblStatus.IsVisible = true;
            return;
        }
        if (cmbClient.SelectedIndex == -1 || cmbClient.SelectedItem is null)
        {
            lblStatus.Text = $"Client is required";
            lblStatus.IsVisible = true;
            return;
        }

        // The toggles swap the loading label and the save button; each path below toggles them
        // back exactly once.
        lblLoading.IsVisible = !lblLoading.IsVisible;
        btnSave.IsVisible = !btnSave.IsVisible;
        var id = await SavePassword();
        if (!id.HasValue) // failed to save Credential
        {
            lblLoading.IsVisible = !lblLoading.IsVisible;
            btnSave.IsVisible = !btnSave.IsVisible;
            lblStatus.Text = $"Failed to save credential.";
            lblStatus.IsVisible = true;
            return;
        }
        else if (totpElement.HasChanges() && !HandleTOTP(id.ToString()))
        {
            // The toggles below restore the button and the label for this path too.
            lblStatus.Text = "Credential saved but failed to update TOTP Code";
            lblStatus.IsVisible = true;
        }
        UpdateUI();
        lblLoading.IsVisible = !lblLoading.IsVisible;
        btnSave.IsVisible = !btnSave.IsVisible;
    }

    private void tbxPassword_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (e.NewTextValue != "" || string.IsNullOrWhiteSpace(e.NewTextValue))
            Credential.Password = e.NewTextValue;
    }

    private void AddFolderTGR_Tapped(object sender, EventArgs e)
    {
        var clientValue = (ClientView)cmbClient.SelectedItem;
        var folder = new Folder()
        {
            Client_Id = clientValue.Id
        };
        _creatingFolder = true;
        // Index 0 stands for the client root: the folder then gets no parent id and shows the
        // client name as its parent.
        if (cmbFolder.SelectedIndex != 0)
        {
            folder.Parent_Id = ((FolderView)cmbFolder.SelectedItem).Id;
            folder.ParentFolderName = ((FolderView)cmbFolder.SelectedItem).Name;
        }
        else
        {
            folder.ParentFolderName = clientValue.Name;
        }

        // The push is not awaited, so this handler returns before navigation completes.
        Navigation.PushAsync(new AddEditFolder(folder, this));
    }

    private async void AddCredentialTypeTGR_Tapped(object sender, EventArgs e)
    {
        _creatingCredentialType = true;
        var addEditCredentialType = new AddEditCredentialType(this);
        await Navigation.PushAsync(addEditCredentialType);
    }
}
