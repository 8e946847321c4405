/*
 * Mirrors whether the device's autofill service is enabled on a toggle, and opens the system
 * autofill settings when the toggle is used. Each appearance starts a timer that re-reads the
 * state every two seconds.
 */
namespace Pelrevio.App.Pages;

public partial class AndroidAutofillSettings : ContentPage
{
    DateTime _startTime;
    bool CurrentlySettingToggleState = false;

    public AndroidAutofillSettings()
    {
        InitializeComponent();
        UpdateEnabled();
    }

    protected override void OnAppearing()
    {
        UpdateEnabled();
        _startTime = DateTime.Now;
        var dispatchTimer = Dispatcher.CreateTimer();
        dispatchTimer.Interval = TimeSpan.FromSeconds(2);
        dispatchTimer.Tick += (sender, e) =>
        {
            // Polling lasts one minute from the latest appearance, since each appearance resets
            // the shared start time; a later tick stops its own timer.
            if (DateTime.Now - _startTime <= TimeSpan.FromMinutes(1))
            {
                UpdateEnabled();
            }
            else
            {
                dispatchTimer.Stop();
            }
        };
        dispatchTimer.Start();
    }

    void UpdateEnabled()
    {
        // The flag tells btnOpenAutofillSettings_Clicked to ignore this change made by code,
        // rather than open the settings page.
        CurrentlySettingToggleState = true;
        BtnOpenAutofillSettings.IsToggled = Core.Utilities.ServiceContainer.Resolve<Core.Services.IDeviceAction>("deviceAction", false).AutofillEnabled();
        CurrentlySettingToggleState = false;
    }

    void btnOpenAutofillSettings_Clicked(object sender, EventArgs e)
    {
        if (!CurrentlySettingToggleState)
        {
            Core.Utilities.ServiceContainer.Resolve<Core.Services.IDeviceAction>("deviceAction", false).OpenAutofillSettingsPage();
        }
    }
}
