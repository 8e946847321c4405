/*
 * Shows a lock screen that, when it appears, either offers a choice of lock mode, runs an unlock
 * attempt, or broadcasts "UNLOCK_SUCCESS" at once. Choosing PIN opens a modal dialog. Choosing
 * biometric checks that the hardware is available, scans, and saves Biometric or None depending on
 * the outcome. Choosing none saves None and unlocks. Every unlock attempt goes through UnlockApp,
 * which hides the retry button while it runs and shows it again only on failure.
 */
using System.Threading.Tasks;
using Maui.Biometric;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core;
using Maui.Biometric.Abstractions;
using Pelrevio.Core.Utilities;
using Pelrevio.App.Utilities;

#nullable disable
namespace Pelrevio.App.Pages.Security;

public partial class UnlockSelection : Microsoft.Maui.Controls.ContentPage
{
    private readonly ISecurityService _securityService;
    private readonly IBroadcasterService _broadcasterService;

    public long LogoId => AppSettings.LogoId;

    public UnlockSelection()
    {
        this._securityService = ServiceContainer.Resolve<ISecurityService>("securityService");
        this._broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService");
        this.InitializeComponent();
        var _ = AppSettings.LogoId;
        // The page is its own binding source, so XAML can bind to LogoId.
        this.BindingContext = this;
    }

    protected override async void OnAppearing()
    {
        // The setup check comes first: a page that still needs setup shows the mode panel and
        // makes no unlock attempt.
        if (await _securityService.NeedsSetup())
        {
            PanelSecurity.IsVisible = true;
            btnAuthenticate.IsVisible = false;
            return;
        }

        if (await _securityService.IsLocked())
        {
            btnAuthenticate.IsVisible = true;
            await UnlockApp();
            return;
        }

        // When no setup is needed and nothing is locked, success is announced without a prompt.
        _broadcasterService.Send("UNLOCK_SUCCESS");
    }

    private async void TapGestureRecognizer_Tapped_PIN(System.Object sender, System.EventArgs e)
    {
        await RunPIN();
    }

    private async void TapGestureRecognizer_Tapped_TOUCH(System.Object sender, System.EventArgs e)
    {
        await RunTouchID();
    }

    private void TapGestureRecognizer_Tapped_NONE(System.Object sender, System.EventArgs e)
    {
        RunNone();
    }

    private async void Handle_Clicked(System.Object sender, System.EventArgs e)
    {
        await UnlockApp();
    }

    private async void RunNone()
    {
        await _securityService.Setup(SecurityOptions.None);
        await UnlockApp();
    }
    
    private async Task UnlockApp()
    {
        // The button stays hidden during the attempt and reappears only if Unlock returns false,
        // so the user can retry.
        btnAuthenticate.IsVisible = false;

        var unlocker = new UnlockHelper();

        if (await unlocker.Unlock())
        {
            _broadcasterService.Send("UNLOCK_SUCCESS");
        }
        else
        {
            btnAuthenticate.IsVisible = true;
        }
    }

    private async Task RunPIN()
    {
        // The dialog completes this source. The modal is popped here only when the result is true.
        var authResult = new TaskCompletionSource<bool>();
        var authDialog = new UnlockDialog(authResult)
        {
            IsAuthenticating = false
        };
        await Navigation.PushModalAsync(authDialog);

        var authenticated = await authResult.Task;
        if (authenticated)
        {
            await Navigation.PopModalAsync(false);
        }
    }

	private async Task RunTouchID()
    {
        var availableTask = Task.Run(() => BiometricAuthentication.Current.IsAvailableAsync(AuthenticationStrength.Strong));
        // Blocks until the availability check finishes, then reads its result synchronously.
        availableTask.Wait();

        if (!availableTask.Result)
        {
            // With no biometrics available, the mode is saved as None before the alert, and no
            // unlock runs.
            await _securityService.Setup(SecurityOptions.None);
            await DisplayAlert("Touch/Face ID not Available", "Touch/Face ID is not available on this device. Please select a different mode...", "OK");
            return;
        }

        var result = await BiometricAuthentication.Current.AuthenticateAsync(
                new AuthenticationRequest("Authenticating!", "Scan finger now...")
        );


        if (!result.Authenticated)
        {
            // A failed or cancelled scan saves None and leaves the app locked.
            await _securityService.Setup(SecurityOptions.None);
            return;
        }

        // Biometric is saved only after a successful scan, followed by the normal unlock.
        await _securityService.Setup(SecurityOptions.Biometric);
        await UnlockApp();
    }
}
