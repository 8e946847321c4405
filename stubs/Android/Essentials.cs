// Stand-in for the Android implementations of the MAUI Essentials parts that the Microsoft.Maui.Essentials package
// leaves unimplemented on plain net10.0 (they throw NotImplementedInReferenceAssemblyException): Preferences and
// SecureStorage (files under the app's data folder, like Android's shared_prefs; the secure store is NOT
// encrypted), DeviceInfo (an Android phone), AppInfo, Connectivity (the phone turns the network on and off),
// Clipboard, Launcher and Browser (the URIs opened are recorded for the phone to show), MainThread and the
// Dispatcher (the main loop, see MainLoop.cs), and the named font sizes that MAUI's Android layer registers. MAUI takes custom implementations only through its internal
// SetDefault/SetCurrent/SetCustomImplementation members, so Install calls those by reflection.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Android.StandIn
{
    /// <summary>The phone's side of the Essentials: its data folder, state and what the app asked of it.</summary>
    public static class AndroidDevice
    {
        private static readonly object Gate = new object();
        private static readonly List<string> Opened = new List<string>();
        private static bool _installed;

        /// <summary>The app's data folder (Android's /data/data/&lt;package&gt;): shared_prefs/ holds Preferences and
        /// SecureStorage, files/ the app's files. Set by Install; defaults under the user's local application data.</summary>
        public static string DataDirectory { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "pelrevio-device");

        public static string FilesDirectory => Path.Combine(DataDirectory, "files");
        public static string SharedPrefsDirectory => Path.Combine(DataDirectory, "shared_prefs");

        public static DeviceState Device { get; } = new DeviceState();
        public static AppState App { get; } = new AppState();
        public static NetworkState Network { get; private set; } = new NetworkState();
        public static ClipboardState Clipboard { get; } = new ClipboardState();

        /// <summary>The main thread's loop; the phone runs it.</summary>
        public static MainLoop MainLoop => Android.StandIn.MainLoop.Current;

        /// <summary>Raised when the app opens a URI through Launcher or Browser (argument: the URI).</summary>
        public static event Action<string> UriOpened;

        /// <summary>The URIs opened so far, oldest first.</summary>
        public static IReadOnlyList<string> OpenedUris { get { lock (Gate) return Opened.ToList(); } }

        /// <summary>Points the device at a data folder, makes a new main loop and installs the Essentials parts into
        /// MAUI. Call before anything else touches MAUI (the loop runs once something calls MainLoop.Run).</summary>
        public static void Install(string dataDirectory)
        {
            DataDirectory = Path.GetFullPath(dataDirectory ?? DataDirectory);
            Directory.CreateDirectory(FilesDirectory);
            Directory.CreateDirectory(SharedPrefsDirectory);
            FileStore.ForgetAll();
            lock (Gate) Opened.Clear();
            // A new process: the earlier one's network is gone with it (its listeners hear no more changes, and
            // what it still runs finds no network), and this one starts online.
            Network.ProcessEnded();
            Network = new NetworkState();
            SetInternal(typeof(Connectivity), "SetCurrent", Network);
            Clipboard.SetTextAsync(null);
            Android.StandIn.MainLoop.Current = new MainLoop();

            if (_installed) return;
            _installed = true;

            SetInternal(typeof(Preferences), "SetDefault", new FilePreferences());
            SetInternal(typeof(SecureStorage), "SetDefault", new FileSecureStorage());
            SetInternal(typeof(DeviceInfo), "SetCurrent", Device);
            SetInternal(typeof(AppInfo), "SetCurrent", App);
            SetInternal(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard), "SetDefault", Clipboard);
            SetInternal(typeof(Launcher), "SetDefault", new UriOpener());
            SetInternal(typeof(Browser), "SetDefault", new UriOpener());
            SetInternal(typeof(MainThread), "SetCustomImplementation",
                new Func<bool>(() => MainLoop?.IsMainThread == true),
                new Action<Action>(action => (MainLoop ?? throw new InvalidOperationException("No main loop")).Post(action)));
            DispatcherProvider.SetCurrent(MainLoopDispatcherProvider.Instance);
            Microsoft.Maui.Controls.DependencyService.RegisterSingleton<Microsoft.Maui.Controls.Internals.IFontNamedSizeService>(new NamedFontSizes());
        }

        private static void SetInternal(Type type, string method, params object[] args)
        {
            var m = type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(type.FullName, method);
            m.Invoke(null, args);
        }

        internal static void RecordOpened(Uri uri)
        {
            lock (Gate) Opened.Add(uri.ToString());
            UriOpened?.Invoke(uri.ToString());
        }

        /// <summary>Runs the action on the main loop when one is running, else at once.</summary>
        internal static void OnMain(Action action)
        {
            var loop = MainLoop;
            if (loop == null || loop.IsMainThread) action();
            else loop.Post(action);
        }
    }

    /// <summary>DeviceInfo: an Android phone. The phone may change any of it.</summary>
    public sealed class DeviceState : IDeviceInfo
    {
        public string Model { get; set; } = "Pixel 8";
        public string Manufacturer { get; set; } = "Google";
        public string Name { get; set; } = "Pixel 8";
        /// <summary>The Android release of the SDK level the device runs (Build.VERSION.SdkInt).</summary>
        public string VersionString => Version.Major.ToString(CultureInfo.InvariantCulture);
        public Version Version => new Version((int)Android.OS.Build.VERSION.SdkInt switch
        {
            26 or 27 => 8,
            28 => 9,
            29 => 10,
            30 => 11,
            31 or 32 => 12,
            33 => 13,
            34 => 14,
            35 => 15,
            _ => 16,
        }, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom { get; set; } = DeviceIdiom.Phone;
        public DeviceType DeviceType { get; set; } = DeviceType.Physical;
    }

    /// <summary>AppInfo: what the installed package says about itself.</summary>
    public sealed class AppState : IAppInfo
    {
        private string _packageName;

        /// <summary>The manifest's package (Application.ManifestPackage) unless set.</summary>
        public string PackageName
        {
            get => _packageName ?? Android.App.Application.ManifestPackage;
            set => _packageName = value;
        }
        public string Name { get; set; } = "Pelrevio";
        public string VersionString { get; set; } = "1.0.0";
        public Version Version => Version.TryParse(VersionString, out var v) ? v : new Version(0, 0);
        public string BuildString { get; set; } = "1";
        public AppTheme RequestedTheme { get; set; } = AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

        /// <summary>Times the app opened its settings screen in the system settings.</summary>
        public int SettingsShown { get; private set; }
        public void ShowSettingsUI() => SettingsShown++;
    }

    /// <summary>Connectivity: the phone turns the network on and off; each change raises ConnectivityChanged on the
    /// main thread, as Android's connectivity broadcast does.</summary>
    public sealed class NetworkState : IConnectivity
    {
        private NetworkAccess _access = NetworkAccess.Internet;

        public NetworkAccess NetworkAccess
        {
            get => _access;
            set
            {
                if (_access == value) return;
                _access = value;
                var args = new ConnectivityChangedEventArgs(value, ConnectionProfiles);
                AndroidDevice.OnMain(() => ConnectivityChanged?.Invoke(this, args));
            }
        }

        public IEnumerable<ConnectionProfile> ConnectionProfiles =>
            _access == NetworkAccess.None ? Array.Empty<ConnectionProfile>() : new[] { ConnectionProfile.WiFi };

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        /// <summary>The app process that used this state has ended: no network, and no change is raised.</summary>
        internal void ProcessEnded()
        {
            _access = NetworkAccess.None;
            ConnectivityChanged = null;
        }
    }

    /// <summary>The clipboard's text (one primary clip).</summary>
    public sealed class ClipboardState : IClipboard
    {
        private string _text;

        public string Text => _text;
        public bool HasText => !string.IsNullOrEmpty(_text);

        public Task SetTextAsync(string text)
        {
            _text = text;
            AndroidDevice.OnMain(() => ClipboardContentChanged?.Invoke(this, EventArgs.Empty));
            return Task.CompletedTask;
        }

        public Task<string> GetTextAsync() => Task.FromResult(_text);

        public event EventHandler<EventArgs> ClipboardContentChanged;
    }

    /// <summary>Launcher and Browser: an intent to view the URI; the phone records it (no browser runs).</summary>
    internal sealed class UriOpener : ILauncher, IBrowser
    {
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(uri?.IsAbsoluteUri == true);

        public Task<bool> OpenAsync(Uri uri)
        {
            ArgumentNullException.ThrowIfNull(uri);
            AndroidDevice.RecordOpened(uri);
            return Task.FromResult(true);
        }

        public Task<bool> OpenAsync(OpenFileRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            AndroidDevice.RecordOpened(new Uri(Path.GetFullPath(request.File.FullPath)));
            return Task.FromResult(true);
        }

        public async Task<bool> TryOpenAsync(Uri uri) => await CanOpenAsync(uri) && await OpenAsync(uri);

        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => OpenAsync(uri);
    }

    /// <summary>The named font sizes (FontSize="Medium" in XAML) as MAUI's Android layer gives them, in sp.</summary>
    internal sealed class NamedFontSizes : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
    {
        public double GetNamedSize(Microsoft.Maui.Controls.NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            Microsoft.Maui.Controls.NamedSize.Micro => 10,
            Microsoft.Maui.Controls.NamedSize.Small => 14,
            Microsoft.Maui.Controls.NamedSize.Medium => 17,
            Microsoft.Maui.Controls.NamedSize.Large => 22,
            Microsoft.Maui.Controls.NamedSize.Body => 16,
            Microsoft.Maui.Controls.NamedSize.Caption => 12,
            Microsoft.Maui.Controls.NamedSize.Header => 96,
            Microsoft.Maui.Controls.NamedSize.Title => 24,
            Microsoft.Maui.Controls.NamedSize.Subtitle => 16,
            _ => 14,
        };
    }

    /// <summary>A name/value file under shared_prefs, read on first use and written on each change.</summary>
    internal sealed class FileStore
    {
        private static readonly Dictionary<string, FileStore> Stores = new Dictionary<string, FileStore>();
        private readonly string _path;
        private readonly Dictionary<string, string> _values;

        private FileStore(string path)
        {
            _path = path;
            _values = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }

        public static FileStore Open(string name)
        {
            lock (Stores)
            {
                var path = Path.Combine(AndroidDevice.SharedPrefsDirectory, name + ".json");
                if (!Stores.TryGetValue(path, out var store)) Stores[path] = store = new FileStore(path);
                return store;
            }
        }

        public static void ForgetAll()
        {
            lock (Stores) Stores.Clear();
        }

        public bool TryGet(string key, out string value) { lock (_values) return _values.TryGetValue(key, out value); }
        public bool Contains(string key) { lock (_values) return _values.ContainsKey(key); }

        public void Set(string key, string value) { lock (_values) { _values[key] = value; Save(); } }

        public bool Remove(string key)
        {
            lock (_values)
            {
                if (!_values.Remove(key)) return false;
                Save();
                return true;
            }
        }

        public void Clear() { lock (_values) { _values.Clear(); Save(); } }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, _path, true);
        }
    }

    /// <summary>Preferences: shared_prefs/&lt;package&gt;_preferences.json, or &lt;sharedName&gt;.json. Values are kept
    /// as invariant text and read back as the type asked for (the default when absent or not of that type).</summary>
    internal sealed class FilePreferences : IPreferences
    {
        private static FileStore Store(string sharedName) =>
            FileStore.Open(string.IsNullOrEmpty(sharedName) ? $"{AndroidDevice.App.PackageName}_preferences" : sharedName);

        public bool ContainsKey(string key, string sharedName = null) => Store(sharedName).Contains(key);
        public void Remove(string key, string sharedName = null) => Store(sharedName).Remove(key);
        public void Clear(string sharedName = null) => Store(sharedName).Clear();

        public void Set<T>(string key, T value, string sharedName = null)
        {
            if (value == null) { Store(sharedName).Remove(key); return; }
            var text = value switch
            {
                DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
                DateTimeOffset d => d.ToString("O", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString(),
            };
            Store(sharedName).Set(key, text);
        }

        public T Get<T>(string key, T defaultValue, string sharedName = null)
        {
            if (!Store(sharedName).TryGet(key, out var text)) return defaultValue;
            try
            {
                object value = typeof(T) == typeof(string) ? text
                    : typeof(T) == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
                    : typeof(T) == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return (T)value;
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
                return defaultValue;
            }
        }
    }

    /// <summary>SecureStorage: shared_prefs/&lt;package&gt;.microsoft.maui.essentials.preferences.json (Android keeps it
    /// encrypted with a Keystore key; the stand-in keeps it plain). GetAsync and SetAsync run on the thread pool, as
    /// MAUI's Android implementation does, so an await on them resumes later on the main thread.</summary>
    internal sealed class FileSecureStorage : ISecureStorage
    {
        private static FileStore Store => FileStore.Open($"{AndroidDevice.App.PackageName}.microsoft.maui.essentials.preferences");

        public Task<string> GetAsync(string key)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            return Task.Run(() => Store.TryGet(key, out var value) ? value : null);
        }

        public Task SetAsync(string key, string value)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            ArgumentNullException.ThrowIfNull(value);
            return Task.Run(() => Store.Set(key, value));
        }

        public bool Remove(string key) => Store.Remove(key);
        public void RemoveAll() => Store.Clear();
    }
}
