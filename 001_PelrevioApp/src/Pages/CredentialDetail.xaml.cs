/*
 * Shows one credential on a page and lets the user copy or reveal its password, copy the username,
 * launch its website, edit it or disable it. The constructor takes its services from
 * ServiceContainer, wraps the credential in a CredentialView that is the binding context, and
 * fills in the folder name. Each OnAppearing rebuilds that view from its model, hides a password
 * left on show, starts the TOTP control and restores the toolbar buttons. Every password action
 * first checks the device unlock status, then needs a vault credential or a view or edit
 * permission. A password is shown or hidden by swapping HeightRequest between lblPassword and
 * lblPasswordHidden: -1 sizes a label to its content and 0 collapses it.
 */
using Pelrevio.App.Controls;
using Pelrevio.App.Models;
using Pelrevio.App.Utilities;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Pelrevio.Core.Utilities;
using Pelrevio.Core.Utilities.Legacy;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Pelrevio.Core;
using Pelrevio.Core.Enums;

namespace Pelrevio.App.Pages;

public partial class CredentialDetail : BasePage
{
    /// <summary>
    /// Glyphs for btnViewPassword: CloseEyeIcon while the password is shown, EyeIcon while it is
    /// hidden.
    /// </summary>
    private const string EyeIcon = "\uF06E";
    private const string CloseEyeIcon = "\uF070";
    private readonly CredentialHelper _helper;
    private readonly ILogger _loggerService;
    private readonly ICredentialDataService _credentialDataService;
    private readonly IDataService<Folder> _folderDataService;
    private readonly IPermissionDataService _permissionDataService;
    private readonly IEnvironmentService _environmentService;
    /// <summary>
    /// Stays false until the first OnAppearing finishes, so only later appearances rebuild
    /// ViewItem.
    /// </summary>
    private bool _loaded;
    private CredentialView ViewItem { get; set; }
    public bool IsNetworkAvailable => _environmentService.IsNetworkAvailable;

    public CredentialDetail(Credential credential)
    {
        _loggerService = ServiceContainer.Resolve<ILogger>("loggerService");
        _credentialDataService = ServiceContainer.Resolve<ICredentialDataService>("credentialDataService");
        _folderDataService = ServiceContainer.Resolve<IDataService<Folder>>("folderDataService");
        _permissionDataService = ServiceContainer.Resolve<IPermissionDataService>("permissionDataService");
        _environmentService = ServiceContainer.Resolve<IEnvironmentService>("environmentService");

        InitializeComponent();

        _helper = new CredentialHelper(credential);
        ViewItem = new CredentialView(credential);
        BindingContext = ViewItem;

        // LoadData is async void and is not awaited here, and OnAppearing also calls
        // LoadFolderData, so the folder lookup can run twice.
        LoadData();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_loaded)
        {
            // A fresh CredentialView over the same model refreshes every binding when the page
            // shows again.
            ViewItem = new CredentialView(ViewItem.Model);
            BindingContext = ViewItem;
        }

        await LoadFolderData();
        // A password still on show is hidden on return. The icon is picked while HeightRequest is
        // still -1, so it becomes EyeIcon. The label text is then cleared so the plain password is
        // not kept.
        if (lblPassword.HeightRequest < 0)
        {
            await ToggleButtonText(btnViewPassword, lblPassword, CloseEyeIcon, EyeIcon);
            lblPassword.Text = "";
            lblPassword.HeightRequest = 0;
            lblPasswordHidden.HeightRequest = -1;
        }

        totpElement.Init(ViewItem.HasTotp, ViewItem.Id.ToString(), ViewItem.Username, false, _permissionDataService.PasswordTotpAddRemove);
        // The edit handler takes both buttons off the toolbar, so they are put back here. The
        // Contains checks stop them being added twice.
        if (!ToolbarItems.Contains(BtnDelete))
            ToolbarItems.Add(BtnDelete);
        if (!ToolbarItems.Contains(BtnEdit))
            ToolbarItems.Add(BtnEdit);

        // Disabling and editing both need the network.
        BtnDelete.IsEnabled = IsNetworkAvailable;
        BtnEdit.IsEnabled = IsNetworkAvailable;

        _loaded = true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        var cred = ViewItem.Model;
        // The TOTP timer is cancelled only when the credential is valid and has TOTP.
        if (cred is not null && cred.IsValid && cred.Totp)
        {
            totpElement.CancelTimer();
        }
    }

    private async void LoadData()
    {
        lblStatus.IsVisible = false;
        await LoadFolderData();
    }

    private async Task LoadFolderData()
    {
        // For a credential in the root folder, stkFolder is disabled and FolderName is left as it
        // is.
        if (ViewItem.IsNotRootFolder)
        {
            var folder = await _folderDataService.FindAsync(ViewItem.FolderId);
            if (folder is not null)
            {
                var itemView = new FolderView(folder);
                FolderName.Text = itemView.Name ?? "No description";
            }
            else
            {
                FolderName.Text = "No description";
            }
        }
        else
        {
            stkFolder.IsEnabled = false;
        }
    }

    private async void btnLaunchWebsite_Clicked(object sender, EventArgs e)
    {
        if (!ViewItem.IsURLNotEmpty)
            return;

        // The button's visibility is flipped here and flipped back after the launch, which hides
        // it while the launch runs.
        btnLaunchWebsite.IsVisible = !btnLaunchWebsite.IsVisible;
        // The copy takes the same permission and unlock checks as the copy and view buttons.
        if (AppSettings.URLAlwaysCopyPassword
            && (ViewItem.IsMyVault || _permissionDataService.PasswordView || _permissionDataService.PasswordEdit)
            && await new UnlockHelper().ProcessDeviceStatus() != UserStatus.Locked)
        {
            // The password goes to the clipboard before the website opens, but only if the setting
            // is on, the permission check passes and the device is not locked.
            var password = _credentialDataService.GetPasswordNonAsync(ViewItem.Model);
            await Clipboard.Default.SetTextAsync(password);
        }

        await _helper.LaunchWebsite(this);
        btnLaunchWebsite.IsVisible = !btnLaunchWebsite.IsVisible;
    }

    private void btnCopyUsername_Clicked(object sender, EventArgs e)
    {
        _helper.CopyUsername(this);
    }

    private async void btnCopyPassword_Clicked(object sender, EventArgs e)
    {
        var unlockHelper = new UnlockHelper();
        // A locked device returns without any message.
        if (await unlockHelper.ProcessDeviceStatus() == UserStatus.Locked)
            return;
        if (ViewItem.IsMyVault || _permissionDataService.PasswordView || _permissionDataService.PasswordEdit)
        {
            btnCopyPassword.IsVisible = !btnCopyPassword.IsVisible;
            await _helper.CopyPassword(this);
            btnCopyPassword.IsVisible = !btnCopyPassword.IsVisible;
            // After a copy the TOTP control is always told to toggle with true.
            totpElement.ToggleTOTPCode(true);
        }
        else
        {
            await DisplayAlert("Permission Denied", "You do not have access to copy passwords", "OK");
        }
    }

    private async Task ViewPassword()
    {
        var unlockHelper = new UnlockHelper();
        if (await unlockHelper.ProcessDeviceStatus() == UserStatus.Locked)
            return;
        // Swaps which label is collapsed. For example, with lblPassword at 0 and lblPasswordHidden
        // at -1, the password is hidden. After the swap, lblPassword is -1 and lblPasswordHidden
        // is 0, so the password is shown.
        if (lblPassword.HeightRequest < 0)
        {
            lblPasswordHidden.HeightRequest = -1;
            lblPassword.HeightRequest = 0;
        }
        else
        {
            lblPasswordHidden.HeightRequest = 0;
            lblPassword.HeightRequest = -1;
        }

        await Task.Delay(100);
    }

    /// <summary>
    /// The icon is chosen from the label's state before ViewPassword swaps the heights. A label at
    /// 0 or more is about to be shown, so it gets the active icon.
    /// </summary>
    private async Task ToggleButtonText(Label button, Label passwordLabel, string buttonActiveIcon, string buttonInactiveIcon)
    {
        button.Text = passwordLabel.HeightRequest >= 0 ? buttonActiveIcon : buttonInactiveIcon;
        await Task.Delay(100);
    }

    private async void btnViewPassword_Clicked(object sender, EventArgs e)
    {
        var unlockHelper = new UnlockHelper();
        if (await unlockHelper.ProcessDeviceStatus() == UserStatus.Locked)
            return;
        if (ViewItem.IsMyVault || _permissionDataService.PasswordView || _permissionDataService.PasswordEdit)
        {
            btnViewPassword.IsVisible = !btnViewPassword.IsVisible;

            // The password is fetched only when it is about to be revealed, so every reveal loads
            // it again. GetPasswordNonAsync checks the lock a second time and returns an empty
            // string if the device is locked.
            if (lblPassword.HeightRequest == 0)
            {
                var password = await GetPasswordNonAsync();
                lblPassword.Text = password;
            }
            await ToggleButtonText(btnViewPassword, lblPassword, CloseEyeIcon, EyeIcon);
            await ViewPassword();
            btnViewPassword.IsVisible = !btnViewPassword.IsVisible;
            // The TOTP code is toggled to match: true when lblPassword is now auto-sized, that is,
            // shown.
            totpElement.ToggleTOTPCode(lblPassword.HeightRequest < 0);
        }
        else
        {
            await DisplayAlert("Permission Denied", "You do not have access to view passwords", "OK");
        }
    }

    /// <summary>
    /// Returns an empty string while the device is locked. Otherwise it reads the password
    /// synchronously from the data service.
    /// </summary>
    public async Task<string> GetPasswordNonAsync()
    {
        var unlockHelper = new UnlockHelper();
        var status = await unlockHelper.ProcessDeviceStatus();
        if (status == UserStatus.Locked)
            return string.Empty;

        return _credentialDataService.GetPasswordNonAsync(ViewItem.Model);
    }

    private async void ToolbarItem_Clicked_DisableCredential(object sender, System.EventArgs e)
    {
        // Disabling needs a vault credential or the archive permission. It does not need the view
        // or edit permissions.
        if (ViewItem.IsMyVault || _permissionDataService.PasswordArchive)
        {
            // Any answer other than "Yes", including a dismissed sheet, cancels.
            var answer = await DisplayActionSheet("Are you sure you wish to disable this credential?", null, null, "Yes", "No");
            if (answer != "Yes")
                return;
            try
            {
                // If Delete returns false, an alert is shown. If it throws, the error is logged
                // and the returned request id is shown to the user.
                if (await _credentialDataService.Delete(ViewItem.Model))
                {
                    await Navigation.PopAsync();
                }
                else
                {
                    await DisplayAlert("Disabled Failed", "Please try again later.", "OK");
                }
            }
            catch (Exception ex)
            {
                var requestId = _loggerService.WriteLog($"Failed to save disable credential", ex);
                await DisplayAlert("Disabled Failed", $"{ex.Message} \n\nRequest Id: {requestId}", "OK");
            }
        }
        else
        {
            await DisplayAlert("Permission Denied", "You do not have access to disable passwords", "OK");
        }
    }

    private async void ToolbarItem_Clicked_EditCredential(object sender, System.EventArgs e)
    {
        if (ViewItem.IsMyVault || _permissionDataService.PasswordEdit)
        {
            // The buttons are taken off before the edit page is pushed. OnAppearing adds them back
            // when this page shows again.
            if (ToolbarItems.Contains(BtnDelete))
                ToolbarItems.Remove(BtnDelete);
            if (ToolbarItems.Contains(BtnEdit))
                ToolbarItems.Remove(BtnEdit);
            EditCredential(ViewItem.Model);
        }
        else
        {
            await DisplayAlert("Permission Denied", "You do not have access to edit passwords", "OK");
        }
    }

    private void EditCredential(Credential cred)
    {
        var editCredentialPage = new AddEditCredential(cred);
        // PushAsync is not awaited, so EditCredential returns before the navigation finishes.
        Navigation.PushAsync(editCredentialPage);
    }
}
