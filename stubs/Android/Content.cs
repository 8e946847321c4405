// Stand-in for Mono.Android's Android.Content, Android.Content.PM and Android.Content.Res parts that the Android
// code calls: Context (system services, the package manager, starting activities), Intent with its extras kept and
// read back, ComponentName, IntentSender, and the package manager's application labels.
using Android.App;
using Android.OS;
using Android.Views.Autofill;
using Android.Views.InputMethods;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";
        public const string AutofillService = "autofill";

        protected Context() { }
        protected Context(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        /// <summary>Stand-in: the phone learns here that a context asked to start an activity (sender: that context).
        /// The phone starts the activity the intent names, or plays the system for an action intent.</summary>
        public static event EventHandler<Intent> ActivityStartRequested;

        public virtual Context ApplicationContext => Application.Context;
        public virtual string PackageName => Application.Context?.PackageName;
        public virtual PM.PackageManager PackageManager => PM.PackageManager.Device;

        /// <summary>The theme set by SetTheme (a Resource.Style id); 0 when none.</summary>
        public int ThemeResId { get; private set; }
        public virtual void SetTheme(int resid) => ThemeResId = resid;

        public virtual Java.Lang.Object GetSystemService(string name) => name switch
        {
            InputMethodService => InputMethodManager.Instance,
            AutofillService => new AutofillManager(this),
            _ => null,
        };

        public Java.Lang.Object GetSystemService(Java.Lang.Class serviceClass)
        {
            if (serviceClass.Type == typeof(InputMethodManager)) return GetSystemService(InputMethodService);
            if (serviceClass.Type == typeof(AutofillManager)) return GetSystemService(AutofillService);
            return null;
        }

        public virtual void StartActivity(Intent intent)
        {
            ArgumentNullException.ThrowIfNull(intent);
            ActivityStartRequested?.Invoke(this, intent);
        }
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper() { }
        protected ContextWrapper(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }

        /// <summary>The component for a .NET class: its Java name is its [Register] name, else its full name.</summary>
        public ComponentName(Context pkg, Type cls)
        {
            PackageName = pkg?.PackageName;
            ClassName = (cls.GetCustomAttributes(typeof(Android.Runtime.RegisterAttribute), false).FirstOrDefault() as Android.Runtime.RegisterAttribute)?.Name ?? cls.FullName;
            Type = cls;
        }

        public string PackageName { get; }
        public string ClassName { get; }
        /// <summary>Stand-in: the .NET class when the component was named by one; null when named by strings.</summary>
        public Type Type { get; }

        public string FlattenToString() => $"{PackageName}/{ClassName}";
        public override string ToString() => $"ComponentInfo{{{FlattenToString()}}}";
        public override bool Equals(object obj) => obj is ComponentName c && c.PackageName == PackageName && c.ClassName == ClassName;
        public override int GetHashCode() => HashCode.Combine(PackageName, ClassName);
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";

        private Bundle _extras;
        private readonly HashSet<string> _categories = new HashSet<string>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, Type type) { Component = new ComponentName(packageContext, type); }
        public Intent(Intent o)
        {
            Action = o.Action;
            Data = o.Data;
            Component = o.Component;
            Flags = o.Flags;
            _categories.UnionWith(o._categories);
            if (o._extras != null) _extras = new Bundle(o._extras);
        }

        public string Action { get; set; }
        public ComponentName Component { get; set; }
        public Android.Net.Uri Data { get; private set; }
        public int Flags { get; set; }

        /// <summary>A copy of the extras, or null when there are none (as on Android).</summary>
        public Bundle Extras => _extras == null ? null : new Bundle(_extras);

        public ICollection<string> Categories => _categories.ToList();
        public Intent AddCategory(string category) { _categories.Add(category); return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetAction(string action) { Action = action; return this; }

        private Bundle ExtrasForWrite => _extras ??= new Bundle();

        public Intent PutExtra(string name, bool value) { ExtrasForWrite.PutBoolean(name, value); return this; }
        public Intent PutExtra(string name, int value) { ExtrasForWrite.PutInt(name, value); return this; }
        public Intent PutExtra(string name, string value) { ExtrasForWrite.PutString(name, value); return this; }
        public Intent PutExtra(string name, string[] value) { ExtrasForWrite.PutStringArray(name, value); return this; }
        public Intent PutExtra(string name, IParcelable value) { ExtrasForWrite.PutParcelable(name, value); return this; }
        public Intent PutExtras(Bundle extras) { ExtrasForWrite.PutAll(extras); return this; }

        public bool HasExtra(string name) => _extras?.ContainsKey(name) == true;
        public string GetStringExtra(string name) => _extras?.GetString(name);
        public string[] GetStringArrayExtra(string name) => _extras?.GetStringArray(name);
        public bool GetBooleanExtra(string name, bool defaultValue) => _extras?.GetBoolean(name, defaultValue) ?? defaultValue;
        public int GetIntExtra(string name, int defaultValue) => _extras?.GetInt(name, defaultValue) ?? defaultValue;
        public Java.Lang.Object GetParcelableExtra(string name) => _extras?.GetParcelable(name);

        /// <summary>Android's fillIn: the other intent's extras are added to these (used when a mutable
        /// PendingIntent is sent with a fill-in intent). Returns nonzero when something changed.</summary>
        public int FillIn(Intent other, int flags = 0)
        {
            if (other?._extras == null) return 0;
            ExtrasForWrite.PutAll(other._extras);
            return 1;
        }

        public override string ToString() =>
            $"Intent {{ act={Action} cmp={Component?.FlattenToString()} dat={Data} extras={string.Join(",", _extras?.KeySet() ?? Array.Empty<string>())} }}";
    }

    /// <summary>The sender side of a PendingIntent (what autofill datasets take for authentication).</summary>
    public sealed class IntentSender : Java.Lang.Object
    {
        internal IntentSender(PendingIntent pendingIntent) { PendingIntent = pendingIntent; }

        /// <summary>Stand-in: the PendingIntent this sends, and the intent it will start.</summary>
        public PendingIntent PendingIntent { get; }
        public Intent Intent => PendingIntent.Intent;

        public void SendIntent(Context context, Result code, Intent intent) => PendingIntent.Send(context, code, intent);
    }

    /// <summary>Named by an alias only.</summary>
    public static class DialogInterface
    {
        public const int ButtonPositive = -1;
        public const int ButtonNegative = -2;
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000,
    }

    [Flags]
    public enum PackageInfoFlags
    {
        None = 0,
        MetaData = 0x80,
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string NonLocalizedLabel { get; set; }
    }

    /// <summary>The device's installed applications (package name and label).</summary>
    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Device = new PackageManager();

        private readonly Dictionary<string, ApplicationInfo> _installed = new Dictionary<string, ApplicationInfo>();

        /// <summary>Stand-in: the phone installs an application with its label (the name the launcher shows).</summary>
        public void Install(string packageName, string label)
        {
            lock (_installed) _installed[packageName] = new ApplicationInfo { PackageName = packageName, NonLocalizedLabel = label };
        }

        /// <summary>Stand-in: the phone removes an application.</summary>
        public void Uninstall(string packageName)
        {
            lock (_installed) _installed.Remove(packageName);
        }

        public ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags)
        {
            lock (_installed)
                return _installed.TryGetValue(packageName ?? string.Empty, out var info) ? info : throw new NameNotFoundException(packageName);
        }

        public string GetApplicationLabel(ApplicationInfo info) => info.NonLocalizedLabel ?? info.PackageName;

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>Named by `using` lines only.</summary>
    public sealed class AssetManager : Java.Lang.Object { }
}
