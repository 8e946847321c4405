/*
 * Works out whether the signed-in user must unlock, and runs the unlock. ProcessDeviceStatus maps
 * authentication and lock state to a UserStatus and broadcasts a matching message. For Locked, it
 * calls Unlock unless a modal page is already open. Unlock reads the saved security option and
 * pushes a PIN or biometric page, handing it the shared TaskCompletionSource. The awaited result
 * is whatever first settles that source.
 */
using Pelrevio.App.Pages.Security;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Utilities;
using Maui.Biometric;
using Maui.Biometric.Abstractions;

namespace Pelrevio.App.Utilities
{
  public class UnlockHelper
  {
    IAuthenticationService _authenticationService;
    IStateService _stateService;
    ISecurityService _securityService;
    IBroadcasterService _broadcasterService;
    ILogger _loggerService;

    /// <summary>
    /// Shared with the unlock pages and FingerScan. TrySetResult keeps only the first result and
    /// ignores later ones.
    /// </summary>
    TaskCompletionSource<bool> _task = new TaskCompletionSource<bool>();

    public UnlockHelper() {
      _authenticationService = ServiceContainer.Resolve<IAuthenticationService>("authenticationService");
      _stateService = ServiceContainer.Resolve<IStateService>("stateService");
      _securityService = ServiceContainer.Resolve<ISecurityService>("securityService");
      _broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService");
      _loggerService = ServiceContainer.Resolve<ILogger>("loggerService");
    }

    /// <summary>
    /// This constructor leaves _loggerService null, so every ?. logging call is skipped.
    /// </summary>
    public UnlockHelper(IAuthenticationService authenticationService, IStateService stateService, ISecurityService securityService, IBroadcasterService broadcasterService)
    {
      _authenticationService = authenticationService;
      _stateService = stateService;
      _securityService = securityService;
      _broadcasterService = broadcasterService;
    }

    public async Task<bool> Unlock() {
      // A fresh source per call, so a result set by an earlier unlock cannot answer this one.
      _task = new TaskCompletionSource<bool>();
      // The single & runs both awaits. If the user is not authenticated or not locked, nothing
      // needs unlocking and the result is true.
      if (await _authenticationService.IsAuthenticated() & await _securityService.IsLocked()) {
        SecurityOptions localUnlockSettings = await _stateService.GetSecurityOption();

        Page? dialog = null;

        try
        {
          // Any option other than PIN or Biometric unlocks at once, wherever the default
          // label sits.
          switch (localUnlockSettings)
          {
            default:
              {
                _task.TrySetResult(true);
                break;
              }
            case SecurityOptions.PIN:
            {
              dialog = new UnlockDialog(_task){ IsAuthenticating = true };
              // The modal goes on the last window's page. It receives _task, and Unlock waits
              // below until _task is settled.
              await Application.Current.Windows.Last().Page.Navigation.PushModalAsync(dialog);
              break;
            }
            case SecurityOptions.Biometric:
            {
              dialog = new UnlockBiometrics(_task);
              await Application.Current.Windows.Last().Page.Navigation.PushModalAsync(dialog);
              break;
            }
          }
        }
        catch (Exception ex)
        {
          _loggerService?.WriteLog(
            nameof(Pelrevio) + ".UnlockHelper." + nameof(this.Unlock) + "()",
            ex
          );
          // No dialog is there to settle the task, so the unlock counts as failed.
          _task.TrySetResult(false);
        }
      }
      else
      {
        _task.TrySetResult(true);
      }
      // With a PIN or biometric page shown, this await lasts until something settles _task.
      return await _task.Task;
    }

    /// <summary>
    /// Runs the platform biometric prompt, settles _task with its outcome and unlocks or locks the
    /// security service to match. As async void, callers cannot await it.
    /// </summary>
    private async void FingerScan()
    {
      var isUnlocked = false;

      // The flag stays true until the dispatcher timer below ticks, five seconds after the prompt
      // ends.
      App.SystemDialog = true;
      try
      {
        var result = await BiometricAuthentication.Current.AuthenticateAsync(new AuthenticationRequest("Authenticating!", "Scan finger now..."));

        _task.TrySetResult(result.Authenticated);

        if (result.Authenticated)
        {
          isUnlocked = true;

          await _securityService.Unlock();
        }
        else
        {
          await _securityService.Lock();
        }
      }
      catch (Exception ex)
      {
        _loggerService?.WriteLog(
          "Failed to authenticate on local finger authentication",
          ex
        );
      }

      // Sets false only when the catch ran before a result was set; after a normal prompt it has
      // no effect.
      _task.TrySetResult(isUnlocked);

      var timer = Application.Current.Dispatcher.CreateTimer();
      timer.Interval = TimeSpan.FromSeconds(5);
      timer.Tick += (s, e) =>
      {
        App.SystemDialog = false;
      };
      timer.Start();
    }

    public async Task<UserStatus> ProcessDeviceStatus()
    {
      try
      {
        UserStatus userStatus = await GetUserStatus();

        switch (userStatus)
        {
          case UserStatus.Nope:
          case UserStatus.Expired:
          {
            _broadcasterService.Send("LOGIN_CHOICE");
            break;
          }
          case UserStatus.Locked:
          {
            // A non-empty modal stack on the main page means a dialog is already showing, so no
            // second unlock page is pushed.
            if (Application.Current?.MainPage?.Navigation?.ModalStack?.Count > 0)
            {
              break;
            }
            if (!await Unlock())
            {
              _broadcasterService.Send("UNLOCK_FAILURE");
            }
            break;
          }
          case UserStatus.Authenticated:
          {
            _broadcasterService.Send("AUTHENTICATION_SUCCESS");
            break;
          }
        }
        return userStatus;
      }
      catch (Exception ex)
      {
        _loggerService?.WriteLog(
          $"{nameof(Pelrevio)}.UnlockHelper.{nameof(ProcessDeviceStatus)}()",
          ex
        );

        // An exception maps to Nope, but no LOGIN_CHOICE message goes out on this path.
        return UserStatus.Nope;
      }
    }

    #region Private Methods
    private async Task<UserStatus> GetUserStatus(string userId = null)
    {
        if (await _authenticationService.IsAuthenticated())
        {
            // Authenticated and locked gives Locked, otherwise Authenticated. Unauthenticated
            // gives Nope, so Expired never comes from here.
            return await _securityService.IsLocked() ? UserStatus.Locked : UserStatus.Authenticated;
        }

        return UserStatus.Nope;
    }

    #endregion
  }
}
