/*
 * Lets the user add a new credential or edit an existing one. The constructor resolves the
 * services and wraps the incoming credential in a CredentialView. InitializePage then fills the
 * folder, client and credential-type pickers and the TOTP section, and attaches their change
 * handlers only after the first selections are made. From then on, the picker handlers write each
 * change straight into Credential. OnAppearing reapplies the controls to Credential after an
 * on-the-fly creation. SavePassword copies the remaining values and sends Credential.Save() to the
 * credential data service, calling Add when Id is 0 and Update otherwise.
 */
using Pelrevio.App.Controls;
using Pelrevio.App.Models;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Pelrevio.Core.Utilities;
using Pelrevio.Core.Utilities.Legacy;

namespace Pelrevio.App.Pages;

public partial class AddEditCredential : BasePage
{
	/// <summary>
	/// Text shown on toglButton: EyeIcon while the password is masked and CloseEyeIcon while it is
	/// visible.
	/// </summary>
	private const string EyeIcon = "\uF06E";
	private const string CloseEyeIcon = "\uF070";
	/// <summary>
	/// These two flags are checked and cleared in OnAppearing; while either is true, the next
	/// appearance reapplies the controls to Credential.
	/// </summary>
	private bool _creatingCredentialType;
	private bool _creatingFolder;
	/// <summary>
	/// The folderId argument when one is given, otherwise the credential's own FolderId.
	/// </summary>
	private long _originalFolderId;

	private readonly ILogger _loggerService;
	private readonly IApiService _apiService;
	private IDataService<Client> _clientDataService = null!;
	private IDataService<Credential> _dataService = null!;
	private IDataService<CredentialType> _credentialTypeDataService = null!;
	private IDataService<Folder> _folderDataService = null!;
	private IPermissionDataService _permissionDataService = null!;

	/// <summary>
	/// Credential must be assigned before InitializePage, because that method binds to it and reads
	/// its Id, ClientId, FolderId and type name.
	/// </summary>
	public AddEditCredential(Credential credential, long? folderId = null)
	{
		_loggerService = ServiceContainer.Resolve<ILogger>("loggerService");
		_apiService = ServiceContainer.Resolve<IApiService>("apiService");
		_clientDataService = ServiceContainer.Resolve<IDataService<Client>>("clientDataService");
		_dataService = ServiceContainer.Resolve<IDataService<Credential>>("credentialDataService");
		_credentialTypeDataService = ServiceContainer.Resolve<IDataService<CredentialType>>("credentialTypeDataService");
		_folderDataService = ServiceContainer.Resolve<IDataService<Folder>>("folderDataService");
		_permissionDataService = ServiceContainer.Resolve<IPermissionDataService>("permissionDataService");

		InitializeComponent();

		Credential = new CredentialView(credential);
		InitializePage(credential, folderId);

		var lblAddCredTypeTGR = new TapGestureRecognizer();
		lblAddCredTypeTGR.Tapped += AddCredentialTypeTGR_Tapped;
		lblAddCredentialTypeOnTheFly.GestureRecognizers.Add(lblAddCredTypeTGR);

		var lblAddFolTGR = new TapGestureRecognizer();
		lblAddFolTGR.Tapped += AddFolderTGR_Tapped;
		lblAddFolderOnTheFly.GestureRecognizers.Add(lblAddFolTGR);
	}

	// Input values for this page when in edit mode.
	private CredentialView Credential { get; set; } = null!;

	private CredentialHelper CredentialHelper { get; set; } = null!;

	private ClientView? PreviousClient { get; set; } // This is the previous Client that the originated credential was assigned to, will be used to set IsVault back to false. 

	/// <summary>
	/// Rebuilt on every read from the current Credential.ClientId, with a placeholder of Id 0 at
	/// index 0; for example, a client with folders A (5) and B (7) gives [No Folder Selected (0),
	/// A, B].
	/// </summary>
	private List<FolderView> Folders
	{
		get
		{
			var folders = _folderDataService.FromClient(Credential.ClientId).Select(f => new FolderView(f)).ToList();
			var noFolderView = new FolderView(new Folder
				{ Name = "No Folder Selected", Id = 0L });

			folders.Insert(0, noFolderView); // To add Do not use folder

			return folders;
		}
	}

	/// <summary>
	/// Queried again from the data service on every access, so each read returns new ClientView
	/// objects.
	/// </summary>
	private List<ClientView> Clients => _clientDataService.All().Select(client => new ClientView(client)).ToList();

	private List<CredentialTypeView> CredentialTypes
	{
		get
		{
			var credentialTypes = _credentialTypeDataService
				.All()
				.Select(credentialType => new CredentialTypeView(credentialType))
				.ToList();

			// Ordinal comparison sorts by character code, so "Zeta" comes before "alpha".
			credentialTypes.Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.Ordinal));

			return credentialTypes;
		}
	}

	/// <summary>
	/// A value of -1 means no explicit choice; SetCredentialType and SetFolder then keep whatever
	/// the picker currently shows.
	/// </summary>
	private long _currentCredentialTypeId = -1;

	private long _currentFolderId = -1;

	private void InitializePage(Credential credential, long? folderId)
	{
		CredentialHelper = new CredentialHelper(credential);

		_creatingFolder = false;

		BindingContext = Credential;

		// An Id above 0 means edit mode: the placeholder hints that a password exists, and a
		// missing password is fetched synchronously through the helper.
		if (Credential.Id > 0)
		{
			Title = "Edit Credential";
			tbxPassword.Placeholder = "••••••••••••••••";
			if (string.IsNullOrEmpty(Credential.Password))
			{
				Credential.Password = CredentialHelper.GetPasswordNonAsync();
			}
		}
		else
		{
			Title = "Add Credential";
			tbxDescription.Text = "";
			tbxUsername.Text = "";
			tbxPassword.Placeholder = "";
		}

		UpdateOnTheFlyButtons();

		_originalFolderId = folderId ?? Credential.FolderId;
		_currentFolderId = _originalFolderId;

		cmbFolder.ItemsSource = Folders;
		cmbFolder.ItemDisplayBinding = new Binding("Name");
		// Index 0 is the placeholder; it is replaced below if the credential or the caller names a
		// folder.
		cmbFolder.SelectedIndex = 0;

		if (Credential.IsNotRootFolder)
		{
			// select the credential's folder if it exists in the filtered folders list
			cmbFolder.SelectedItem = Folders.FirstOrDefault(x => x.Id == Credential.FolderId);
		}
		else if (folderId != null)
		{
			// select the active folder if it exists in the filtered folders list
			cmbFolder.SelectedItem = Folders.FirstOrDefault(x => x.Id == folderId);
		}

		cmbFolder.SelectedIndexChanged += CmbFolder_SelectedIndexChanged;

		// Without MyVault access, vault clients are left out of the client list.
		cmbClient.ItemsSource = _permissionDataService.MyVaultAccess ? Clients : Clients.Where(n => !n.IsVault).ToList();
		cmbClient.ItemDisplayBinding = new Binding("Name");
		if (Credential.ClientId != 0)
		{
			var selectedClient = Clients.FirstOrDefault(x => x.Id == Credential.ClientId);
			cmbClient.SelectedItem = selectedClient;
		}

		cmbClient.SelectedIndexChanged += CmbClient_SelectedIndexChanged;

		cmbCredentialType.ItemsSource = CredentialTypes;
		cmbCredentialType.ItemDisplayBinding = new Binding("Name");
		if (!string.IsNullOrEmpty(Credential.CredentialTypeName))
		{
			// Types are matched by name; when no name matches, the first type in sort order is
			// used, and its Id is copied into Credential.
			var selectedCredentialType = CredentialTypes.FirstOrDefault(x => x.Name == Credential.CredentialTypeName) ??
										 CredentialTypes.First();

			cmbCredentialType.SelectedItem = selectedCredentialType;
			Credential.CredentialTypeId = selectedCredentialType.Id;
		}

		cmbCredentialType.SelectedIndexChanged += CmbCredentialType_SelectedIndexChanged;

		// This runs before Toggled is attached, so setting the first state does not switch the
		// client.
		SetMyVaultToggle(Credential.ClientId);

		cbxIsVault.IsEnabled = _permissionDataService.MyVaultAccess;
		cbxIsVault.Toggled += CbxIsVault_Toggled;
		// PreviousClient is the client restored when the vault toggle is turned off.
		if (cbxIsVault.IsToggled)
		{
			// Find non-Vault clients that have a vault assigned.
			PreviousClient = Clients.FirstOrDefault(x => x != null && !x.IsVault && x.IsCompanyVault);
		}
		else
		{
			PreviousClient = Clients.FirstOrDefault(x => x.Id == Credential.ClientId);
		}

		// Turns LoadingImg from -360 to 1 over 2000 ms. The repeat callback returns true, so the
		// animation loops, and the finished callback resets it to -360.
		new Animation(v => LoadingImg.Rotation = v, -360, 1).Commit(this, "RotateLoop", 16, 2000, null, (v, b) => LoadingImg.Rotation = -360, () => true);

		if (Credential.Id > 0)
		{
			// This reduces to HasTotp || PasswordTotpAddRemove: an existing credential shows TOTP
			// if it already has a code or the user may add one. Otherwise the section is
			// collapsed.
			if (Credential.HasTotp || (!Credential.HasTotp && _permissionDataService.PasswordTotpAddRemove))
			{
				totpElement.Init(Credential.HasTotp, Credential.Id != 0 ? Credential.Id.ToString() : "", Credential.IsUserNotEmpty ? Credential.Username : string.Empty, true, _permissionDataService.PasswordTotpAddRemove);
				totpElement.beforeTOTPSave += BeforeTotpSave;
				totpElement.afterTOTPSave += AfterTotpSave;
			}
			else
			{
				stckTOTP.HeightRequest = 0;
				stckTOTP.IsVisible = false;
			}
		}
		else
		{
			// A new credential shows the TOTP section only when the user may add or remove codes.
			if (_permissionDataService.PasswordTotpAddRemove)
			{
				totpElement.Init(false, "", "", true, _permissionDataService.PasswordTotpAddRemove);
				totpElement.beforeTOTPSave += BeforeTotpSave;
				totpElement.afterTOTPSave += AfterTotpSave;
			}
			else
			{
				stckTOTP.HeightRequest = 0;
				stckTOTP.IsVisible = false;
			}
		}
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();

		// Since we lost form state when navigation above we need to finish saving.
		if (_creatingFolder || _creatingCredentialType)
		{
			_creatingFolder = false;
			_creatingCredentialType = false;
			UpdateCredentialFromUI();
		}
	}

	/// <summary>
	/// With -1 the picker's current item is kept; otherwise the type is looked up by id.
	/// ItemsSource is refreshed so newly created types appear. If the id is not found, only the
	/// list is refreshed and Credential is left unchanged.
	/// </summary>
	public void SetCredentialType(long credentialTypeId)
	{
		_currentCredentialTypeId = credentialTypeId;
		var currentCredentialType = cmbCredentialType.SelectedItem as CredentialTypeView;
		if (_currentCredentialTypeId != -1)
		{
			currentCredentialType =
				CredentialTypes.FirstOrDefault(x => x.Id == _currentCredentialTypeId);
		}

		cmbCredentialType.ItemsSource = CredentialTypes;

		if (currentCredentialType == null) return;

		Credential.CredentialTypeName = currentCredentialType.Name;
		Credential.CredentialTypeId = currentCredentialType.Id;
		cmbCredentialType.SelectedItem = currentCredentialType;
	}

	/// <summary>
	/// Works like SetCredentialType but for folders, using the list for the current client; an id
	/// not found for that client leaves Credential.FolderId unchanged.
	/// </summary>
	public void SetFolder(long folderId)
	{
		_currentFolderId = folderId;
		var currentFolder = cmbFolder.SelectedItem as FolderView;
		if (_currentFolderId != -1)
		{
			currentFolder = Folders.FirstOrDefault(x => x.Id == _currentFolderId);
		}

		cmbFolder.ItemsSource = Folders;

		if (currentFolder == null) return;

		Credential.FolderId = currentFolder.Id;
		cmbFolder.SelectedItem = currentFolder;
	}

	/// <summary>
	/// MyVault is a vault client that is not a company vault. The toggle is on only when the
	/// current client is that one; with no such client the toggle is left as it is.
	/// </summary>
	private void SetMyVaultToggle(long currentClientId)
	{
		var myVault = Clients.FirstOrDefault(x => x != null && x.IsVault && !x.IsCompanyVault);
		if (myVault != null)
		{
			cbxIsVault.IsToggled = currentClientId == myVault.Id;
		}
	}

	private void BeforeTotpSave(object? sender, EventArgs e)
	{
	}

	private void AfterTotpSave(object? sender, EventArgs e)
	{
		UpdateCredentialFromUI();
	}

	private void UpdateOnTheFlyButtons()
	{
		lblAddFolderOnTheFly.IsVisible = CredentialHelper.IsMyVault() || _permissionDataService.FolderAddEdit;
		lblAddCredentialTypeOnTheFly.IsVisible = _permissionDataService.CredentialTypesAddEdit;
	}

	/// <summary>
	/// When on, the first client with IsVault is selected; when off, PreviousClient is selected.
	/// </summary>
	private void CbxIsVault_Toggled(object? sender, ToggledEventArgs e)
	{
		cmbClient.SelectedItem = cbxIsVault.IsToggled
			? Clients.FirstOrDefault(x => x.IsVault)
			: PreviousClient;
	}

	/// <summary>
	/// A SelectedIndex of -1 means nothing is selected, for example after ItemsSource is replaced,
	/// so there is no item to read.
	/// </summary>
	private void CmbCredentialType_SelectedIndexChanged(object? sender, EventArgs e)
	{
		if (cmbCredentialType.SelectedIndex == -1) return;
		Credential.CredentialTypeName = (cmbCredentialType.SelectedItem as CredentialTypeView)?.Name;
		Credential.CredentialTypeId = ((CredentialTypeView)cmbCredentialType.SelectedItem).Id;
	}

	/// <summary>
	/// A new client reloads the folders and resets to the placeholder, so a folder from the
	/// previous client never stays selected. Only non-vault clients are stored as PreviousClient.
	/// </summary>
	private void CmbClient_SelectedIndexChanged(object? sender, EventArgs e)
	{
		if (cmbClient.SelectedIndex == -1) return;

		var client = (ClientView)cmbClient.SelectedItem;
		Credential.ClientId = client.Id;
		Credential.ClientName = client.Name;

		cmbFolder.ItemsSource = Folders;
		cmbFolder.SelectedIndex = 0;

		// Store any previous clients for reverting MyVault, so we can use CompanyVaults still, but it's hacked.
		if (!client.IsVault)
		{
			PreviousClient = client;
		}

		SetMyVaultToggle(client.Id);
		UpdateOnTheFlyButtons();
	}

	/// <summary>
	/// Keeps _currentFolderId in step so that UpdateCredentialFromUI restores this folder.
	/// </summary>
	private void CmbFolder_SelectedIndexChanged(object? sender, EventArgs e)
	{
		if (cmbFolder.SelectedIndex == -1) return;

		var folder = (FolderView)cmbFolder.SelectedItem;
		_currentFolderId = Credential.FolderId = folder.Id;
	}

	/// <summary>
	/// Shows the spinner first. A masked, empty box on a saved credential loads the stored password
	/// before the mask is flipped. TOTP code visibility follows the password, and a HeightRequest
	/// of -1 restores automatic sizing.
	/// </summary>
	private async void ShowPassword_Tapped(object? sender, EventArgs e)
	{
		await ToggleButton();
		var password = tbxPassword.Text ?? "";
		if (tbxPassword.IsPassword && string.IsNullOrEmpty(password) && Credential.Id > 0)
		{
			password = CredentialHelper.GetPasswordNonAsync();
		}

		await ViewPassword(password);

		if (stckTOTP.IsVisible)
		{
			totpElement.ToggleTOTPCode(!tbxPassword.IsPassword);
		}

		toglButton.HeightRequest = -1;
		credentialToglInd.HeightRequest = 0;
		credentialToglInd.IsRunning = false;
	}

	/// <summary>
	/// The 100 ms delay gives the spinner time to render before the work that follows.
	/// </summary>
	private async Task ToggleButton()
	{
		toglButton.HeightRequest = 0;
		credentialToglInd.HeightRequest = -1;
		credentialToglInd.IsRunning = true;
		await Task.Delay(100);
	}

	private async Task ViewPassword(string password)
	{
		tbxPassword.IsPassword = !tbxPassword.IsPassword;
		toglButton.Text = tbxPassword.IsPassword ? EyeIcon : CloseEyeIcon;

		tbxPassword.Text = password;

		await Task.Delay(100);
	}

	/// <summary>
	/// The randomize button keeps spinning until the token is cancelled after the API returns; the
	/// new password is shown masked.
	/// </summary>
	private async void RandomizePassword_Tapped(object? sender, EventArgs e)
	{
		var cts = new CancellationTokenSource();
		RotateElement(btnRandomize, cts.Token);
		var password = await _apiService.GetRandomPassword();
		tbxPassword.IsPassword = true;
		tbxPassword.Text = password;
		btnRandomize.Rotation = 0;
		toglButton.Text = EyeIcon;
		cts.Cancel();
	}

	/// <summary>
	/// Each pass turns 360 degrees over 800 ms and then snaps back to 0; the token is checked only
	/// between passes.
	/// </summary>
	private async Task RotateElement(VisualElement element, CancellationToken cancellation)
	{
		while (!cancellation.IsCancellationRequested)
		{
			await element.RotateTo(360, 800, Easing.Linear);
			await element.RotateTo(0, 0);
		}
	}

	/// <summary>
	/// Totp is true when a setup code is pending or a code is already set. A FolderId of 0 comes
	/// from the placeholder. The method returns the data service's result.
	/// </summary>
	private async Task<long?> SavePassword()
	{
		if (_permissionDataService.PasswordTotpAddRemove)
		{
			Credential.Totp = totpElement.HasTOTPSetupCode || totpElement.TOTPSet;
		}

		Credential.URL = CredentialHelper.FormatUrl(tbxURL.Text);
		Credential.FolderId = ((FolderView)cmbFolder.SelectedItem).Id;
		Credential.IsMyVault = CredentialHelper.IsMyVault();
		Credential.IsCompanyVault = CredentialHelper.IsCompanyVault();

		if (Credential.Id == 0)
		{
			return await _dataService.Add(Credential.Save());
		}

		return await _dataService.Update(Credential.Save());
	}

	/// <summary>
	/// Returns false when a delete or save fails; an old code is deleted before a new one is saved.
	/// </summary>
	private bool HandleTOTP(string credentialID)
	{
		var success = true;

		// User added a TOTP code
		if (totpElement.HasTOTPSetupCode)
		{
			// Were switching from an existing one, delete the old one first
			if (totpElement.IsCodeDeleted())
			{
				success = totpElement.DeleteCode();
			}

			// Try and save the new code
			if (success)
			{
				success = totpElement.SaveTOTP(credentialID, Credential.Username);
			}
		}
		// User just deleted a TOTP code
		else if (totpElement.IsCodeDeleted())
		{
			// Call Api to remove
			success = totpElement.DeleteCode();

			if (!success)
			{
				// Failed to reset, put it back, try again next save
				totpElement.ResetDeletedCode();
			}
		}

		return success;
	}

	// Basic Maui validation fails to work,  I do not know why. This validation is barebones is required because API will not save a credential without a password.
	private static bool CheckPassword(string password, out string errorMessage)
	{
		errorMessage = "";
		if (password.Length > 150)
		{
			errorMessage = "Password is too long, must be upto 150 characters.";

			return false;
		}

		// Both ends of the password are checked for a space; an empty password has neither.
		if (password.StartsWith(' ') || password.EndsWith(' '))
		{
			errorMessage = "Password cannot have leading or trailing white space.";

			return false;
		}

		return true;
	}

	/// <summary>
	/// Copies every control back into Credential. A null password box keeps the stored password,
	/// and the value falls back to an empty string. The type and folder are reapplied through the
	/// remembered ids.
	/// </summary>
	private void UpdateCredentialFromUI()
	{
		SetCredentialType(_currentCredentialTypeId);
		Credential.Notes = tbxNotes.Text;
		Credential.Description = tbxDescription.Text;
		Credential.URL = tbxURL.Text;
		Credential.Username = tbxUsername.Text;
		var client = ((ClientView)cmbClient.SelectedItem);
		Credential.ClientId = client.Id;
		Credential.ClientName = client.Name;
		// Both ?? operators matter: a null Text falls back to the stored password, and a null
		// stored password becomes an empty string.
		Credential.Password = (tbxPassword.Text ?? Credential.Password) ?? "";
		SetFolder(_currentFolderId);
	}

	/// <summary>
	/// Only the first AddEditCredential found in the navigation stack is removed.
	/// </summary>
	private void UpdateUI()
	{
		// Remove the AddEditCredential page from the stack, else the back button will come back to here.
		foreach (var navpage in Navigation.NavigationStack)
		{
			if (navpage?.GetType() == typeof(AddEditCredential))
			{
				Navigation.RemovePage(navpage);
				break;
			}
		}
	}
}
