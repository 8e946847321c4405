// Stand-in for Mono.Android's Android.OS, Android.Net, Android.Util, Android.Text and Android.Provider parts that
// the Android code calls: Bundle (values kept and read back), the SDK level, cancellation, the process, the log
// (written to standard error), Uri, Pair, input types and the Settings actions.
namespace Android.OS
{
    public interface IParcelable { }

    public interface IBinder { }

    /// <summary>A key/value map; values are kept as given and read back by type (a value of another type reads as absent).</summary>
    public sealed class Bundle : Java.Lang.Object, IParcelable
    {
        private readonly Dictionary<string, object> _map;

        public Bundle() { _map = new Dictionary<string, object>(); }
        public Bundle(Bundle other) { _map = other == null ? new Dictionary<string, object>() : new Dictionary<string, object>(other._map); }

        public int Size() => _map.Count;
        public bool IsEmpty => _map.Count == 0;
        public ICollection<string> KeySet() => _map.Keys.ToList();
        public bool ContainsKey(string key) => _map.ContainsKey(key);
        /// <summary>The value as it was put (the stand-in returns the .NET value; Android boxes it as a Java object).</summary>
        public object Get(string key) => _map.TryGetValue(key, out var v) ? v : null;
        public void Remove(string key) => _map.Remove(key);
        public void Clear() => _map.Clear();
        public void PutAll(Bundle other) { foreach (var kv in other._map) _map[kv.Key] = kv.Value; }

        public void PutString(string key, string value) => _map[key] = value;
        public string GetString(string key) => Get(key) as string;
        public string GetString(string key, string defaultValue) => GetString(key) ?? defaultValue;
        public void PutStringArray(string key, string[] value) => _map[key] = value;
        public string[] GetStringArray(string key) => Get(key) as string[];
        public void PutBoolean(string key, bool value) => _map[key] = value;
        public bool GetBoolean(string key, bool defaultValue = false) => Get(key) is bool b ? b : defaultValue;
        public void PutInt(string key, int value) => _map[key] = value;
        public int GetInt(string key, int defaultValue = 0) => Get(key) is int i ? i : defaultValue;
        public void PutParcelable(string key, IParcelable value) => _map[key] = value;
        public Java.Lang.Object GetParcelable(string key) => Get(key) as Java.Lang.Object;
    }

    public sealed class PersistableBundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        O = 26,
        OMr1 = 27,
        P = 28,
        Q = 29,
        R = 30,
        S = 31,
        SV2 = 32,
        Tiramisu = 33,
        UpsideDownCake = 34,
        VanillaIceCream = 35,
        Baklava = 36,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The device's SDK level. Stand-in: settable by the phone; Android 14 unless told.</summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.UpsideDownCake;
        }
    }

    public sealed class CancellationSignal : Java.Lang.Object
    {
        public bool IsCanceled { get; private set; }
        public void Cancel() => IsCanceled = true;
    }

    public static class Process
    {
        /// <summary>Stand-in: the phone learns here that the app asked to kill a process (the argument is the pid).
        /// With no handler, killing the own process ends it, as on Android.</summary>
        public static event Action<int> KillRequested;

        public static int MyPid() => Environment.ProcessId;

        public static void KillProcess(int pid)
        {
            var handler = KillRequested;
            if (handler != null) handler(pid);
            else if (pid == MyPid()) Environment.Exit(0);
        }
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        private readonly string _text;
        private Uri(string text) { _text = text; }
        public static Uri Parse(string uriString) => new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));
        public string Scheme { get { var i = _text.IndexOf(':'); return i > 0 ? _text.Substring(0, i) : null; } }
        public string SchemeSpecificPart { get { var i = _text.IndexOf(':'); return i > 0 ? _text.Substring(i + 1) : _text; } }
        public override string ToString() => _text;
    }
}

namespace Android.Util
{
    public enum LogPriority
    {
        Verbose = 2,
        Debug = 3,
        Info = 4,
        Warn = 5,
        Error = 6,
        Assert = 7,
    }

    /// <summary>Android's log, written to standard error as logcat shows it ("D/tag: message").</summary>
    public static class Log
    {
        public static int WriteLine(LogPriority priority, string tag, string msg)
        {
            var letter = priority switch
            {
                LogPriority.Verbose => 'V',
                LogPriority.Debug => 'D',
                LogPriority.Info => 'I',
                LogPriority.Warn => 'W',
                LogPriority.Error => 'E',
                _ => 'A',
            };
            var line = $"{letter}/{tag}: {msg}";
            Console.Error.WriteLine(line);
            return line.Length;
        }
    }

    public class Pair : Java.Lang.Object
    {
        public Pair(Java.Lang.Object first, Java.Lang.Object second) { First = first; Second = second; }
        public Java.Lang.Object First { get; }
        public Java.Lang.Object Second { get; }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0,
        ClassText = 0x1,
        ClassNumber = 0x2,
        ClassPhone = 0x3,
        TextVariationNormal = 0x0,
        TextVariationUri = 0x10,
        TextVariationEmailAddress = 0x20,
        TextVariationPersonName = 0x60,
        TextVariationPassword = 0x80,
        TextVariationVisiblePassword = 0x90,
        TextVariationWebEditText = 0xa0,
        TextVariationWebEmailAddress = 0xd0,
        TextVariationWebPassword = 0xe0,
    }
}

namespace Android.Provider
{
    public sealed class Settings : Java.Lang.Object
    {
        public const string ActionRequestSetAutofillService = "android.settings.REQUEST_SET_AUTOFILL_SERVICE";
    }

    // Named by `using static` lines only.
    public sealed class UserDictionary : Java.Lang.Object { }
    public sealed class ContactsContract : Java.Lang.Object { }
}
