/*
 * Hides the on-screen keyboard for the current MAUI activity, using the window token of whichever
 * view holds focus.
 */
using Android.App;
using Android.Content;
using Android.Views.InputMethods;
using Pelrevio.Core.Abstractions.Legacy;

namespace Pelrevio.App.Droid.Renderers
{
    public class KeyboardHelper : IKeyboardHelper
    {
        public void HideKeyboard()
        {
            var inputMethodManager = Android.App.Application.Context.GetSystemService(Context.InputMethodService) as InputMethodManager;
            var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            // Nothing happens when the input service or the current activity is unavailable.
            if (inputMethodManager != null && activity != null)
            {
                var token = activity.CurrentFocus?.WindowToken;
                inputMethodManager.HideSoftInputFromWindow(token, HideSoftInputFlags.None);
            }
        }
    }
}
