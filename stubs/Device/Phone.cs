// Stand-in for the phone: it boots the app as Android does (Essentials installed on the app's data folder, the
// class marked [Application] created with its (IntPtr, JniHandleOwnership) constructor and OnCreate called, then the
// MainLauncher activity started), runs the main thread's loop on a thread of its own, shows the top page as text and
// takes the user's input as commands. Usable as a library: Boot, Send, Screen, CurrentPage.
using System.Diagnostics;
using Activity = Android.App.Activity;
using Switch = Microsoft.Maui.Controls.Switch;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Content;
using Android.StandIn;
using Maui.Biometric;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;

namespace Pelrevio.Device
{
    public sealed partial class Phone : IDisposable
    {
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly List<string> _notices = new List<string>();
        private readonly List<Exception> _crashes = new List<Exception>();
        private readonly HttpTracker _http = new HttpTracker();
        private readonly Thread _mainThread;
        private InstalledPackage _package;
        private ActivityManager _activities;
        private Android.App.Application _application;
        private IDisposable _httpSubscription;
        private bool _killed;

        /// <summary>How long the main loop must stay idle (and no HTTP request be open) for the screen to count as
        /// settled, and the longest a command waits for that.</summary>
        public TimeSpan SettleIdle { get; set; } = TimeSpan.FromMilliseconds(300);
        public TimeSpan SettleMax { get; set; } = TimeSpan.FromSeconds(5);

        public static Phone Current { get; private set; }

        public string DataDirectory { get; }
        public MainLoop Loop { get; }

        /// <summary>Exceptions that reached the main loop (on Android each would crash the app).</summary>
        public IReadOnlyList<Exception> Crashes { get { lock (_crashes) return _crashes.ToList(); } }

        /// <summary>The app's process was killed (Process.KillProcess on itself).</summary>
        public bool IsKilled => _killed;

        private Phone(string dataDirectory)
        {
            DataDirectory = dataDirectory;
            AndroidDevice.Install(dataDirectory);
            Loop = MainLoop.Current;
            Loop.UnhandledException += OnCrash;
            // The main loop runs on an ordinary background thread, so it does not keep the host
            // process alive; on Android the main thread is the app process's own first thread.
            _mainThread = new Thread(() => Loop.Run(_stop.Token)) { Name = "main", IsBackground = true };
        }

        /// <summary>Boots the app on a data folder: the first boot on an empty folder is a fresh install. Any phone
        /// booted before in this process is shut down first (MAUI keeps one application per process).</summary>
        public static Phone Boot(string dataDirectory)
        {
            Current?.Dispose();
            Environment.SetEnvironmentVariable("PELREVIO_LOCAL_BASE", Environment.GetEnvironmentVariable("PELREVIO_LOCAL_BASE") ?? "http://127.0.0.1:8081");
            Environment.SetEnvironmentVariable("PELREVIO_LOCAL_ATOM", Environment.GetEnvironmentVariable("PELREVIO_LOCAL_ATOM") ?? "http://127.0.0.1:8082");

            // A boot on a new folder is a fresh install: no autofill service of the app is chosen yet.
            if (!Directory.Exists(dataDirectory)) Android.Views.Autofill.AutofillManager.SelectedService = null;
            // A boot is a new process: the app's service registry starts empty (MainApplication fills it).
            ((System.Collections.Concurrent.ConcurrentDictionary<string, object>)Pelrevio.Core.Utilities.ServiceContainer.RegisteredServices).Clear();
            var phone = new Phone(Path.GetFullPath(dataDirectory));
            Current = phone;
            phone.Start();
            return phone;
        }

        private void Start()
        {
            Realms.RealmConfiguration.DefaultBaseDirectory = AndroidDevice.FilesDirectory;
            StandInDialog.CloseAll();
            BiometricSensor.Cancel();
            _package = new InstalledPackage(typeof(Pelrevio.App.MauiProgram).Assembly, Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
            Android.App.Application.ManifestPackage = _package.PackageName;
            _activities = new ActivityManager(_package, Notice);

            Context.ActivityStartRequested += OnActivityStartRequested;
            Activity.FinishRequested += OnFinishRequested;
            Android.OS.Process.KillRequested += OnKillRequested;
            AndroidDevice.UriOpened += OnUriOpened;
            _httpSubscription = DiagnosticListener.AllListeners.Subscribe(_http);

            _mainThread.Start();
            // Android binds the application (its constructor, then OnCreate) and then launches the activity, as two
            // messages on the main thread.
            Loop.Post(() =>
            {
                var ctor = _package.ApplicationType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new[] { typeof(IntPtr), typeof(Android.Runtime.JniHandleOwnership) }, null)
                    ?? throw new MissingMethodException(_package.ApplicationType.FullName, ".ctor(IntPtr, JniHandleOwnership)");
                // The application object is built with a zero handle and DoNotTransfer, so it
                // wraps no Java object; on a device the Xamarin runtime calls this constructor
                // with the handle of a real android.app.Application.
                _application = (Android.App.Application)ctor.Invoke(new object[] { IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer });
                _application.PackageManager.Install(_package.PackageName, _package.Label);
                _application.OnCreate();
                WebBrowser.Watch(Microsoft.Maui.Controls.Application.Current);
            });
            Loop.Post(() => _activities.Start(_activities.LauncherIntent()));
            Settle();
        }

        // ---- what the phone shows ----

        /// <summary>The activity in front (null when the app has none: it is in the background or finished).</summary>
        public Activity TopActivity => Loop.Invoke(() => Front.Top?.Activity);

        /// <summary>The MAUI window of the activity in front.</summary>
        public Microsoft.Maui.Controls.Window Window => Loop.Invoke(() => WindowOnMain);

        private Microsoft.Maui.Controls.Window WindowOnMain => (Front.Top?.Activity as MauiAppCompatActivity)?.MauiWindow as Microsoft.Maui.Controls.Window;

        /// <summary>The page in front (the top modal, else the navigation stack's top, else the window's page).</summary>
        public Page CurrentPage => Loop.Invoke(() => ScreenReader.TopPage(WindowOnMain));

        /// <summary>The dialog on screen, if any.</summary>
        public StandInDialog Dialog => StandInDialog.Top;

        /// <summary>The screen as text, with what happened since the last screen (crashes, opened links...).</summary>
        public string Screen() => Loop.Invoke(RenderScreen);

        /// <summary>The screen's items (what `tap`, `type`... find).</summary>
        public List<ScreenItem> Items() => Loop.Invoke(() => ScreenReader.Read(WindowOnMain));

        /// <summary>Runs code on the main thread and waits for it.</summary>
        public T Invoke<T>(Func<T> func) => Loop.Invoke(func);
        public void Invoke(Action action) => Loop.Invoke(action);

        /// <summary>Lets the main thread run until it has been idle for SettleIdle with no HTTP request open, for at
        /// most <paramref name="max"/> (SettleMax).</summary>
        public void Settle(TimeSpan? max = null)
        {
            var limit = Stopwatch.StartNew();
            var longest = max ?? SettleMax;
            Thread.Sleep(20);
            while (limit.Elapsed < longest && !_killed)
            {
                if (Loop.IdleMilliseconds >= SettleIdle.TotalMilliseconds && !Loop.HasDueWork && _http.InFlight == 0) return;
                Thread.Sleep(20);
            }
        }

        /// <summary>Runs one command (see Help), lets the app settle and returns what it answered followed by the screen.</summary>
        public string Send(string command)
        {
            command = command?.Trim() ?? "";
            if (command.Length == 0) return Screen();
            var words = Tokenize(command);
            var verb = words[0].ToLowerInvariant();
            if (verb == "quit" || verb == "exit") { Dispose(); return ""; }
            if (verb == "help") return Help;
            if (_killed) return "the app's process is gone (killed)\n";

            string answer;
            try
            {
                if (verb == "wait")
                {
                    var seconds = words.Count > 1 && double.TryParse(words[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 1;
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                    answer = "";
                }
                else answer = Loop.Invoke(() => { _activities.UserActed(); return Execute(verb, words, command); });
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // The command's own problems come back as text; an exception is the app's code failing on the main
                // thread while handling the touch, which on Android crashes the app.
                OnCrash(e is TargetInvocationException { InnerException: not null } t ? t.InnerException : e);
                answer = "";
            }
            Settle();
            var screen = Screen();
            return string.IsNullOrEmpty(answer) ? screen : answer.TrimEnd() + "\n" + screen;
        }

        public const string Help = @"commands:
  help                      this list
  show                      print the screen
  tap <text or name>        tap a button, toolbar item, tab, list row, or a label/image/area with a tap gesture
  tap <row> > <part>        tap a part of a list row or group header (for example its ""..."" label)
  type <name or placeholder> [text]   set an entry's, editor's or search bar's text (no text clears it)
  submit <name or placeholder>        the keyboard's enter key on that field (Completed / search)
  pick <picker> <item>      choose a picker's item
  toggle <switch>           flip a switch or check box
  refresh                   pull to refresh on the visible list
  back                      Android's back key (closes a dialog or a fingerprint prompt first)
  up                        the navigation bar's back arrow (pops the page in front off its navigation stack)
  scroll                    scroll the visible list to its end (its last row appears)
  answer <button>           tap a button of the open alert or action sheet; for a prompt: the text to enter, or its button
  sleep / resume            home key / back to the app (activity pause-stop / restart-start-resume)
  autofill <package> [web-domain] <field:hint-or-inputtype ...> [label=<app name>]
                            another app's screen in front (with a web domain: a page in that browser) and the
                            fill request sent to the autofill service; tap a suggestion there, back leaves it
  finger ok|fail            a finger on the sensor, accepted or refused
  sensor on|off             a fingerprint enrolled or not
  net on|off                the network
  clipboard                 print the clipboard
  wait <seconds>            let the app run
  quit                      leave
";

        // ---- commands (on the main thread) ----

        private string Execute(string verb, List<string> words, string command)
        {
            string Rest(int from) => words.Count > from ? string.Join(" ", words.Skip(from)) : "";
            switch (verb)
            {
                case "show": return "";
                case "tap": return Tap(Rest(1));
                case "type": return TypeText(words.Count > 1 ? words[1] : "", Rest(2));
                case "submit": return Submit(Rest(1));
                case "pick": return Pick(words.Count > 1 ? words[1] : "", Rest(2));
                case "toggle": return Toggle(Rest(1));
                case "refresh": return Refresh();
                case "back": return Back();
                case "up": return Up();
                case "scroll": return Scroll();
                case "answer": return Answer(Rest(1));
                case "sleep": GoHome(); return "";
                case "resume": ReturnToApp(); return "";
                case "autofill": return Autofill(words);
                case "finger":
                    var ok = Rest(1).Equals("ok", StringComparison.OrdinalIgnoreCase);
                    return BiometricSensor.Touch(ok) ? "" : "no fingerprint prompt is open";
                case "sensor":
                    BiometricSensor.Enrolled = Rest(1).Equals("on", StringComparison.OrdinalIgnoreCase);
                    return $"sensor: {(BiometricSensor.Enrolled ? "a finger enrolled" : "no finger enrolled")}";
                case "net":
                    AndroidDevice.Network.NetworkAccess = Rest(1).Equals("off", StringComparison.OrdinalIgnoreCase) ? NetworkAccess.None : NetworkAccess.Internet;
                    return $"network: {(AndroidDevice.Network.NetworkAccess == NetworkAccess.Internet ? "on" : "off")}";
                case "clipboard": return $"clipboard: \"{ScreenReader.Show(AndroidDevice.Clipboard.Text)}\"";
                default: return $"unknown command: {verb} (try help)";
            }
        }

        private List<ScreenItem> ReadItems() => ScreenReader.Read(WindowOnMain);

        private static ScreenItem Find(IEnumerable<ScreenItem> items, string target, Func<ScreenItem, bool> which)
        {
            var candidates = items.Where(which).ToList();
            target = target.Trim();
            bool Has(ScreenItem i, Func<string, bool> test) => i.Keys.Any(k => !string.IsNullOrWhiteSpace(k) && test(k.Trim()));
            return candidates.FirstOrDefault(i => Has(i, k => k == target))
                ?? candidates.FirstOrDefault(i => Has(i, k => k.Equals(target, StringComparison.OrdinalIgnoreCase)))
                ?? candidates.FirstOrDefault(i => Has(i, k => k.Contains(target, StringComparison.OrdinalIgnoreCase)));
        }

        private string Tap(string target)
        {
            if (string.IsNullOrWhiteSpace(target)) return "tap what?";
            if (OtherAppScreenInFront) return TapOtherApp(target);
            var items = ReadItems();
            ScreenItem item;
            var split = target.IndexOf(" > ", StringComparison.Ordinal);
            if (split > 0)
            {
                var row = Find(items, target[..split], i => i.Kind is "row" or "group");
                if (row == null) return $"no row \"{target[..split]}\" on screen";
                item = Find(items, target[(split + 3)..], i => i.Owner == row && i.Line == null);
                if (item == null) return $"nothing to tap in that row named \"{target[(split + 3)..]}\"";
            }
            else item = Find(items, target, i => i.Line != null && i.Kind != "page");
            if (item == null) return $"nothing on screen matches \"{target}\"";
            return TapItem(item);
        }

        private string TapItem(ScreenItem item)
        {
            switch (item.Target)
            {
                case WebPart part: return part.Browser.Tap(part);
                case ToolbarItem tool:
                    if (!tool.IsEnabled) return "that toolbar item is disabled";
                    ((IMenuItemController)tool).Activate();
                    return "";
                case Page tab when item.Kind == "tab":
                    if (tab.Parent is TabbedPage tabs) tabs.CurrentPage = tab;
                    return "";
            }
            if (item.Kind == "row") return TapRow(item.Row);

            // The touch goes to the innermost view that takes taps: the element itself or an ancestor.
            for (var element = item.Target as Element; element != null && element is not Page; element = element.Parent)
            {
                switch (element)
                {
                    case Button button:
                        if (!button.IsEnabled) return "that button is disabled";
                        button.SendPressed();
                        button.SendReleased();
                        button.SendClicked();
                        return "";
                    case ImageButton imageButton:
                        if (!imageButton.IsEnabled) return "that button is disabled";
                        imageButton.SendClicked();
                        return "";
                    case InputView input:
                        input.Focus();
                        return "";
                    case View view when ScreenReader.HasTap(view):
                        if (!view.IsEnabled) return "that is disabled";
                        SendTapped(view);
                        return "";
                }
            }
            if (item.Owner?.Kind == "row") return TapRow(item.Owner.Row);
            return $"\"{item.Text ?? item.Name}\" does not take taps";
        }

        private static void SendTapped(View view)
        {
            var send = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?? throw new MissingMethodException(nameof(TapGestureRecognizer), "SendTapped");
            foreach (var recognizer in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                send.Invoke(recognizer, new object[] { view, null });
        }

        /// <summary>A tap on a list row, as the platform list reports it: a ListView raises ItemTapped and selects;
        /// a CollectionView runs a tap gesture on the row's root, else selects (Single) or toggles (Multiple).</summary>
        private static string TapRow(RowInfo row)
        {
            switch (row.List)
            {
                case ListView list:
                    if (!list.IsEnabled) return "that list is disabled";
                    if (row.Group >= 0) list.NotifyRowTapped(row.Group, row.Index, (Cell)row.View);
                    else list.NotifyRowTapped(row.Index, (Cell)row.View);
                    return "";
                case ItemsView view:
                    if (row.View is View root && ScreenReader.HasTap(root)) { SendTapped(root); return ""; }
                    if (view is SelectableItemsView selectable)
                    {
                        switch (selectable.SelectionMode)
                        {
                            case SelectionMode.Single:
                                selectable.SelectedItem = row.Item;
                                return "";
                            case SelectionMode.Multiple:
                                if (selectable.SelectedItems.Contains(row.Item)) selectable.SelectedItems.Remove(row.Item);
                                else selectable.SelectedItems.Add(row.Item);
                                return "";
                        }
                    }
                    return "the row does not take taps (no selection, no gesture)";
            }
            return "";
        }

        private string TypeText(string target, string text)
        {
            var item = Find(ReadItems(), target, i => i.Target is InputView or WebPart { Kind: "field" });
            if (item == null) return $"no field \"{target}\" on screen";
            if (item.Target is WebPart field) return field.Browser.Type(field, text);
            var input = (InputView)item.Target;
            if (!input.IsEnabled || input.IsReadOnly) return "that field does not take text";
            if (input.MaxLength >= 0 && text.Length > input.MaxLength) text = text[..input.MaxLength];
            input.Focus();
            // The whole text is set at once, so TextChanged fires once with the final value, where
            // typing on a device raises it for each keystroke.
            input.Text = text;
            return "";
        }

        private string Submit(string target)
        {
            var item = Find(ReadItems(), target, i => i.Target is Entry or SearchBar or WebPart { Kind: "field" });
            switch (item?.Target)
            {
                case WebPart field: return field.Browser.Enter(field);
                case Entry entry: entry.SendCompleted(); return "";
                case SearchBar search: search.OnSearchButtonPressed(); return "";
                default: return $"no entry or search bar \"{target}\" on screen";
            }
        }

        private string Pick(string target, string choice)
        {
            var item = Find(ReadItems(), target, i => i.Target is Picker);
            if (item == null) return $"no picker \"{target}\" on screen";
            var picker = (Picker)item.Target;
            if (!picker.IsEnabled) return "that picker is disabled";
            var index = picker.Items.IndexOf(choice);
            if (index < 0) index = picker.Items.ToList().FindIndex(i => string.Equals(i, choice, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return $"the picker has no \"{choice}\" (it has: {string.Join(", ", picker.Items)})";
            picker.SelectedIndex = index;
            return "";
        }

        private string Toggle(string target)
        {
            var item = Find(ReadItems(), target, i => i.Target is Switch or CheckBox);
            switch (item?.Target)
            {
                case Switch toggle when toggle.IsEnabled: toggle.IsToggled = !toggle.IsToggled; return "";
                case CheckBox check when check.IsEnabled: check.IsChecked = !check.IsChecked; return "";
                case null: return $"no switch \"{target}\" on screen";
                default: return "that switch is disabled";
            }
        }

        private string Refresh()
        {
            foreach (var item in ReadItems())
            {
                if (item.Target is ListView { IsPullToRefreshEnabled: true, IsRefreshing: false } list && list.IsEnabled)
                {
                    list.SendRefreshing();
                    return "";
                }
                for (var element = item.Target as Element; element != null && element is not Page; element = element.Parent)
                {
                    if (element is RefreshView refresh)
                    {
                        if (!refresh.IsEnabled || refresh.IsRefreshing) return "the list is not refreshable now";
                        refresh.IsRefreshing = true;
                        return "";
                    }
                }
            }
            return "nothing to pull to refresh";
        }

        private string Back()
        {
            var dialog = StandInDialog.Top;
            if (dialog != null) { dialog.Dismiss(); return ""; }
            if (BiometricSensor.IsPrompting) { BiometricSensor.Cancel(); return ""; }
            if (OtherAppScreenInFront) { GoHome(); return ""; }
            var top = Front.Top;
            if (top == null) return "no app on screen";
            top.Activity.PerformBackPressed();
            return "";
        }

        private string Up()
        {
            if (ScreenReader.TopPage(WindowOnMain)?.Parent is not NavigationPage nav || nav.Navigation.NavigationStack.Count < 2)
                return "no back arrow on this page";
            _ = nav.PopAsync();
            return "";
        }

        private string Scroll()
        {
            var list = ReadItems().Select(i => i.Target).OfType<ListView>().FirstOrDefault(l => !l.IsGroupingEnabled && l.TemplatedItems.Count > 0);
            if (list == null) return "no list to scroll";
            // Only the last cell gets ItemAppearing here; scrolling a real list raises it for
            // every row that comes into view on the way. Grouped lists are not scrolled at all.
            list.SendCellAppearing(list.TemplatedItems[list.TemplatedItems.Count - 1]);
            return "";
        }

        private string Answer(string text)
        {
            var dialog = StandInDialog.Top;
            if (dialog == null) return "no dialog is open";
            if (dialog.Answer(text)) return "";
            if (dialog.Kind == DialogKind.Prompt)
            {
                dialog.Text = dialog.MaxLength >= 0 && text.Length > dialog.MaxLength ? text[..dialog.MaxLength] : text;
                dialog.Answer(dialog.Buttons.First());
                return "";
            }
            return $"the dialog has no button \"{text}\" (it has: {string.Join(", ", dialog.Buttons)})";
        }

        // ---- the screen ----

        private string RenderScreen()
        {
            var sb = new StringBuilder();
            lock (_notices)
            {
                foreach (var notice in _notices) sb.AppendLine(notice);
                _notices.Clear();
            }
            if (_killed) return sb.AppendLine("(the app's process was killed)").ToString();
            if (OtherAppScreenInFront) return sb.Append(OtherAppScreen()).ToString();
            var top = Front.Top;
            if (top == null) return sb.AppendLine("(home screen: the app has no activity in front)").ToString();
            if (top.State != ActivityState.Resumed) sb.AppendLine($"(the app is in the background: {top.Activity.GetType().Name} {top.State.ToString().ToLowerInvariant()})");
            var window = WindowOnMain;
            if (window == null) sb.AppendLine($"== activity {top.Activity.GetType().Name} (no MAUI window) ==");
            else foreach (var item in ScreenReader.Read(window).Where(i => i.Line != null)) sb.AppendLine(item.Line);

            var dialog = StandInDialog.Top;
            if (dialog != null)
            {
                var kind = dialog.Kind switch { DialogKind.Alert => "alert", DialogKind.ActionSheet => "sheet", _ => "prompt" };
                sb.AppendLine($"-- {kind}: {ScreenReader.Show(dialog.Title)} --");
                if (!string.IsNullOrEmpty(dialog.Message)) sb.AppendLine(ScreenReader.Show(dialog.Message));
                if (dialog.Kind == DialogKind.Prompt)
                    sb.AppendLine($"field: \"{ScreenReader.Show(dialog.Text)}\"" + (string.IsNullOrEmpty(dialog.Placeholder) ? "" : $" placeholder \"{ScreenReader.Show(dialog.Placeholder)}\""));
                sb.AppendLine("buttons: " + string.Join(" ", dialog.Buttons.Select(b => $"[{ScreenReader.Show(b)}]")));
            }
            var prompt = BiometricSensor.Prompt;
            if (prompt != null)
            {
                sb.AppendLine($"-- fingerprint: {ScreenReader.Show(prompt.Title)} --");
                if (!string.IsNullOrEmpty(prompt.Reason)) sb.AppendLine(ScreenReader.Show(prompt.Reason));
                sb.AppendLine("(finger ok|fail, back to cancel)");
            }
            return sb.ToString();
        }

        // ---- the system's side ----

        private void Notice(string text)
        {
            lock (_notices) _notices.Add(text);
        }

        private void OnCrash(Exception e)
        {
            // Unlike Android, where an uncaught exception on the main thread ends the app's
            // process, the crash is only recorded, written in logcat's format and shown as a
            // notice, and the app keeps running.
            lock (_crashes) _crashes.Add(e);
            Console.Error.WriteLine($"E/AndroidRuntime: FATAL EXCEPTION: main\n{e}");
            Notice($"!! crash: {e.GetType().Name}: {ScreenReader.Show(e.Message)}");
        }

        private void OnActivityStartRequested(object sender, Intent intent) => Loop.Post(() => StartActivity(sender, intent));
        private void OnFinishRequested(object sender, EventArgs e) => Loop.Post(() => FinishActivity((Activity)sender));
        private void OnUriOpened(string uri) => Notice($">> opened: {uri}");

        private void OnKillRequested(int pid)
        {
            if (pid != Environment.ProcessId) return;
            _killed = true;
            Notice("system: the app killed its own process");
            // Only the main loop is cancelled: the host process and its static state live on,
            // whereas on Android the whole process ends. Boot therefore resets state that a new
            // process would start without, such as the service registry.
            _stop.Cancel();
        }

        public void Dispose()
        {
            if (Current == this) Current = null;
            Context.ActivityStartRequested -= OnActivityStartRequested;
            Activity.FinishRequested -= OnFinishRequested;
            Android.OS.Process.KillRequested -= OnKillRequested;
            AndroidDevice.UriOpened -= OnUriOpened;
            Loop.UnhandledException -= OnCrash;
            _httpSubscription?.Dispose();
            _stop.Cancel();
        }

        private static List<string> Tokenize(string line)
        {
            var words = new List<string>();
            var sb = new StringBuilder();
            var quoted = false;
            foreach (var c in line)
            {
                if (c == '"') { quoted = !quoted; continue; }
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (sb.Length > 0) { words.Add(sb.ToString()); sb.Clear(); }
                    continue;
                }
                sb.Append(c);
            }
            if (sb.Length > 0) words.Add(sb.ToString());
            return words;
        }

        /// <summary>Counts HTTP requests in flight (System.Net.Http's diagnostic events), so that a command waits for
        /// the app's server calls.</summary>
        private sealed class HttpTracker : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
        {
            private int _inFlight;
            public int InFlight => Math.Max(0, Volatile.Read(ref _inFlight));

            public void OnNext(DiagnosticListener listener)
            {
                if (listener.Name == "HttpHandlerDiagnosticListener") listener.Subscribe(this, (name, _, _) => name.StartsWith("System.Net.Http.HttpRequestOut", StringComparison.Ordinal));
            }

            public void OnNext(KeyValuePair<string, object> e)
            {
                if (e.Key == "System.Net.Http.HttpRequestOut.Start") Interlocked.Increment(ref _inFlight);
                else if (e.Key == "System.Net.Http.HttpRequestOut.Stop") Interlocked.Decrement(ref _inFlight);
            }

            public void OnCompleted() { }
            public void OnError(Exception error) { }
        }
    }
}
