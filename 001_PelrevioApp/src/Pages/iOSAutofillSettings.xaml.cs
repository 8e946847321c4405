/*
 * Shows one of two stacks depending on whether the device service reports autofill as enabled. The
 * view refreshes on construction, on each appearance, and then every two seconds until a minute
 * after the latest appearance. The button asks the same service to open the system autofill
 * settings page.
 */
using Pelrevio.Core.Utilities;
using Pelrevio.Core.Services;

namespace Pelrevio.App.Pages;

public partial class iOSAutofillSettings : ContentPage
{
    DateTime TimerStart;

    public iOSAutofillSettings()
    {
        InitializeComponent();
        UpdateSettingsView();
    }

    protected override void OnAppearing()
    {
        UpdateSettingsView();
        TimerStart = DateTime.Now;

        // Returning false from the callback stops this timer, which happens on the first tick more
        // than one minute after TimerStart.
        Device.StartTimer(TimeSpan.FromSeconds(2), () =>
        {
            if (DateTime.Now - TimerStart > TimeSpan.FromMinutes(1))
            {
                return false;
            }

            UpdateSettingsView();
            return true;
        });
    }

    private void UpdateSettingsView()
    {
        var deviceAction = ServiceContainer.Resolve<IDeviceAction>("deviceAction", false);

        if (deviceAction.AutofillEnabled())
        {
            // A HeightRequest of -1 clears any explicit height so the visible stack sizes itself,
            // while 0 collapses the hidden one.
            stkAutofillOn.HeightRequest = -1;
            stkAutofillOn.IsVisible = true;
            stkAutofillOff.HeightRequest = 0;
            stkAutofillOff.IsVisible = false;
        }
        else
        {
            stkAutofillOn.HeightRequest = 0;
            stkAutofillOn.IsVisible = false;
            stkAutofillOff.HeightRequest = -1;
            stkAutofillOff.IsVisible = true;
        }
    }

    private void btnOpenSettingsClicked(object sender, EventArgs e)
    {
        var deviceAction = ServiceContainer.Resolve<IDeviceAction>("deviceAction", false);
        deviceAction.OpenAutofillSettingsPage();
    }
}
