/*
 * Decides, for each autofill request, whether to offer suggestions and which ones. It finds
 * username and password fields in the requesting screen's view structure, derives a URL and tags
 * for that screen, and hands them to AutofillHelper. An unlocked vault gets matching credentials
 * plus a header row, and a locked vault gets one row that opens the app. Requests from this app,
 * blacklisted packages, screens without login fields and web pages outside the listed browsers
 * receive a null response, which shows no suggestions.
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
using Core = Pelrevio.Core;
using Pelrevio.App.Droid;
using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using static Android.App.Assist.AssistStructure;
using Application = Android.App.Application;
using Button = Android.Widget.Button;
using View = Android.Views.View;
using WindowManagerFlags = Android.Views.WindowManagerFlags;
using Android.Content.PM;
using Org.Json;
using Android.Views.InputMethods;
using Org.Xmlpull.V1;
using Microsoft.Maui.Controls;
using Java.Util.Logging;
using Javax.Xml.Validation;
using Pelrevio.Core.Abstractions.DataService;
using Android.Media;
using Java.Lang;

namespace Pelrevio.App.Droid.Autofill
{
    /// <summary>
    /// Only callers holding BIND_AUTOFILL_SERVICE can bind to this service, and it is configured by
    /// the autofillservice XML named in the metadata.
    /// </summary>
    [Register("com.pelrevio.ocular.Autofill.AutofillService")]
    [Service(Permission = "android.permission.BIND_AUTOFILL_SERVICE", Exported = true, Label = "Pelrevio")]
    [IntentFilter(new[] { "android.service.autofill.AutofillService" })]
    [MetaData("android.autofill", Resource = "@xml/autofillservice")]
    public class AutofillService : Android.Service.Autofill.AutofillService
	{
        private const string PelrevioPackageName = "com.pelrevio.ocular";

        // WithoutAuth labels the row sent for a locked vault; VaultIsLocked is sent from the error
        // path, where its value goes into the password fields.
        private static readonly KeyValuePair<string, string> WithoutAuth = new KeyValuePair<string, string>("Autofill with Pelrevio", "Autofill with Pelrevio");
        private static readonly KeyValuePair<string, string> VaultIsLocked = new KeyValuePair<string, string>("Autofill with Pelrevio", "DEFAULT VALUE");

        // These stay null until OnCreate resolves them from the service container.
        private ISecurityService? _securityService;

        private AutofillHelper? _autofillHelper;

        private IAutofillDataService? _autofillDataService;

        private ICredentialDataService? _credentialDataService;

        public override void OnCreate()
        {
            base.OnCreate();

            _securityService = Core.Utilities.ServiceContainer.Resolve<ISecurityService>("securityService");

            _autofillDataService = Core.Utilities.ServiceContainer.Resolve<IAutofillDataService>("autofillDataService");
            _credentialDataService = Core.Utilities.ServiceContainer.Resolve<ICredentialDataService>("credentialDataService");

            _autofillHelper = new AutofillHelper(_autofillDataService, _credentialDataService);
        }

        public override async void OnFillRequest(FillRequest request, Android.OS.CancellationSignal cancellationSignal, FillCallback callback)
        {
            // Per request, so a request that fails early or overlaps another uses only its own fields.
            var currentUrl = "";
            var currentTags = new List<string>();
            AutofillId? usernameNode = null;
            var passwordAutofillIds = new List<AutofillId>();
            try
            {
                // The last fill context describes the screen currently being filled.
                var fillContext = request.FillContexts?.LastOrDefault();
                var structure = fillContext?.Structure;

                if( structure.ActivityComponent.PackageName == PelrevioPackageName || AutofillHelper.BlacklistUris.Contains("androidapp://" + structure.ActivityComponent.PackageName) )
                {
                    callback.OnSuccess(null);
                    return;
                }

                List<ViewNode> nodes = StructureParser.ParseStructure(structure, 0);
                foreach (ViewNode node in nodes)
                {
                    if (StructureParser.IsValid(node))
                    {
                        if (StructureParser.IsUsername(node))
                        {
                            // If several fields look like usernames, the last one wins; every
                            // password field is kept.
                            usernameNode = node.AutofillId;
                        }
                        else if(StructureParser.IsPassword(node))
                        {
                            passwordAutofillIds.Add(node.AutofillId);
                        }
                    }
                }

                if (passwordAutofillIds.Any() == false && usernameNode == null)
                {
                    callback.OnSuccess(null);
                    return;
                }

                // A URL with no dot is treated as an app identifier; e.g. "example.com" counts as
                // a web page, while a value without a dot does not.
                currentUrl = StructureParser.GetURL(nodes, structure, this);

                var isApp = !currentUrl.Contains(".");

                currentTags = StructureParser.GetTags(nodes, structure, isApp, this);

                // Web pages are served only inside packages listed in AutofillHelper.Browsers.
                if (isApp == false && AutofillHelper.Browsers.Contains(structure.ActivityComponent.PackageName) == false)
                {
                    callback.OnSuccess(null);
                    return;
                }

                // Created before the lock check because both responses need it to open
                // AutofillActivity.
                PendingIntent? pendingIntent = _autofillHelper.CreateAutofillPageIntent(this, currentUrl, currentTags);

                // Vault is unlocked
                if (await _securityService.IsLocked() == false)
                {
                    // Credentials are matched by the tags from StructureParser, not by the URL
                    // itself.
                    var credentials = await _autofillHelper.GetCredentialsForAutofill(currentTags);

                    FillResponse response = _autofillHelper.CreateFillResponse(pendingIntent, usernameNode, passwordAutofillIds, credentials);

                    // Returns the data back android
                    callback.OnSuccess(response);

                    return;
                }

                // Vault is locked 
                FillResponse lockedResponse = _autofillHelper.CreateFillResponseWithoutCredentials(pendingIntent, usernameNode, passwordAutofillIds, WithoutAuth);

                // Returns the data back android
                callback.OnSuccess(lockedResponse);
            }
            catch (System.Exception ex)
            {
                // Fields found before the failure still get a row that opens the app; the URL and
                // tags may still be empty if the failure came before they were set.
                if (passwordAutofillIds.Any() == false && usernameNode == null)
                {
                    callback.OnSuccess(null);
                    return;
                }

                PendingIntent? pendingIntent = _autofillHelper.CreateAutofillPageIntent(this, currentUrl, currentTags);

                //there was an issue
                FillResponse lockedResponse = _autofillHelper.CreateFillResponseWithoutCredentials(pendingIntent, usernameNode, passwordAutofillIds, VaultIsLocked);

                // Returns the data back android
                callback.OnSuccess(lockedResponse);
            }
        }

        public override void OnSaveRequest(SaveRequest request, SaveCallback callback)
        {
        }
	}
}
