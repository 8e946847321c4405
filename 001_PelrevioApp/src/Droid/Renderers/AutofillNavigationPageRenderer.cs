/*
 * Colors the status bar with the app's ColorSecondary resource each time the navigation page
 * element changes.
 */
using Android.Content;
using Microsoft.Maui.Controls.Compatibility.Platform.Android;
using Microsoft.Maui.Controls.Compatibility.Platform.Android.AppCompat;
using Microsoft.Maui.Controls.Platform;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace Pelrevio.App.Droid.Renderers
{
    class AutofillNavigationPageRenderer : NavigationPageRenderer
    {
        public AutofillNavigationPageRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<Microsoft.Maui.Controls.NavigationPage> e)
        {
            base.OnElementChanged(e);
            // Expects the current activity to be a MainActivity and ColorSecondary to be a Color
            // resource; otherwise the cast or the resource lookup throws.
            var activity = (MainActivity) Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            Android.Graphics.Color color = ((Microsoft.Maui.Graphics.Color) Microsoft.Maui.Controls.Application.Current.Resources["ColorSecondary"]).ToAndroid();
            activity.Window.SetStatusBarColor(color);
        }
    }
}
