// Stand-in for AndroidX (AppCompat), Google Material (MaterialButton, TextField), Plugin.CurrentActivity, and the
// Android namespaces that the Android code imports without using anything from them (one type each).
using Android.Content;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity
    {
        public AppCompatActivity() { }
        protected AppCompatActivity(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
    }

    /// <summary>Named by an alias only.</summary>
    public class AlertDialog : Java.Lang.Object { }
}

namespace Google.Android.Material.Button
{
    public class MaterialButton : global::Android.Widget.Button
    {
        public MaterialButton(Context context) : base(context) { }
    }
}

namespace Google.Android.Material.TextField
{
    /// <summary>Named by `using` lines only.</summary>
    public class TextInputLayout : Java.Lang.Object { }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Android.App.Activity Activity { get; set; }
    }

    /// <summary>The plugin's record of the activity in front; the app's lifecycle callbacks keep it.</summary>
    public static class CrossCurrentActivity
    {
        private sealed class CurrentActivityImplementation : ICurrentActivity
        {
            public Android.App.Activity Activity { get; set; }
        }

        public static ICurrentActivity Current { get; } = new CurrentActivityImplementation();
    }
}

// Namespaces named by `using` lines only.
namespace Android.Accounts { public sealed class AccountManager : Java.Lang.Object { } }
namespace Android.Hardware { public sealed class SensorManager : Java.Lang.Object { } }
namespace Android.Hardware.Biometrics { public sealed class BiometricManager : Java.Lang.Object { } }
namespace Android.Hardware.Display { public sealed class DisplayManager : Java.Lang.Object { } }
namespace Android.Hardware.Lights { public sealed class LightsManager : Java.Lang.Object { } }
namespace Android.Media { public sealed class AudioManager : Java.Lang.Object { } }
namespace Android.Media.Session { public sealed class MediaSession : Java.Lang.Object { } }
namespace Android.Print { public sealed class PrintManager : Java.Lang.Object { } }
namespace Android.PrintServices { public abstract class PrintService : Java.Lang.Object { } }
namespace Android.Webkit { public sealed class CookieManager : Java.Lang.Object { } }
