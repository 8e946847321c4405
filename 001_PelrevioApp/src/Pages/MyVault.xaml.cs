using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models.Domain;
using Pelrevio.Core.Utilities;

namespace Pelrevio.App.Pages;

public partial class MyVault : VaultBase
{
	private readonly ILogger _loggerService;
	private readonly IBroadcasterService _broadcasterService;

	/// <summary>
	/// This page always reports itself as the personal vault and never as the company vault;
	/// VaultBase can read these flags.
	/// </summary>
	public override bool IsPersonalVault { get => true; }
    public override bool IsCompanyVault { get => false; }

    public MyVault()
	{
        _loggerService = ServiceContainer.Resolve<ILogger>("loggerService");
        _broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService");	

        InitializeComponent();

        // The handler stays subscribed under "MyVault" for the page's lifetime; only
        // AUTHENTICATION_SUCCESS messages trigger a reload.
        _broadcasterService.Subscribe("MyVault", ProcessBroadcastServiceMessage);
	}

	private async void ProcessBroadcastServiceMessage(Message message)
	{
		try
		{
			if (message.Command == "AUTHENTICATION_SUCCESS")
			{
				// The reload touches the UI, so it is marshalled to the main thread whichever
				// thread raised the broadcast.
				await MainThread.InvokeOnMainThreadAsync(async () =>
				{
                    OnAuthenticated();                
                });
            }
        }
		catch (Exception ex)
		{            
            _loggerService.WriteLog("Pelrevio.MyVault.ProcessBroadcastServiceMessage()", ex);
        }
	}

	/// <summary>
	/// async void: exceptions from LoadMyVault are caught and logged here, since no caller
	/// awaits this method.
	/// </summary>
	async void OnAuthenticated()
	{
        try
        {
            await LoadMyVault();
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.MyVault.OnAuthenticated()", ex);
        }
    }

    /// <summary>
    /// Loads the personal vault's credentials, as OnAppearing does, unless the user has no access
    /// to the vault.
    /// </summary>
    private Task LoadMyVault()
    {
        long clientId = ClientDataService.GetMyVault()?.Id ?? 0;

        if (clientId > 0 && ServiceContainer.Resolve<IPermissionDataService>("permissionDataService").MyVaultAccess)
        {
            InitializeCredentials(clientId);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called immediately before the page becomes visible to the user.
    /// </summary>
    protected override async void OnAppearing()
	{
        try
        {
            // Credentials load only while no client with a nonzero Id is set, so later appearances
            // skip the reload.
            if (this.BaseClient == null || this.BaseClient.Id == 0)
            {
				// A missing vault yields 0, which skips loading.
				long clientId = ClientDataService.GetMyVault()?.Id ?? 0;

                if (clientId > 0)
				{				
					//Process credentials
					InitializeCredentials(clientId);
				}
            }

            base.OnAppearing();
        }
        catch (Exception ex)
        {
            this._loggerService?.WriteLog("Pelrevio.MyVault.OnAppearing()", ex);
            // Rethrowing from async void surfaces the error on the synchronization context after
            // logging it.
            throw;
        }
    } 
}
