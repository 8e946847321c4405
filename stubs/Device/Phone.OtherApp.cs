// Stand-in for another app on the phone and for Android's autofill framework between it and the autofill service.
// `autofill` makes another app's screen (installed with a label; its fields EditTexts with a hint or an input type,
// or, with a web domain, inputs of a page in a browser's WebView) and brings it in front; when the user chose an
// autofill service in Settings, the framework binds the service the manifest declares, sends it the fill request
// with the screen's AssistStructure and shows the datasets of its answer, each as its presentation (RemoteViews
// over the layout resource it names) reads. Tapping a dataset fills its values, or, when it has an authentication,
// sends its IntentSender with the screen's structure filled in, which starts the activity in the other app's task;
// when that activity finishes, its result's dataset is filled in. Settings' "set autofill service" request is
// answered by choosing the app's autofill service.
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Android.App;
using Android.App.Assist;
using Android.Content;
using Android.OS;
using Android.Service.Autofill;
using Android.Text;
using Android.Views.Autofill;
using Android.Widget;

namespace Pelrevio.Device
{
    public sealed partial class Phone
    {
        private OtherApp _other;
        private AutofillService _autofillService;

        private bool OtherAppInFront => _other?.InFront == true;
        /// <summary>The task in front: the other app's (with the activities it started) or this app's.</summary>
        private ActivityManager Front => OtherAppInFront ? _other.Task : _activities;
        /// <summary>The other app's own screen is in front (no activity of this app over it).</summary>
        private bool OtherAppScreenInFront => OtherAppInFront && _other.Task.Top == null;

        /// <summary>Input types by their XML names (android:inputType).</summary>
        private static readonly Dictionary<string, InputTypes> InputTypeNames = new(StringComparer.OrdinalIgnoreCase)
        {
            ["text"] = InputTypes.ClassText,
            ["textPassword"] = InputTypes.ClassText | InputTypes.TextVariationPassword,
            ["textVisiblePassword"] = InputTypes.ClassText | InputTypes.TextVariationVisiblePassword,
            ["textWebPassword"] = InputTypes.ClassText | InputTypes.TextVariationWebPassword,
            ["textEmailAddress"] = InputTypes.ClassText | InputTypes.TextVariationEmailAddress,
            ["textWebEmailAddress"] = InputTypes.ClassText | InputTypes.TextVariationWebEmailAddress,
            ["textUri"] = InputTypes.ClassText | InputTypes.TextVariationUri,
            ["textPersonName"] = InputTypes.ClassText | InputTypes.TextVariationPersonName,
            ["number"] = InputTypes.ClassNumber,
            ["phone"] = InputTypes.ClassPhone,
        };

        private sealed class OtherApp
        {
            public string Package;
            public string Label;
            public string WebDomain;
            public bool InFront;
            public ActivityManager Task;
            public Context Context;
            public AssistStructure Structure;
            public List<(string Name, string Spec, AssistStructure.ViewNode Node)> Fields = new();
            public Dictionary<AutofillId, string> Values = new();
            public FillCallback Callback;
            public IReadOnlyList<Dataset> Datasets => Callback?.Response?.Datasets;
            public string Unanswered;
            public bool Filled;
        }

        /// <summary>The other app's context: what its own calls (and the intents sent for it) come from.</summary>
        private sealed class OtherAppContext : ContextWrapper
        {
            private readonly string _package;
            public OtherAppContext(string package) { _package = package; }
            public override string PackageName => _package;
        }

        private const string AutofillUsage = "usage: autofill <package> [web-domain] <field:hint-or-inputtype ...> [label=<app name>]";

        /// <summary>autofill &lt;package&gt; [web-domain] &lt;field:hint-or-inputtype ...&gt; [label=&lt;name&gt;]</summary>
        private string Autofill(List<string> words)
        {
            if (words.Count < 3) return AutofillUsage;
            var package = words[1];
            string domain = null, label = null;
            var fields = new List<(string Name, string Spec)>();
            foreach (var word in words.Skip(2))
            {
                if (word.StartsWith("label=", StringComparison.OrdinalIgnoreCase)) label = word[6..];
                else if (word.Contains(':')) fields.Add((word[..word.IndexOf(':')], word[(word.IndexOf(':') + 1)..]));
                else if (domain == null && fields.Count == 0) domain = word;
                else return AutofillUsage;
            }
            if (fields.Count == 0 || fields.Any(f => f.Name.Length == 0 || f.Spec.Length == 0)) return AutofillUsage;

            // The app is on the phone: installed with its label (the last part of its name unless told).
            var manager = _application.PackageManager;
            if (label != null || !IsInstalled(package))
            {
                var last = package.Split('.').Last();
                manager.Install(package, label ?? (last.Length > 0 ? char.ToUpperInvariant(last[0]) + last[1..] : package));
            }

            // The other app comes to the front: this app's activity pauses and stops (its own task stays).
            if (OtherAppInFront) _other.Task.Home();
            else _activities.Home();
            _other = new OtherApp
            {
                Package = package, Label = manager.GetApplicationLabel(manager.GetApplicationInfo(package, 0)), WebDomain = domain,
                InFront = true, Task = new ActivityManager(_package, Notice), Context = new OtherAppContext(package),
            };
            _other.Structure = Describe(_other, fields);

            var chosen = AutofillManager.SelectedService;
            if (chosen == null)
            {
                _other.Unanswered = "no autofill service is chosen in Settings";
                return "";
            }
            var type = _package.ResolveService(chosen);
            if (type == null)
            {
                _other.Unanswered = $"the chosen autofill service {chosen.FlattenToString()} is not this app's";
                return "";
            }
            if (_autofillService == null || _autofillService.GetType() != type)
            {
                // Android binds the service: it creates it, then OnCreate and OnConnected.
                _autofillService = (AutofillService)Activator.CreateInstance(type, nonPublic: true);
                _autofillService.OnCreate();
                _autofillService.OnConnected();
            }
            var requestId = Environment.TickCount & 0x7fffffff;
            _other.Callback = new FillCallback();
            _autofillService.OnFillRequest(new FillRequest(requestId, new[] { new FillContext(requestId, _other.Structure) }),
                new CancellationSignal(), _other.Callback);
            return "";
        }

        private bool IsInstalled(string package)
        {
            try { _application.PackageManager.GetApplicationInfo(package, 0); return true; }
            catch (Android.Content.PM.PackageManager.NameNotFoundException) { return false; }
        }

        /// <summary>The screen as Android describes it: for an app, EditTexts under its root view; for a browser, the
        /// page's inputs under a WebView that carries the web domain.</summary>
        private static AssistStructure Describe(OtherApp app, List<(string Name, string Spec)> fields)
        {
            var nextId = 1;
            var root = new AssistStructure.ViewNode { ClassName = "android.widget.FrameLayout", AutofillId = new AutofillId(nextId++) };
            var parent = root;
            if (app.WebDomain != null)
            {
                parent = new AssistStructure.ViewNode { ClassName = "android.webkit.WebView", WebDomain = app.WebDomain, AutofillId = new AutofillId(nextId++) };
                root.Children.Add(parent);
            }
            foreach (var (name, spec) in fields)
            {
                var isType = InputTypeNames.TryGetValue(spec, out var inputType);
                var node = new AssistStructure.ViewNode
                {
                    ClassName = "android.widget.EditText",
                    AutofillId = new AutofillId(nextId++),
                    AutofillType = Android.Views.AutofillType.Text,
                    InputType = isType ? inputType : InputTypes.ClassText,
                    Hint = isType ? null : spec,
                };
                if (app.WebDomain != null)
                {
                    node.WebDomain = app.WebDomain;
                    var htmlType = (inputType & (InputTypes)0xff0) is InputTypes.TextVariationPassword or InputTypes.TextVariationWebPassword or InputTypes.TextVariationVisiblePassword
                        ? "password" : inputType.HasFlag(InputTypes.TextVariationEmailAddress) ? "email" : "text";
                    node.HtmlInfo = new Android.Views.ViewStructure.HtmlInfo("input").AddAttribute("type", htmlType).AddAttribute("name", name);
                    if (!isType) node.HtmlInfo.AddAttribute("placeholder", spec);
                }
                else node.IdEntry = name;
                parent.Children.Add(node);
                app.Fields.Add((name, spec, node));
            }
            var activity = new ComponentName(app.Package, app.Package + ".MainActivity");
            return new AssistStructure(activity, new AssistStructure.WindowNode(root, app.Label));
        }

        // ---- what the other app's screen shows ----

        private string OtherAppScreen()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"== other app: {_other.Label} ({_other.Package}){(_other.WebDomain == null ? "" : " page " + _other.WebDomain)} ==");
            foreach (var (name, spec, node) in _other.Fields)
            {
                var value = _other.Values.GetValueOrDefault(node.AutofillId) ?? "";
                var password = node.InputType.HasFlag(InputTypes.TextVariationPassword) || node.HtmlInfo?.Attributes.Any(a => a.Second.ToString() == "password") == true;
                sb.AppendLine($"field {name}: \"{(password ? new string('*', value.Length) : ScreenReader.Show(value))}\" ({spec})");
            }
            if (_other.Filled) { }
            else if (_other.Unanswered != null) sb.AppendLine($"(no autofill: {_other.Unanswered})");
            else if (_other.Callback?.IsAnswered != true) sb.AppendLine("(autofill: waiting for the service's answer)");
            else if (_other.Datasets == null) sb.AppendLine(_other.Callback.FailureMessage != null ? $"(autofill failed: {_other.Callback.FailureMessage})" : "(autofill: no suggestions)");
            else
            {
                sb.AppendLine("autofill:");
                foreach (var dataset in _other.Datasets) sb.AppendLine("  " + DatasetLine(dataset));
            }
            return sb.ToString();
        }

        private string DatasetLine(Dataset dataset)
        {
            var values = dataset.Authentication != null ? " [opens the app]"
                : " (fills " + string.Join(", ", dataset.Fields.Select(f => $"{FieldName(f.Id)} \"{ScreenReader.Show(f.Value?.TextValue)}\"")) + ")";
            return $"dataset: {Presentation(dataset)}{values}";
        }

        private string FieldName(AutofillId id) => _other.Fields.FirstOrDefault(f => f.Node.AutofillId.Equals(id)).Name ?? id.ToString();

        /// <summary>What a dataset shows: the texts of its presentation's layout, each TextView's set text or its own.</summary>
        private static string Presentation(Dataset dataset)
        {
            var views = dataset.Presentation ?? dataset.Fields.Select(f => f.Presentation).FirstOrDefault(p => p != null);
            if (views == null) return "(no presentation)";
            var designer = typeof(_Microsoft.Android.Resource.Designer.ResourceConstant);
            var layout = designer.GetNestedType("Layout").GetFields().FirstOrDefault(f => (int)f.GetValue(null) == views.LayoutId)?.Name;
            var file = layout == null ? null : Path.Combine(AppContext.BaseDirectory, "Resources", "layout", layout + ".xml");
            if (file == null || !File.Exists(file)) return string.Join(" | ", views.Texts.Values);
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var ids = designer.GetNestedType("Id").GetFields().ToDictionary(f => f.Name, f => (int)f.GetValue(null));
            var texts = XDocument.Load(file).Descendants().Where(e => e.Name.LocalName == "TextView").Select(e =>
            {
                var id = ((string)e.Attribute(android + "id"))?.Split('/').Last();
                return id != null && ids.TryGetValue(id, out var value) && views.Texts.TryGetValue(value, out var set) ? set : (string)e.Attribute(android + "text");
            });
            return string.Join(" | ", texts.Where(t => !string.IsNullOrEmpty(t)));
        }

        // ---- what the user does there ----

        private string TapOtherApp(string target)
        {
            var datasets = _other.Datasets ?? new List<Dataset>();
            target = target.Trim();
            var dataset = datasets.FirstOrDefault(d => Presentation(d) == target)
                ?? datasets.FirstOrDefault(d => Presentation(d).Equals(target, StringComparison.OrdinalIgnoreCase))
                ?? datasets.FirstOrDefault(d => Presentation(d).Contains(target, StringComparison.OrdinalIgnoreCase));
            if (dataset == null) return $"no autofill suggestion \"{target}\" on screen";
            if (dataset.Authentication == null) return Fill(dataset);

            // The framework sends the dataset's IntentSender with the screen's structure filled in.
            var fillIn = new Intent();
            fillIn.PutExtra(AutofillManager.ExtraAssistStructure, _other.Structure);
            dataset.Authentication.SendIntent(_other.Context, Result.Ok, fillIn);
            return "";
        }

        private string Fill(Dataset dataset)
        {
            foreach (var field in dataset.Fields.Where(f => _other.Fields.Any(x => x.Node.AutofillId.Equals(f.Id))))
                _other.Values[field.Id] = field.Value?.TextValue;
            _other.Filled = true;
            return "autofill: filled " + string.Join(", ", dataset.Fields.Select(f => $"{FieldName(f.Id)} = \"{ScreenReader.Show(f.Value?.TextValue)}\""));
        }

        /// <summary>An activity started by the autofill framework finished: its result's dataset is filled in (a
        /// response replaces the suggestions); a cancel leaves the screen as it was.</summary>
        private void AuthenticationFinished(Activity activity)
        {
            var result = activity.ResultCode == Result.Ok ? activity.ResultData?.GetParcelableExtra(AutofillManager.ExtraAuthenticationResult) : null;
            switch (result)
            {
                case Dataset dataset:
                    Notice(Fill(dataset));
                    break;
                case FillResponse response:
                    _other.Callback = new FillCallback();
                    _other.Callback.OnSuccess(response);
                    break;
                default:
                    Notice($"autofill: {activity.GetType().Name} returned no dataset ({activity.ResultCode.ToString().ToLowerInvariant()})");
                    break;
            }
        }

        // ---- the system's side ----

        private void StartActivity(object sender, Intent intent)
        {
            if (intent.Action == Android.Provider.Settings.ActionRequestSetAutofillService)
            {
                // Settings asks the user to confirm the app's autofill service; the phone's user accepts.
                if (intent.Data?.SchemeSpecificPart == _package.PackageName && _package.AutofillService != null)
                {
                    AutofillManager.SelectedService = _package.AutofillService;
                    Notice($"system: Settings: autofill service set to {_package.Label} ({_package.AutofillService.FlattenToString()})");
                }
                else Notice($"system: Settings: {intent.Data} has no autofill service");
                return;
            }
            (_other != null && (sender == _other.Context || _other.Task.Task.Any(r => r.Activity == sender)) ? _other.Task : _activities).Start(intent);
        }

        private void FinishActivity(Activity activity)
        {
            if (_other?.Task.Task.Any(r => r.Activity == activity) == true)
            {
                _other.Task.Finish(activity);
                AuthenticationFinished(activity);
            }
            else _activities.Finish(activity);
        }

        /// <summary>The home key: the task in front goes to the background.</summary>
        private void GoHome()
        {
            Front.Home();
            if (_other != null) _other.InFront = false;
        }

        /// <summary>Back to this app: the other app (and what it started) goes to the background.</summary>
        private void ReturnToApp()
        {
            if (OtherAppInFront)
            {
                _other.Task.Home();
                _other.InFront = false;
            }
            _activities.Return();
        }
    }
}
