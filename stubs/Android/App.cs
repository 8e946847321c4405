// Stand-in for Mono.Android's Android.App: Application (the app's context, activity lifecycle callbacks),
// Activity (intent, result, finish, theme, window, lifecycle), Service, PendingIntent, and the attributes the
// classes carry ([Application], [Activity], [Service], [IntentFilter], [MetaData]) so the phone finds them by
// reflection. The phone plays Android's system: it creates the classes and calls the Perform* methods.
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1,
        FirstUser = 1,
    }

    public class Application : ContextWrapper
    {
        private static Application _current;
        private readonly List<IActivityLifecycleCallbacks> _callbacks = new List<IActivityLifecycleCallbacks>();

        public Application() { _current = this; }
        protected Application(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { _current = this; }

        /// <summary>The application's context (the last Application created in this process).</summary>
        public static Context Context => _current;

        /// <summary>Stand-in: the package name the manifest gives the app; the phone sets it from AndroidManifest.xml.</summary>
        public static string ManifestPackage { get; set; }

        public override Context ApplicationContext => this;
        public override string PackageName => ManifestPackage;

        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lock (_callbacks) _callbacks.Add(callback);
        }

        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lock (_callbacks) _callbacks.Remove(callback);
        }

        internal void Dispatch(Action<IActivityLifecycleCallbacks> call)
        {
            IActivityLifecycleCallbacks[] callbacks;
            lock (_callbacks) callbacks = _callbacks.ToArray();
            foreach (var callback in callbacks) call(callback);
        }

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityStarted(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityStopped(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityDestroyed(Activity activity);
        }
    }

    public class Activity : ContextWrapper
    {
        private bool _calledSuper;

        public Activity() { }
        protected Activity(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        /// <summary>Stand-in: the phone learns here that an activity called Finish or FinishAndRemoveTask (sender: the activity).</summary>
        public static event EventHandler FinishRequested;

        /// <summary>The intent that started the activity; the phone sets it before PerformCreate.</summary>
        public virtual Intent Intent { get; set; }
        public Application Application => Application.Context as Application;
        public override Context ApplicationContext => Application.Context;
        public Android.Views.Window Window { get; } = new Android.Views.Window();
        /// <summary>No view is focused: the stand-in has no native views.</summary>
        public Android.Views.View CurrentFocus => null;

        /// <summary>The result set by SetResult (Canceled unless set), and its data.</summary>
        public Result ResultCode { get; private set; } = Result.Canceled;
        public Intent ResultData { get; private set; }
        public bool IsFinishing { get; private set; }
        /// <summary>Stand-in: true when the activity asked to finish and remove its task.</summary>
        public bool RemovesTask { get; private set; }

        public void SetResult(Result resultCode) => SetResult(resultCode, null);
        public void SetResult(Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }

        public virtual void Finish()
        {
            IsFinishing = true;
            FinishRequested?.Invoke(this, EventArgs.Empty);
        }

        public virtual void FinishAndRemoveTask()
        {
            RemovesTask = true;
            Finish();
        }

        public override void StartActivity(Intent intent) => base.StartActivity(intent);

        // Lifecycle: each base method tells the application's lifecycle callbacks, as Android's do.
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
            _calledSuper = true;
            Application?.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
        }

        public virtual void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState) => OnCreate(savedInstanceState);

        protected virtual void OnStart() { _calledSuper = true; Application?.Dispatch(c => c.OnActivityStarted(this)); }
        protected virtual void OnPostCreate(Bundle savedInstanceState) { _calledSuper = true; }
        protected virtual void OnRestart() { _calledSuper = true; }
        protected virtual void OnResume() { _calledSuper = true; Application?.Dispatch(c => c.OnActivityResumed(this)); }
        protected virtual void OnPause() { _calledSuper = true; Application?.Dispatch(c => c.OnActivityPaused(this)); }
        protected virtual void OnStop() { _calledSuper = true; Application?.Dispatch(c => c.OnActivityStopped(this)); }
        protected virtual void OnDestroy() { _calledSuper = true; Application?.Dispatch(c => c.OnActivityDestroyed(this)); }
        protected virtual void OnNewIntent(Intent intent) { }
        public virtual void OnBackPressed() => Finish();

        // Stand-in: the system's side of the lifecycle, called by the phone. Like Android, each throws
        // SuperNotCalledException when an override did not call through to the base method.
        /// <summary>Android calls OnCreate(Bundle, PersistableBundle) only for an activity whose manifest entry is
        /// persistableMode="persistAcrossReboots"; pass a PersistableBundle only then.</summary>
        public void PerformCreate(Bundle savedInstanceState, PersistableBundle persistentState = null) =>
            Perform("OnCreate", () => { if (persistentState != null) OnCreate(savedInstanceState, persistentState); else OnCreate(savedInstanceState); });
        public void PerformStart() => Perform("OnStart", OnStart);
        /// <summary>After OnStart on the first start (Android: onPostCreate).</summary>
        public void PerformPostCreate(Bundle savedInstanceState) => Perform("OnPostCreate", () => OnPostCreate(savedInstanceState));
        /// <summary>Before OnStart when a stopped activity comes back (Android: onRestart).</summary>
        public void PerformRestart() => Perform("OnRestart", OnRestart);
        /// <summary>The back key or gesture (the system calls onBackPressed; no super check, as on Android).</summary>
        public void PerformBackPressed() => OnBackPressed();
        public void PerformResume() => Perform("OnResume", OnResume);
        public void PerformPause() => Perform("OnPause", OnPause);
        public void PerformStop() => Perform("OnStop", OnStop);
        public void PerformDestroy() => Perform("OnDestroy", OnDestroy);
        public void PerformNewIntent(Intent intent) { Intent = intent; OnNewIntent(intent); }

        private void Perform(string name, Action call)
        {
            _calledSuper = false;
            call();
            if (!_calledSuper)
                throw new Android.Util.SuperNotCalledException($"Activity {GetType().FullName} did not call through to super.{name}()");
        }
    }

    public abstract class Service : ContextWrapper
    {
        protected Service() { }
        protected Service(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        public Application Application => Application.Context as Application;
        public virtual void OnCreate() { }
        public virtual void OnDestroy() { }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000,
        NoCreate = 0x20000000,
        CancelCurrent = 0x10000000,
        UpdateCurrent = 0x08000000,
        Immutable = 0x04000000,
        Mutable = 0x02000000,
    }

    /// <summary>Keeps the intent it will start; sending it asks the system to start that intent.</summary>
    public sealed class PendingIntent : Java.Lang.Object
    {
        private PendingIntent(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            Context = context;
            RequestCode = requestCode;
            Intent = new Intent(intent);
            Flags = flags;
            IntentSender = new IntentSender(this);
        }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(context, requestCode, intent, flags);

        public IntentSender IntentSender { get; }
        /// <summary>Stand-in: what the PendingIntent was made with.</summary>
        public Context Context { get; }
        public int RequestCode { get; }
        public Intent Intent { get; }
        public PendingIntentFlags Flags { get; }

        /// <summary>Starts the kept intent; a mutable PendingIntent takes the fill-in intent's extras first.</summary>
        public void Send(Context context, Result code, Intent fillIn)
        {
            var intent = new Intent(Intent);
            if (fillIn != null && Flags.HasFlag(PendingIntentFlags.Mutable)) intent.FillIn(fillIn);
            (context ?? Context).StartActivity(intent);
        }
    }

    /// <summary>Named by `using static` only.</summary>
    public sealed class ActivityManager : Java.Lang.Object { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public bool Exported { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Permission { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name) { Name = name; }
        public string Name { get; }
        public string Resource { get; set; }
        public string Value { get; set; }
    }
}

namespace Android.Util
{
    public class AndroidException : Java.Lang.Exception
    {
        public AndroidException(string message) : base(message) { }
    }

    public sealed class SuperNotCalledException : AndroidException
    {
        public SuperNotCalledException(string message) : base(message) { }
    }
}
