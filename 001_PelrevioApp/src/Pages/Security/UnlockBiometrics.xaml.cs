/*
 * Shows a biometric prompt when the page appears. A successful scan unlocks the security service,
 * broadcasts "UNLOCK_SUCCESS" and completes the optional awaiting task with true. A failed scan
 * reveals a failure label and a retry button that runs the same scan again.
 */
using Maui.Biometric;
using Maui.Biometric.Abstractions;
using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Utilities;

namespace Pelrevio.App.Pages.Security;

public partial class UnlockBiometrics : ContentPage
{
	IBroadcasterService _broadcasterService;
    ISecurityService _securityService;

    public long LogoId { get { return AppSettings.LogoId; } }

    /// <summary>
    /// Set only by the second constructor, so it stays null when the page is built without a task.
    /// </summary>
    TaskCompletionSource<bool> _task { get; set; }

	public UnlockBiometrics()
	{
		InitializeComponent();
        _broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService");
        _securityService = ServiceContainer.Resolve<ISecurityService>("securityService");
        BindingContext = this;
        // Retry stays hidden until the first scan in OnAppearing fails.
        BtnRetry.IsVisible = false;
    }

    public UnlockBiometrics(TaskCompletionSource<bool> task) : this()
    {
        _task = task;
    }

    protected override async void OnAppearing()
    {
        if (await UnlockDevice() == false)
        {
            LblUnlockFailed.IsVisible = true;
            BtnRetry.IsVisible = true;
            return;
        }

        await SuccessfulUnlock();
    }

    private async void BtnRetry_Clicked(object sender, EventArgs e)
    {
        if (await UnlockDevice() == false)
        {
            return;
        }
        await SuccessfulUnlock();
    }

    async Task<bool> UnlockDevice()
    {
        await Task.Delay(Constants.UnlockDelayMs);
        var authRequestConfig = new AuthenticationRequest("Authenticating!", "Scan finger now...");

        var result = await BiometricAuthentication.Current.AuthenticateAsync(authRequestConfig);
        // Only Authenticated is read, so any other outcome counts as a failed unlock.
        return result.Authenticated;
    }

    async Task SuccessfulUnlock()
    {
        await _securityService.Unlock();
        await Task.Delay(Constants.UnlockDelayMs);
        _broadcasterService.Send("UNLOCK_SUCCESS");
        // TrySetResult leaves an already-completed task unchanged instead of throwing, so a
        // repeated unlock is harmless.
        _task?.TrySetResult(true);
    }
}
