/*
 * Applies RxButton's horizontal and vertical text alignment to the native MaterialButton as
 * gravity flags. This happens once when the handler connects and again whenever the horizontal
 * alignment property changes.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Media;
using Android.Views;
using Android.Widget;
using Google.Android.Material.Button;
using Microsoft.Maui.Controls.Compatibility.Platform.Android;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Pelrevio.App.Controls;
using TextAlignment = Microsoft.Maui.TextAlignment;

namespace Pelrevio.App.Platforms.Android.Handlers;

public class RxButtonHandler : ButtonHandler
{
    protected override void ConnectHandler(MaterialButton platformView)
    {
        base.ConnectHandler(platformView);

        // Perform any initialization or customization here
        OnTextAlignmentPropertyChanged();
    }

    public override void UpdateValue(string property)
    {
        base.UpdateValue(property);

        // Base UpdateValue runs first, so the standard property mapping is done before the gravity
        // is set.
        if (property == RxButton.HorizontalTextAlignmentProperty.PropertyName)
        {
            OnTextAlignmentPropertyChanged();
        }
    }

    private void OnTextAlignmentPropertyChanged()
    {
        // Views that are not an RxButton keep their gravity unchanged.
        if (VirtualView is RxButton button)
        {
            // Start and End map to Start and End horizontally and to Top and Bottom vertically,
            // and any other value falls back to Center; e.g. Start with End gives Start | Bottom,
            // text at the start edge and the bottom.
            var horizontalGravity = button.HorizontalTextAlignment switch
            {
                TextAlignment.Start => GravityFlags.Start,
                TextAlignment.Center => GravityFlags.CenterHorizontal,
                TextAlignment.End => GravityFlags.End,
                _ => GravityFlags.Center
            };

            var verticalGravity = button.VerticalTextAlignment switch
            {
                TextAlignment.Start => GravityFlags.Top,
                TextAlignment.Center => GravityFlags.CenterVertical,
                TextAlignment.End => GravityFlags.Bottom,
                _ => GravityFlags.Center
            };

            PlatformView.Gravity = horizontalGravity | verticalGravity;
        }
    }
}
