/*
 * Shows a menu for one credential and enables or greys out its actions: launch or copy the URL,
 * view, edit, show or copy the password, copy the username, and disable. Each action depends on
 * whether a URL is present, whether the network is up, and whether the item is in the user's own
 * vault or the user holds the matching permission. Setting CredentialItem builds the helper and
 * the title, and InitializeMenu must run after that so the check methods can attach the tap
 * handlers. Handlers delegate to CredentialHelper against ParentPage and complete TaskSource
 * through the success popup. Handlers that navigate away or delete call UpdateUI to take this menu
 * off the navigation stack.
 */
using Pelrevio.App.Controls;
using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Pelrevio.Core.Utilities;
using Pelrevio.Core.Utilities.Legacy;

namespace Pelrevio.App.Pages;

public partial class MenuCredential : ContentPage
{
	#region Properties

	/// <summary>
	/// taskCompletionSource to return task.
	/// </summary>
	public TaskCompletionSource<bool> TaskSource { get; set; } = null!;
	/// <summary>
	/// Rebuilt each time CredentialItem is assigned, so it always wraps the current credential.
	/// </summary>
	private CredentialHelper helper = null!;

	/// <summary>
	/// The Parent Page of the MenuCredential
	/// </summary>
	public ContentPage ParentPage { get; }

    private Credential _credentialItem = null!;
    /// <summary>
    /// Must be assigned before InitializeMenu or any handler runs, because those read the
    /// credential. The setter reads value.Description, so assigning null throws.
    /// </summary>
    public Credential CredentialItem
    {
        get { return _credentialItem; }
        set
        {
            _credentialItem = value;
            helper = new CredentialHelper(_credentialItem);
            lblTitle.Text = _credentialItem.Description;
        }
    }
    private ILogger _loggerService = null!;
    private IApiService _apiService = null!;
    private readonly ICredentialDataService _credentialDataService;
    private readonly IClientDataService _clientDataService;
    private readonly IPermissionDataService _permissionDataService;
    private readonly IEnvironmentService _environmentService;
    /// <summary>
    /// Read on each access, so CheckEditStatus sees the network state at the moment the menu is
    /// initialised.
    /// </summary>
    public bool IsNetworkAvailable => _environmentService.IsNetworkAvailable;
    #endregion

    /// <summary>
    /// The data services are resolved by name before the try block, so a failed resolution is not
    /// wrapped. Failures inside the try are rethrown with the full inner exception text in the
    /// message.
    /// </summary>
    public MenuCredential(ContentPage parentPage, TaskCompletionSource<bool> tcs, ILogger logger, IApiService apiService)
    {
        _loggerService = logger;
        _apiService = apiService;
        _credentialDataService = ServiceContainer.Resolve<ICredentialDataService>("credentialDataService");
        _clientDataService = ServiceContainer.Resolve<IClientDataService>("clientDataService");
        _permissionDataService = ServiceContainer.Resolve<IPermissionDataService>("permissionDataService");
        _environmentService = ServiceContainer.Resolve<IEnvironmentService>("environmentService");
        try
        {
            InitializeComponent();
            //Set some default variables
            TaskSource = tcs;
            // Gives 410 on most platforms and 440 on Android after the adjustment below.
            HeightRequest = 410;
            BackgroundColor = new Color(250, 250, 250, 0);

            //On Android add a small amount of extra height to allow for easier cancelation
            if (DeviceInfo.Platform == DevicePlatform.Android)
                HeightRequest = HeightRequest + 30;

			ParentPage = parentPage;
		}
        catch (Exception ex)
        {
			throw new Exception($"Failed to initialize MenuCredential: {ex}", ex);
        }
    }

    /// <summary>
    /// CheckEditStatus runs last, so its network-based IsEnabled values for the edit and disable
    /// labels replace those set by CheckPermissions. The edit and disable handlers repeat the
    /// permission test themselves.
    /// </summary>
    public void InitializeMenu()
    {
        CheckURL();
        CheckPermissions();
        CheckEditStatus();
    }
 
    private void CheckURL()
    {
        // Detaching first means repeated InitializeMenu calls never attach a handler twice.
        // Removing a handler that is not attached does nothing.
        gstrLauchUrl.Tapped -= OnTapped_LaunchURL;
        gstrCopyUrl.Tapped -= OnTapped_CopyURL;

        // IsNullOrWhiteSpace already covers the empty case. A null, empty or whitespace URL greys
        // both URL rows and leaves their handlers detached.
        if (_credentialItem.URL == "" || string.IsNullOrWhiteSpace(_credentialItem.URL))
        {
            lblURLIcon.TextColor = Colors.Silver;
            lblURLName.TextColor = Colors.Silver;
            lblURLName.IsEnabled = false;

            lblCopyURLIcon.TextColor = Colors.Silver;
            lblCopyURLName.TextColor = Colors.Silver;
            lblCopyURLName.IsEnabled = false;
        }
        else
        {
            // The view-password label's current colour serves as the enabled colour, so enabled
            // rows match it.
            var currentColor = lblViewPasswordName.TextColor;
            lblURLIcon.TextColor = currentColor;
            lblURLName.TextColor = currentColor;
            lblURLName.IsEnabled = true;
            gstrLauchUrl.Tapped += OnTapped_LaunchURL;

            lblCopyURLIcon.TextColor =   currentColor;
            lblCopyURLName.TextColor = currentColor;
            lblCopyURLName.IsEnabled = true;
            gstrCopyUrl.Tapped += OnTapped_CopyURL;
        }
    }

    private void CheckEditStatus()
    {
        gstrEditCredential.Tapped -= OnTapped_EditCredential;
        gstrDisableCredential.Tapped -= OnTapped_DeleteCredential;

        // When offline, the edit and disable rows turn silver and their handlers stay detached
        // from the step above.
        if (IsNetworkAvailable)
        {
            var currentColor = lblViewPasswordName.TextColor;
            lblEditPasswordName.TextColor = currentColor;
            lblEditPasswordName.IsEnabled = true;
            lblDisablePasswordName.TextColor = currentColor;
            lblDisablePasswordName.IsEnabled = true;
            btnEditCredential.TextColor = currentColor;
            btnEditCredential.IsEnabled = true;
            gstrEditCredential.Tapped += OnTapped_EditCredential;
            btnDisableCredential.TextColor =  currentColor;
            btnDisableCredential.IsEnabled = true;
            gstrDisableCredential.Tapped += OnTapped_DeleteCredential;
        }
        else
        {
            lblEditPasswordName.TextColor = Colors.Silver;
            lblEditPasswordName.IsEnabled = false;
            lblDisablePasswordName.TextColor = Colors.Silver;
            lblDisablePasswordName.IsEnabled = false;
            btnEditCredential.TextColor = Colors.Silver;
            btnEditCredential.IsEnabled = false;
            btnDisableCredential.TextColor = Colors.Silver;
            btnDisableCredential.IsEnabled = false;
        }
    }

    private void CheckPermissions()
    {
        // Each action is allowed for items in the user's own vault, or else by its permission
        // flag. PasswordView governs both copy and show.
        lblEditPasswordName.IsEnabled = IsMyVaultItem() || _permissionDataService.PasswordEdit;
        lblCopyPasswordName.IsEnabled = IsMyVaultItem() || _permissionDataService.PasswordView;
        lblShowPasswordName.IsEnabled = IsMyVaultItem() || _permissionDataService.PasswordView;
        lblDisablePasswordName.IsEnabled = IsMyVaultItem() || _permissionDataService.PasswordArchive;
    }

    private async void OnTapped_LaunchURL(object? sender, EventArgs e)
    {
        // Only the empty string returns here. A whitespace URL never reaches this handler, because
        // CheckURL leaves it detached.
        if (_credentialItem.URL == "") return;

        // When the setting is on and viewing is allowed, the password is copied before launching.
        // The copy result is ignored, so the site is launched either way.
        if (AppSettings.URLAlwaysCopyPassword && (IsMyVaultItem() || _permissionDataService.PasswordView))
        {
            // Copy the Credential password if the user has enabled
            ShowSuccessPopup(lblURLName, "Fetching Credential", "Copying Credential");
            await ShowIndicator(launchUrldActivityIndicator);
            await helper.CopyPassword(ParentPage);
            await HideIndicator(launchUrldActivityIndicator);
            ShowSuccessPopup(lblURLName, "Copy Successful", "Launch URL");
        }

        await helper.LaunchWebsite(ParentPage);
        ApplyLabelColor(lblURLName);
    }

    private async void OnTapped_ViewCredential(object? sender, EventArgs e)
    {
        // PushAsync completes once the detail page is shown. UpdateUI then removes this menu from
        // beneath it.
        var credentialDetailPage = new CredentialDetail(_credentialItem);
        await Navigation.PushAsync(credentialDetailPage);            
        await UpdateUI();
        ApplyLabelColor(lblViewPasswordName);
    }

    private async void OnTapped_EditCredential(object? sender, EventArgs e)
    {
        // Without permission, the tap only resets the label colour.
        if (IsMyVaultItem() || _permissionDataService.PasswordEdit)
        {
            var addEditCredentialPage = new AddEditCredential(_credentialItem);
            await Navigation.PushAsync(addEditCredentialPage);
            await UpdateUI();
        }
        ApplyLabelColor(lblEditPasswordName);
    }

    private async void OnTapped_ShowPassword(object? sender, EventArgs e)
    {
        if (IsMyVaultItem() || _permissionDataService.PasswordView)
        {
            TapFeedback(lblShowPasswordName);
            await ShowIndicator(showPasswordActivityIndicator);
            helper.ShowPassword(ParentPage);
            await HideIndicator(showPasswordActivityIndicator);
        }
        ApplyLabelColor(lblShowPasswordName);
    }

    private async void OnTapped_CopyPassword(object? sender, EventArgs e)
    {
        if (IsMyVaultItem() || _permissionDataService.PasswordView)
        {
            TapFeedback(lblCopyPasswordName);
            await ShowIndicator(copyPasswordActivityIndicator);
            // The popup, which also resets the label colour and completes TaskSource, appears only
            // when the helper reports success.
            var successful = await helper.CopyPassword(ParentPage);
            await HideIndicator(copyPasswordActivityIndicator);
            if (successful)
                ShowSuccessPopup(lblCopyPasswordName, "Copy Successful", "Copy Password");
        }
    }

    /// <summary>
    /// Unlike the password actions, copying the username has no permission check.
    /// </summary>
    private void OnTapped_CopyUsername(object? sender, EventArgs e)
    {
        TapFeedback(lblCopyUserName);
        helper.CopyUsername(ParentPage);
        ShowSuccessPopup(lblCopyUserName, "Copy Successful", "Copy Username");
    }

    private void OnTapped_CopyURL(object? sender, EventArgs e)
    {
        if (_credentialItem.URL == "") return;
        TapFeedback(lblCopyURLName);
        helper.CopyURL(ParentPage);
        ShowSuccessPopup(lblCopyURLName, "Copy Successful", "Copy URL");
    }

    private async void OnTapped_DeleteCredential(object? sender, EventArgs e)
    {
        if (IsMyVaultItem() || _permissionDataService.PasswordArchive)
        {
            TapFeedback(lblDisablePasswordName);
            // Only an exact "Yes" proceeds. "No" or any other result leaves the credential
            // untouched.
            var action = await ParentPage.DisplayActionSheet("Are you sure you wish to disable this credential?", null, null, "Yes", "No");

            if (action == "Yes")
            {
                try
                {
                    // A true result closes the menu through UpdateUI, and a false result shows an
                    // alert. An exception is logged, and the request id returned by WriteLog is
                    // shown to the user.
                    var successful = await _credentialDataService.Delete(CredentialItem);

                    if (successful)
                        await UpdateUI();
                    else
                        await ParentPage.DisplayAlert("Disabled Failed", "Please try again later.", "OK");
                }
                catch (Exception ex)
                {
                    var requestId = _loggerService.WriteLog($"Failed to disable credential", ex);
                    await ParentPage.DisplayAlert("Disabled Failed", ex.Message + " \n\nRequest Id: " + requestId, "OK");
                }
            }
        }
        ApplyLabelColor(lblDisablePasswordName);
    }

    private async Task ShowIndicator(ActivityIndicator activityIndicator)
    {
        // -1 restores automatic sizing and 0 collapses the indicator. The 100 ms delay gives the
        // UI a chance to redraw before the work starts.
        activityIndicator.HeightRequest = -1;
        activityIndicator.IsVisible = true;
        await Task.Delay(100);
    }

    private async Task HideIndicator(ActivityIndicator activityIndicator)
    {
        activityIndicator.HeightRequest = 0;
        activityIndicator.IsVisible = false;
        await Task.Delay(100);
    }

    private void ResetStack()
    {
        foreach (Page p in Navigation.NavigationStack.ToList())
        {
            if (p.GetType() != typeof(CompanyVault) && p.GetType() != typeof(MyVault) && p.GetType() != typeof(ClientVault))
            {
                Navigation.RemovePage(p);
            }
        }
    }

    private void ToggleActivityIndicator(ActivityIndicator activityIndicator, Label icon)
    {
        Device.BeginInvokeOnMainThread(() =>
        {
            activityIndicator.IsVisible = !activityIndicator.IsVisible;
            icon.IsVisible = !icon.IsVisible;
        });
    }

    private void TapFeedback(Label label)
    {
        Task.WhenAll(
            label.ColorTo(Colors.Transparent, Color.FromRgba(52, 143, 226, 128), c => label.BackgroundColor = c),
            label.ColorTo(Color.FromRgba(52, 143, 226, 128), Colors.Transparent, c => label.BackgroundColor = c));
    }

    private async void ShowSuccessPopup(Label label, string message, string originalText)
    {
        // The first success completes TaskSource. TrySetResult does not throw if the task is
        // already complete, so later successes are harmless.
        TaskSource?.TrySetResult(true);
        label.BackgroundColor = Colors.GreenYellow;
        label.Text = message;

        // The original text and the transparent background are restored only after this fade
        // completes.
        await label.ColorTo(Colors.GreenYellow, Colors.Transparent, c => label.BackgroundColor = c, 1500);

        label.Text = originalText;
        label.BackgroundColor = Colors.Transparent;
        ApplyLabelColor(label);
    }

    /// <summary>
    /// returns true if vault item belongs to the My Vault client
    /// </summary>
    /// <returns></returns>
    private bool IsMyVaultItem()
    {
        // A client that is not found makes the result false, so only the permission flags decide.
        // A found client counts only if it is a vault and not the company vault.
        Client? client = _clientDataService.Find(CredentialItem.Client_Id);
        return client != null && client.IsVault && !client.Is_Company_Vault;
    }

	private async Task UpdateUI()
	{
		// Removes the first MenuCredential found and returns at once, so enumeration never
		// continues over the stack it just changed. Nothing is awaited, so the returned task is
		// already complete.
		foreach (Page p in Navigation.NavigationStack)
		{
			if (p.GetType() == typeof(MenuCredential))
			{
				Navigation.RemovePage(p);
				return;
			}
		}
	}

	private void ApplyLabelColor(Label label)
    {
        // Applies a fixed opaque dark grey after each action, whatever colour the label had
        // before.
        label.TextColor = Color.FromRgba(71, 71, 71, 255);
    }
}
