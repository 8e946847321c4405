/*
 * Builds the responses Android's autofill framework shows for a form, and records which credential
 * was used for a URL. AutofillService first asks for a launch PendingIntent, then for credentials
 * matching the page's tags, then for a FillResponse. An unlocked response holds a header entry
 * that opens AutofillActivity followed by one entry per credential. A locked response holds a
 * single entry that also opens the activity. Instance state is limited to the two data services
 * and a counter for PendingIntent request codes.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Service.Autofill;
using Android.Views;
using Android.Views.Autofill;
using Android.Widget;
using Pelrevio.App.Droid;
using Pelrevio.App.Droid.Autofill;
using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Tasks;
using static Android.App.Assist.AssistStructure;
using Application = Android.App.Application;
using Button = Android.Widget.Button;
using View = Android.Views.View;
using WindowManagerFlags = Android.Views.WindowManagerFlags;
using Java.Lang;
using Android.Media;
using Android.Accounts;
using Android.Text;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using DialogInterface = Android.Content.DialogInterface;
using Android.Hardware.Display;
using Java.Security;
using Microsoft.Maui.Controls;
using Android.Media.Session;
using Android.Provider;
using Android.Hardware;
using static Android.Provider.UserDictionary;
using Org.Json;
using Android.PrintServices;
using static Android.App.ActivityManager;
using Android.Hardware.Lights;
using Android.Print;
using Google.Android.Material.TextField;
using Core = Pelrevio.Core;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Utilities;
using Pelrevio.Core.Utilities.Legacy;

namespace Pelrevio.App.Droid.Autofill
{
    public class AutofillHelper
    {
        private readonly IAutofillDataService _autofillDataService;
        private readonly ICredentialDataService _credentialDataService;

        private const string PackageName = "com.pelrevio.ocular";
        /// <summary>
        /// Request code for each new PendingIntent; incrementing it on every call keeps intents
        /// that differ only in extras from replacing each other under UpdateCurrent.
        /// </summary>
        private int _pendingIntentId = 0;

        /// <summary>
        /// Caps the credential entries per response; e.g. eight distinct matches are cut to the
        /// first five.
        /// </summary>
        const int SuggestionLimit = 5;

        /// <summary>
        /// Packages allowed to supply a web URL; the service returns no suggestions for a web page
        /// in any other app.
        /// </summary>
        public static List<string> Browsers = new List<string>
        {
            "com.android.chrome",
            "com.duckduckgo.mobile.android",
            "com.opera.mini.native",
            "org.mozilla.focus",
            "org.mozilla.klar"
        };

        public static List<string> BlacklistUris = new List<string>
        {
            "androidapp://android",
            "androidapp://com.android.settings",
            "androidapp://com.android.systemui",
            "androidapp://com.oneplus.applocker",
            "androidapp://com.pelrevio.ocular",
            "androidapp://com.x8bit.bitwarden"
        };

        public AutofillHelper(IAutofillDataService autofillDataService, ICredentialDataService credentialDataService)
        {
            _autofillDataService = autofillDataService;
            _credentialDataService = credentialDataService;
        }

        /// <summary>
        /// Records that a credential was used for a URL. With no association yet and a known
        /// credential, it adds one with TimesUsed 1. With an existing association, it increments
        /// TimesUsed inside a write. When both lookups return null, it does nothing. Being async
        /// void, its failures cannot be awaited or caught by the caller, and a non-numeric id makes
        /// Int64.Parse throw before any lookup.
        /// </summary>
        public async void LinkCredentialToUrl(string credentialId, string url)
        {
            var credId = Int64.Parse(credentialId);

            var credential = await _credentialDataService.FindAsync(credId);
            var associatedCredentials = await _autofillDataService?.AllAsync();

            AutofillAssociation? existing = await _autofillDataService.FindAsync(credId, url);

            if (existing == null && credential != null)
            {
                long newId = 1;
                long? lastId = associatedCredentials.LastOrDefault()?.Id ?? -1;
                if (lastId > 0)
                {
                    newId = (long)lastId + 1;
                }
                var newLink = new AutofillAssociation
                {
                    Username = credential.Username,
                    Password_Id = credId,
                    URL = url,
                    TimesUsed = 1
                };
                await _autofillDataService.Add(newLink);
            }
            else if (existing != null)
            {
                await _autofillDataService?.WriteAsync(() =>
                {
                    existing.TimesUsed++;
                    // Add with update:true writes the changed object back by its key, and Refresh
                    // brings the Realm up to date with that write; both are skipped when the
                    // object has no Realm.
                    existing.Realm?.Add(existing, update: true);
                    existing.Realm?.Refresh();
                });
            }
        }

        /// <summary>
        /// Builds the intent that opens AutofillActivity, carrying the URL reduced by
        /// RootDomain.Get and the tags as a string array, the extras that activity reads.
        /// </summary>
        public PendingIntent? CreateAutofillPageIntent(Context context, string url, List<string> tags)
        {
            var intent = new Intent(context, typeof(AutofillActivity));
            _pendingIntentId++;

            intent.PutExtra("SelectingPasswordForAutoSelect", true);
            intent.PutExtra("AutofillDomain", Core.Utilities.Legacy.RootDomain.Get(url));
            intent.PutExtra("AutofillTags", tags.ToArray());

            PendingIntentFlags flags = PendingIntentFlags.UpdateCurrent;
            // From Android 12 a PendingIntent must state its mutability; Mutable lets the autofill
            // framework add its extras to the authentication intent when it fires.
            if (Build.VERSION.SdkInt > BuildVersionCodes.R)
            {
                flags = PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable;
            }

            return PendingIntent.GetActivity(context, _pendingIntentId, intent, flags);
        }

        [ObsoletedOSPlatform("android33.0")]
        [SupportedOSPlatform("android26.0")]
        public FillResponse CreateFillResponse(PendingIntent pendingIntent, AutofillId? usernameNode, List<AutofillId> passwordAutofillIds, List<Core.Models.Credential> credentials)
        {
            // The header dataset is added first, so it appears as the first row above the
            // credential rows.
            var responseBuilder = new FillResponse.Builder();

            var headerDataSet = CreateDataSetHeader(pendingIntent, usernameNode, passwordAutofillIds);
            responseBuilder.AddDataset(headerDataSet);

            foreach (var credential in credentials)
            {
                var dataSet = CreateDataSetCredential(usernameNode, passwordAutofillIds, credential);
                responseBuilder.AddDataset(dataSet);
            }

            return responseBuilder.Build();
        }

        [SupportedOSPlatform("android26.0")]
        public FillResponse CreateFillResponseWithoutCredentials(PendingIntent pendingIntent, AutofillId? usernameNode, List<AutofillId> passwordAutofillIds, KeyValuePair<string, string> values)
        {
            var responseBuilder = new FillResponse.Builder();

            var dataSet = CreateDataSetCallToAction(pendingIntent, passwordAutofillIds, usernameNode, values);
            responseBuilder.AddDataset(dataSet);

            return responseBuilder.Build();
        }

        /// <summary>
        /// Removes duplicate credentials by Id, keeping the first of each, and then keeps at most
        /// SuggestionLimit; e.g. matches with Ids 3, 3, 7 become 3, 7.
        /// </summary>
        public async Task<List<Core.Models.Credential>> GetCredentialsForAutofill(List<string> tags)
        {
            var credentials = await AutofillDataHelper.GetCredentialsAssociatedWithTags(tags, _autofillDataService, _credentialDataService);
            credentials = credentials.GroupBy(x => x.Id).Select(y => y.First()).ToList();
            if (credentials.Count > SuggestionLimit)
            {
                credentials = credentials.GetRange(0, SuggestionLimit);
            }
            return credentials;
        }

        [ObsoletedOSPlatform("android33.0")]
        [SupportedOSPlatform("android26.0")]
        static Dataset? CreateDataSetHeader(PendingIntent? pendingIntent, AutofillId? usernameNode, List<AutofillId> passwordAutofillIds)
        {
            // Setting authentication makes choosing this row launch the pending intent rather than
            // fill the fields with the placeholder text.
            var datasetBuilder = new Dataset.Builder();

            datasetBuilder.SetAuthentication(pendingIntent.IntentSender);

            // One header view is shared by the username field and every password field.
            var remoteView = new RemoteViews(PackageName, Resource.Layout.autofill_header);

            if (usernameNode != null)
            {
                datasetBuilder.SetValue(usernameNode, AutofillValue.ForText("Autofill with Pelrevio"), remoteView);
            }

            foreach (var passwordAutofillId in passwordAutofillIds)
            {
                datasetBuilder.SetValue(passwordAutofillId, AutofillValue.ForText("Autofill with Pelrevio"), remoteView);
            }

            return datasetBuilder.Build();
        }

        [ObsoletedOSPlatform("android33.0")]
        [SupportedOSPlatform("android26.0")]
        static Dataset? CreateDataSetCredential(AutofillId? usernameNode, List<AutofillId>? passwordNodes, Core.Models.Credential credential)
        {
            var datasetBuilder = new Dataset.Builder();

            var remoteView = new RemoteViews(PackageName, Resource.Layout.autofill_dataset_item);

            remoteView.SetTextViewText(Resource.Id.autofillItemDescription, credential.Description);
            remoteView.SetTextViewText(Resource.Id.autofillItemUsername, credential.Username);

            if (usernameNode != null)
            {
                datasetBuilder.SetValue(usernameNode, AutofillValue.ForText(credential.Username), remoteView);
            }
            if (passwordNodes != null && passwordNodes.Count > 0)
            {
                // Resolved from the service container because this static method cannot reach the
                // instance fields.
                var credentialDataService = Core.Utilities.ServiceContainer.Resolve<Core.Abstractions.DataService.ICredentialDataService>("credentialDataService");

                var password = credentialDataService.GetPasswordNonAsync(credential);
                if (password != null)
                {
                    // Only the first password field is filled; a null password leaves the row
                    // filling just the username.
                    datasetBuilder.SetValue(passwordNodes[0], AutofillValue.ForText(password), remoteView);
                }
            }
            return datasetBuilder.Build();
        }

        [ObsoletedOSPlatform("android33.0")]
        [SupportedOSPlatform("android26.0")]
        static Dataset? CreateDataSetCallToAction(PendingIntent pendingIntent, List<AutofillId>? passwordNodes, AutofillId? usernameNode, KeyValuePair<string, string> values)
        {
            // Key is both the row label and the username value, while Value goes into every
            // password field; e.g. WithoutAuth puts the same text in all of them.
            var remoteView = new RemoteViews(PackageName, Resource.Layout.autofill_dataset_item);

            remoteView.SetTextViewText(Resource.Id.autofillItemDescription, values.Key);

            var datasetBuilder = new Dataset.Builder();
            if (usernameNode != null)
            {
                datasetBuilder.SetValue(usernameNode, AutofillValue.ForText(values.Key), remoteView);
            }

            foreach (var passwordAutofillId in passwordNodes)
            {
                datasetBuilder.SetValue(passwordAutofillId, AutofillValue.ForText(values.Value), remoteView);
            }

            // As with the header, picking this row launches the pending intent instead of filling
            // the fields.
            datasetBuilder.SetAuthentication(pendingIntent.IntentSender);

            return datasetBuilder.Build();
        }
    }
}
