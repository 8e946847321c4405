/*
 * Runs the main launcher activity of the MAUI app. It records the most recently created instance
 * in a static property and, on resume, starts MainActivity again from that instance when the
 * recorded instance is a different one.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Hardware.Biometrics;
using Android.Views;
using Microsoft.Maui;
using Plugin.CurrentActivity;
using Microsoft.Maui.Controls.Compatibility.Platform.Android;

namespace Pelrevio.App.Droid;

/// <summary>
/// The listed configuration changes are handled by the running activity instead of recreating it.
/// </summary>
[Activity(Label = "Pelrevio", Icon = "@drawable/Icon", Theme = "@style/MainTheme", LaunchMode = LaunchMode.SingleTop, MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    public static MainActivity CurrentActivity { get; private set; }
    protected override void OnCreate(Bundle savedInstanceState)
    {
        // Set before base.OnCreate, so the property already points at this instance while the app
        // is being built.
        CurrentActivity = this;

        base.OnCreate(savedInstanceState);

        SetTheme(Resource.Style.MainTheme);
    }

    protected override void OnResume()
    {
        base.OnResume();

        if (CurrentActivity != null && CurrentActivity != this)
        {
            StartActivity(new Intent(CurrentActivity, typeof(MainActivity)));
        }
    }

    public override void OnBackPressed()
    {
        //disable back button on Android
    }
}
