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
            if (inputMethodManager != null && Android.App.Application.Context is Activity)
            {
                var token = (Android.App.Application.Context as Activity)?.CurrentFocus?.WindowToken;
                inputMethodManager.HideSoftInputFromWindow(token, 0);
            }
        }
    }
}
