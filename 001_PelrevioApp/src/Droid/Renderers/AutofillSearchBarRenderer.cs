/*
 * Adds nothing to the compatibility SearchBarRenderer it extends.
 */
using Android.Content;
using Microsoft.Maui.Controls.Compatibility.Platform.Android;

namespace Pelrevio.App.Droid.Renderers
{
    class AutofillSearchBarRenderer : SearchBarRenderer
    {
        public AutofillSearchBarRenderer(Context context) : base(context) { }
    }
}
