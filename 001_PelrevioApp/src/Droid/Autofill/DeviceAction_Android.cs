/*
 * Builds autofill responses for Android and manages the system autofill setting. Autofill reads
 * the assist structure from the intent of the current AutofillActivity and flattens its view tree
 * through StructureParser into candidate input nodes. It then sorts those nodes into username and
 * password fields, links the credential to a URL or app tag and returns a filled Dataset as the
 * activity result. The other members toggle or report the autofill service from MainActivity and
 * prune stale autofill associations in the Realm database. StructureParser is stateless: it
 * classifies nodes by input type, hint, id and HTML attributes, and derives a URL or tag list from
 * a web domain or the app's package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App.Assist;
using Android.Content.PM;
using Android.Runtime;
using Android.Service.Autofill;
using Android.Text;
using Android.Views;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Helpers;
using Pelrevio.Core.Models;
using Pelrevio.Core.Services;
using Pelrevio.Core.Utilities;
using Realms;
using Application = Android.App.Application;

using View = Android.Views.View;

using Android.Views.Autofill;
using Android.Widget;

using Microsoft.Maui.ApplicationModel;

namespace Pelrevio.App.Droid.Autofill
{

    /// <summary>
    /// Most members cast Platform.CurrentActivity to MainActivity or AutofillActivity, so each must
    /// be called while that activity is in front, or the cast throws.
    /// </summary>
    public class DeviceAction_Android: IDeviceAction
    {

        private IAuthenticationService _authenticationService;
        private IApiService _apiService;
        /// <summary>
        /// Neither constructor sets these three fields; Autofill assigns them from ServiceContainer
        /// on every call.
        /// </summary>
        private ICredentialDataService _credentialDataService;
        private IEnvironmentService _environmentService;
        private IAutofillDataService _autofillDataService;
        /// <summary>
        /// Used both as the package of the dataset presentation layout and in the "package:" URI
        /// sent to the autofill settings screen.
        /// </summary>
        private const string PelrevioPackageName = "com.pelrevio.ocular";

        public DeviceAction_Android() { }

        /// <summary>
        /// Stores the two given services; the service fields filled by Autofill stay null until it
        /// runs.
        /// </summary>
        public DeviceAction_Android(IAuthenticationService authenticationService, IApiService apiService)
        {
            _authenticationService = authenticationService;
            _apiService = apiService;

        }

        /// <summary>
        /// Any exception in the steps below reaches the catch, which returns Canceled; one example
        /// is a missing assist structure, which makes ParseStructure fail on a null reference.
        /// </summary>
        public void Autofill(Credential credential)
        {

            try
            {

                //Because we are doing async, snapshots rarely work; try this for saving autofill association url/domain
                var currentActivity = (AutofillActivity)Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
                _autofillDataService = ServiceContainer.Resolve<IAutofillDataService>("autofillDataService");
                _credentialDataService = ServiceContainer.Resolve<ICredentialDataService>("credentialDataService");
                _environmentService = ServiceContainer.Resolve<IEnvironmentService>("environmentService");

                var autofillHelper = new AutofillHelper(_autofillDataService, _credentialDataService);

                // Android passes the requesting screen's view tree as this extra on the intent
                // that started the autofill activity.
                var structure = currentActivity.Intent.GetParcelableExtra(AutofillManager.ExtraAssistStructure) as AssistStructure;

                var nodes = StructureParser.ParseStructure(structure, 0);
                var url = StructureParser.GetURL(nodes, structure, currentActivity.ApplicationContext);
                // The association is stored before any field is filled, so it is kept even if the
                // password lookup later fails.
                autofillHelper.LinkCredentialToUrl(credential.Id.ToString(), url);

                List<AutofillId> savedAutofillIds = new List<AutofillId>();

                AutofillId usernameId = null;

                // A node that looks like both kinds counts as a username. Every password node is
                // kept, but for usernames only the last match in tree order survives.
                foreach (AssistStructure.ViewNode node in nodes)
                {

                    if (StructureParser.IsPassword(node) && !StructureParser.IsUsername(node))
                    {

                        savedAutofillIds.Add(node.AutofillId);

                    }
                    else if (StructureParser.IsUsername(node))
                    {

                        usernameId = node.AutofillId;

                    }

                }

                // This layout is what the user sees for the dataset, showing the credential's
                // username.
                var datasetPresentation = new RemoteViews(PelrevioPackageName, Resource.Layout.dataset_selected);
                datasetPresentation.SetTextViewText(Resource.Id.datasetSelectedUsername, credential.Username);

                var autofillDataset = new Dataset.Builder(datasetPresentation);

                if (usernameId != null)
                {

                    autofillDataset.SetValue(usernameId, AutofillValue.ForText(credential.Username));

                }


                // A null password sends control to the alert-and-sync branch instead of returning
                // a dataset.
                var password = _credentialDataService.GetPasswordNonAsync(credential);

                if (password != null)
                {

                    foreach (AutofillId savedAutofillId in savedAutofillIds)
                    {

                        autofillDataset.SetValue(savedAutofillId, AutofillValue.ForText(password));

                    }

                    var replyIntent = new Android.Content.Intent();
                    // Put under ExtraAuthenticationResult, the built Dataset is applied to the
                    // requesting fields by Android once the activity returns Ok.
                    replyIntent.PutExtra(AutofillManager.ExtraAuthenticationResult, autofillDataset.Build());


                    currentActivity.SetResult(Android.App.Result.Ok, replyIntent);
                    currentActivity.Finish();

                }

                else
                {

                    //Lets attempt an sync
                    var autofillDataService = ServiceContainer.Resolve<IAutofillDataService>("autofillDataService");

                    var syncService = ServiceContainer.Resolve<ISyncService>("syncService");
                    // The continuation runs only after the alert task completes. That branch
                    // closes the activity without calling SetResult, so no dataset is delivered.
                    Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("There was a problem", "A problem occured while trying to retrieve your password", "Ok")
                        .ContinueWith(action =>
                        {
                            autofillDataService.SyncFromApi(syncService.SyncCancellationToken);
                            currentActivity.Finish();
                        });
                }


            }
            catch (Exception)
            {
                // The autofill screen is closed with no result, so the request ends instead of hanging.
                if (Microsoft.Maui.ApplicationModel.Platform.CurrentActivity is AutofillActivity autofillActivity)
                {
                    autofillActivity.SetResult(Android.App.Result.Canceled);
                    autofillActivity.Finish();
                }
            }




        }

        /// <summary>
        /// If autofill is off, this opens the system screen that asks the user to pick this package
        /// as the autofill service. Otherwise it turns the service off, so repeated calls toggle
        /// the setting.
        /// </summary>
        public void OpenAutofillSettingsPage()
        {

            var currentActivity = (MainActivity)Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;

            if (!AutofillEnabled())
            {
                var intent = new Android.Content.Intent(Android.Provider.Settings.ActionRequestSetAutofillService);
                intent.SetData(Android.Net.Uri.Parse("package:" + PelrevioPackageName));
                currentActivity.StartActivity(intent);
            }
            else
            {
                var autofillManager = (AutofillManager)currentActivity.GetSystemService(Java.Lang.Class.FromType(typeof(AutofillManager)));
                autofillManager.DisableAutofillServices();
            }

        }

        public void Quit()
        {

            var currentActivity = (AutofillActivity)Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            currentActivity.FinishAndRemoveTask();

        }

        /// <summary>
        /// Inside AutofillActivity this returns true without asking the system. Below Android 8,
        /// with no activity, or in any other activity type, it returns false.
        /// </summary>
        public bool AutofillEnabled()
        {

            if (global::Android.OS.Build.VERSION.SdkInt < global::Android.OS.BuildVersionCodes.O)
                return false;

            if (Microsoft.Maui.ApplicationModel.Platform.CurrentActivity == null)
                return false;

            if (Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.GetType() == typeof(MainActivity))
            {

                var currentActivity = (MainActivity)Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
                var autofillManager = (AutofillManager)currentActivity.GetSystemService(Java.Lang.Class.FromType(typeof(AutofillManager)));
                // Both checks must pass: autofill enabled on the device and this app being the
                // selected service.
                return autofillManager.IsEnabled && autofillManager.HasEnabledAutofillServices;

            }

            return Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.GetType() == typeof(AutofillActivity);


        }


        /// <summary>
        /// Ends the current MainActivity with Ok and an empty intent, so the caller receives no
        /// dataset.
        /// </summary>
        public void AuthenticateForAutofill()
        {
            var currentActivity = (MainActivity)Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;

            var replyIntent = new Android.Content.Intent();

            currentActivity.SetResult(Android.App.Result.Ok, replyIntent);
            currentActivity.Finish();
        }

        public void SyncAutofillAssociations()
        {
            //Find autofill associations that should be updated            
            var realmDB = RealmDBFactory.GetInstance();
            // ToList copies the results into plain lists, so removals inside the loop do not
            // change the collection being iterated.
            var allCredentials = realmDB.All<Credential>().ToList();
            var associatedCredentials = realmDB.All<AutofillAssociation>().ToList();

            realmDB.Write(() =>
            {

                foreach (var association in associatedCredentials)
                {

                    // An association is removed when no credential has its Password_Id, or when
                    // another still-valid association for the same password has a URL containing
                    // this one's. For example, with "example" and "example.com" for password 7,
                    // "example" is removed and "example.com" stays. With two identical URLs, the
                    // first is removed. The second then survives because the first is no longer
                    // valid, and the IsValid test short-circuits before a removed object's URL is
                    // read.
                    if (allCredentials.Any(x => x.Id == association.Password_Id) == false || associatedCredentials.Any(x => x.IsValid && x.Id != association.Id && x.Password_Id == association.Password_Id && x.URL.Contains(association.URL)))
                        realmDB.Remove(association);

                }

            });

        }

        public bool CanUseAutofill()
        {
            //Only available on Android 8 and later
            return global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.O;
        }

        /// <summary>
        /// Disables the autofill service without the enabled check that OpenAutofillSettingsPage
        /// makes first; it also needs MainActivity in front.
        /// </summary>
        public void ClearAutofillData()
        {

            var currentActivity = (MainActivity)Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            var autofillManager = (AutofillManager)currentActivity.GetSystemService(Java.Lang.Class.FromType(typeof(AutofillManager)));
            autofillManager.DisableAutofillServices();
        }

        public void SetCustomBranding()
        {
        }

        public void SetLastLocalAuthentication(DateTimeOffset lastLocalAuth)
        {
            //No additional implementation needed
        }

        public void SetUser(Pelrevio.Core.Models.Domain.Account userInfo, string appVersion)
        {
        }

        public void SetAutofillSelectionOptions()
        {
            //There are no options, for now.
        }

        public void CopyDB()
        {
        }

        public bool IsDeviceConnected()
        {
            // Only full Internet access counts; constrained or local-only access reports as not
            // connected.
            return Microsoft.Maui.Networking.Connectivity.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet;
        }

        public async Task SyncAutofillAssociationsAsync()
        {
            // Runs the Realm cleanup on a thread-pool thread, and SyncAutofillAssociations obtains
            // its Realm instance on that same thread.
            await Task.Run(() =>
            {
                SyncAutofillAssociations();
            });
        }
    }

    static class StructureParser
    {
        /// <summary>
        /// IsPassword and IsUsername lower both the hint and each entry before comparing, so those
        /// checks ignore case and the case variants repeat one another.
        /// </summary>
        static string[] PasswordHints = ["password", "Password", "login_password"];
        static string[] UsernameHints = ["Username", "username", "Email", "email", "Email Address", "email address", "Phone number", "phone number", "login_identifier", "sähköposti", "käyttäjä"];
        static string[] InvalidHints = ["search"];

        public static bool IsPassword(AssistStructure.ViewNode node)
        {
            var nodeHint = node.Hint?.ToLower() ?? String.Empty;
            var nodeIdEntry = node.IdEntry?.ToLower() ?? String.Empty;
            // Example: a hint of "Your Password" lowers to "your password", which contains
            // "password", so the node matches even with a plain text input type.
            var matched = (node.InputType.HasFlag(InputTypes.TextVariationPassword) ||
                node.InputType.HasFlag(InputTypes.TextVariationVisiblePassword) ||
                node.InputType.HasFlag(InputTypes.TextVariationWebPassword) ||
                PasswordHints.Any(n => nodeHint.Contains(n.ToLower()) || nodeIdEntry.Contains(n.ToLower())));

            // HTML inputs are checked as a fallback only when nothing above matched; a type
            // attribute equal to "password", in any case, marks the node.
            if (!matched && node.HtmlInfo?.Tag == "input" && node.HtmlInfo?.Attributes?.Any() == true)
            {
                foreach (var pair in node.HtmlInfo.Attributes)
                {
                    var key = pair.First as Java.Lang.String;
                    var val = pair.Second as Java.Lang.String;

                    if (key != null && val != null && key.ToLowerCase().ToString() == "type" && val.ToLowerCase().ToString() == "password")
                    {
                        matched = true;
                        break;
                    }
                }
            }

            return matched;
        }

        public static bool IsUsername(AssistStructure.ViewNode node)
        {
            var nodeHint = node.Hint?.ToLower() ?? String.Empty;
            var nodeIdEntry = node.IdEntry?.ToLower() ?? String.Empty;
            // A hint such as "E-mail" does not match, because "email" must appear as an exact
            // substring.
            var matched = UsernameHints.Any(n => nodeHint.Contains(n.ToLower()) || nodeIdEntry.Contains(n.ToLower()));

            //If not matched yet, lets see if the HTML attribute value type=email is true
            if (node.HtmlInfo?.Attributes != null)
            {
                foreach (var pair in node.HtmlInfo.Attributes)
                {

                    var val = pair.Second as Java.Lang.String;
                    if (val != null)
                        if (UsernameHints.Any(n => val.ToString().ToLower().Contains(n)))
                        {

                            matched = true;
                            break;

                        }
                }
            }

            return matched;
        }

        /// <summary>
        /// Returns false when the hint, id or any HTML attribute value contains "search". The hint
        /// and id checks treat null as no match.
        /// </summary>
        public static bool IsValid(AssistStructure.ViewNode node)
        {
            //Exclude invalid items
            var matched = !InvalidHints.Any(n => node.Hint?.ToLower().Contains(n.ToLower()) == true || node.IdEntry?.ToLower().Contains(n.ToLower()) == true);

            if (node.HtmlInfo != null)
            {
                foreach (var pair in node.HtmlInfo.Attributes)
                {
                    var val = pair.Second as Java.Lang.String;
                    if (val != null)
                        if (InvalidHints.Any(n => val.ToString().ToLower().Contains(n.ToLower())))
                        {
                            matched = false;
                            break;
                        }
                }
            }

            return matched;
        }

        /// <summary>
        /// Walks each window's root starting at depth 0 and joins the results in window order.
        /// </summary>
        public static List<AssistStructure.ViewNode> ParseStructure(AssistStructure structure, int recursionLevel)
        {
            var nodes = new List<AssistStructure.ViewNode>();

            for (var i = 0; i < structure.WindowNodeCount; i++)
            {
                var windowNode = structure.GetWindowNodeAt(i);
                nodes.AddRange(GetNodes(windowNode.RootViewNode, 0));
            }

            return nodes;
        }

        //This method walks the view nodes recursively, up to 50 levels deep
        static List<AssistStructure.ViewNode> GetNodes(AssistStructure.ViewNode currentNode, int recursionLevel)
        {
            var nodes = new List<AssistStructure.ViewNode>();

            // The walk inspects children up to depth 50; the call for depth 51 returns an empty
            // list.
            if (recursionLevel > 50)
                return nodes;

            for (var i = 0; i < currentNode.ChildCount; i++)
            {
                var childNode = currentNode.GetChildAt(i);
                var childClassName = childNode.ClassName;

                // A child becomes a candidate if its class name contains EditText or WebView, if
                // it is an HTML input, or if it declares autofill hints. The root node itself is
                // never added, and each child is listed before its own descendants.
                if (childClassName?.Contains("EditText") == true || childClassName?.Contains("WebView") == true || childNode?.HtmlInfo?.Tag == "input" || childNode.GetAutofillHints()?.Length > 0)
                    nodes.Add(childNode);

                nodes.AddRange(GetNodes(childNode, recursionLevel + 1));
            }

            return nodes;
        }

        public static string GetURL(List<AssistStructure.ViewNode> viewNodes, AssistStructure structure, Android.Content.Context context)
        {
            //web link or
            //app package
            var appName = GetAppName(structure.ActivityComponent.PackageName, context);
            var split = structure.ActivityComponent.PackageName.Split('.');
            // Example: "com.example.app" splits into three parts, takes index min(2, 2) = 2 and
            // gives "app.com". "org.foo" uses index 1 and gives "foo.org".
            var appId = $"{split[Math.Min(2, split.Length - 1)]}.{split[0]}";

            // The first node with id "url_bar" or a web domain wins. If a url_bar node has no
            // domain, tag is null and the app name is used instead.
            var webViewNode = viewNodes.Where(n => n.IdEntry == "url_bar" || string.IsNullOrEmpty(n.WebDomain) == false).FirstOrDefault();
            var tag = webViewNode?.WebDomain;
            if (tag == null)
                tag = appName?.ToLower().Replace(" ", string.Empty) ?? appId; //App

            return tag;
        }

        /// <summary>
        /// For apps, the list holds the cleaned label, the appId and the second and third package
        /// parts, any of which may be null. For web pages, it holds the domain and the first
        /// dot-separated part of the root domain from RootDomain.Get.
        /// </summary>
        public static List<string> GetTags(List<AssistStructure.ViewNode> viewNodes, AssistStructure structure, bool isApp, Android.Content.Context context)
        {

            List<string> tags;

            if (isApp)
            {
                var appName = GetAppName(structure.ActivityComponent.PackageName, context);
                var split = structure.ActivityComponent.PackageName.Split('.');
                var appId = $"{split[Math.Min(2, split.Length - 1)]}.{split[0]}";

                tags = new List<string>() { appName?.ToLower().Replace(" ", string.Empty), appId, split.ElementAtOrDefault(1), split.ElementAtOrDefault(2) };
            }
            else
            {

                var webViewNode = viewNodes.Where(n => n.IdEntry == "url_bar" || string.IsNullOrEmpty(n.WebDomain) == false).FirstOrDefault();
                var tag = webViewNode?.WebDomain;

                var rootDomain = Pelrevio.Core.Utilities.Legacy.RootDomain.Get(tag);

                tags = new List<string>() { tag };

                if (!string.IsNullOrEmpty(rootDomain))
                {

                    var split = rootDomain.Split('.');
                    tags.Add(split[0]);

                }

            }

            return tags;
        }


        /// <summary>
        /// Returns null when the package manager reports the package as not found; otherwise
        /// returns its user-visible label.
        /// </summary>
        static string GetAppName(string packageName, Android.Content.Context context)
        {
            var packageManager = context.PackageManager;

            ApplicationInfo package;

            try
            {
                package = packageManager.GetApplicationInfo(packageName, PackageInfoFlags.None);
            }
            catch (PackageManager.NameNotFoundException)
            {
                package = null;
            }

            return package == null ? null : packageManager.GetApplicationLabel(package);
        }
    }
}
