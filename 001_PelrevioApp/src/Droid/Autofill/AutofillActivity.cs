/*
 * Starts the app for an autofill selection: the domain and tags that AutofillHelper put on the
 * launch intent are copied into shared AppSettings, together with a session flag, before the MAUI
 * activity is created.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using System.Collections.Generic;
using Android.Webkit;
using Android.Runtime;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Java.Interop;
using static Android.Provider.ContactsContract;
using Application = Android.App.Application;
using Intent = Android.Content.Intent;
using Microsoft.Maui.Controls.Compatibility.Platform.Android;
using System.Linq;
using Pelrevio.Core.Utilities;

namespace Pelrevio.App.Droid.Autofill
{
    [Activity(Label = "AutofillActivity", Theme = "@style/Maui.SplashTheme", NoHistory = true)]
    public class AutofillActivity : MauiAppCompatActivity
    {

        protected override void OnCreate(Bundle savedInstanceState)
        {
            if(this.Intent?.Extras == null)
            {
                return;
            }

            // These are set before base.OnCreate, so they are already in place while it builds the
            // app; absent extras give an empty domain and an empty tag list.
            Core.AppSettings.AutofillSession = true;
            Core.AppSettings.AutofillDomain = this.Intent.Extras.GetString("AutofillDomain") ?? string.Empty;
            Core.AppSettings.AutofillDomainTags = this.Intent?.Extras?.GetStringArray("AutofillTags")?.ToList() ?? new List<string>();

            base.OnCreate(savedInstanceState);
        }
    }
}
