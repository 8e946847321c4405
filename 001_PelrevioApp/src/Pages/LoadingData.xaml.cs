/*
 * Shows a loading page that spins an image endlessly, logs failures in construction or
 * disappearance through a resolved logger and rethrows them, and keeps the back button from
 * leaving.
 */
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Utilities;

namespace Pelrevio.App.Pages;

public partial class LoadingData : ContentPage
{
    private readonly ILogger _loggerService;

    protected override void OnAppearing()
    {
        (BindingContext as LoadingData)?.OnAppearing();
    }
    public LoadingData()
    {
        try
        {
            _loggerService =
                ServiceContainer.Resolve<ILogger>("loggerService", false);
            InitializeComponent();
            Device.BeginInvokeOnMainThread(() =>
            {
                // Rotates from -360 to 1 degrees over 2000 ms in 16 ms frames; the repeat callback
                // always returns true, so it loops.
                new Animation(v => LoadingImg.Rotation = v, -360, 1).Commit(this, "RotateLoop", 16, 2000, repeat: () => true, finished: (v, c) => LoadingImg.Rotation = -360);
            });
        }
        catch (Exception ex)
        {
            // The logger is still null if resolving it threw, hence the null check.
            _loggerService?.WriteLog("Pelrevio.LoadingData.LoadingData()", ex);
            throw;
        }


    }

    protected override void OnDisappearing()
    {
        try
        {
            base.OnDisappearing();
            (BindingContext as LoadingData)?.OnDisappearing();
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.LoadingData.OnDisappearing()", ex);
            throw;
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true marks the press as handled.
        return true;
    }
}
