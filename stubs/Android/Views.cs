// Stand-in for Mono.Android's Android.Views, Android.Views.Autofill, Android.Views.InputMethods, Android.Widget and
// Android.Graphics parts that the Android code calls: views that keep their text and gravity, the window's status
// bar colour, autofill ids and values, the autofill manager (which autofill service the user enabled), the input
// method manager, and RemoteViews that keep the texts set on them by view id.
using Android.Content;
using Android.OS;

namespace Android.Views
{
    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        CenterHorizontal = 0x1,
        Left = 0x3,
        Right = 0x5,
        CenterVertical = 0x10,
        Center = 0x11,
        Top = 0x30,
        Bottom = 0x50,
        Start = 0x800003,
        End = 0x800005,
    }

    [Flags]
    public enum WindowManagerFlags
    {
        Secure = 0x2000,
    }

    public enum AutofillType
    {
        None = 0,
        Text = 1,
        Toggle = 2,
        List = 3,
        Date = 4,
    }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }
        public Context Context { get; }
        /// <summary>No stand-in view is attached to a native window, so it has no token.</summary>
        public IBinder WindowToken => null;
    }

    public abstract class ViewGroup : View
    {
        protected ViewGroup(Context context) : base(context) { }
    }

    public sealed class Window : Java.Lang.Object
    {
        public Android.Graphics.Color StatusBarColor { get; private set; }
        public void SetStatusBarColor(Android.Graphics.Color color) => StatusBarColor = color;
    }

    public abstract class ViewStructure : Java.Lang.Object
    {
        /// <summary>The HTML element a web view node stands for: its tag and attributes (name/value as Java strings).</summary>
        public class HtmlInfo : Java.Lang.Object
        {
            public HtmlInfo(string tag) { Tag = tag; }
            public string Tag { get; }
            public IList<Android.Util.Pair> Attributes { get; } = new List<Android.Util.Pair>();

            /// <summary>Stand-in: adds an attribute, as ViewStructure.HtmlInfo.Builder does.</summary>
            public HtmlInfo AddAttribute(string name, string value)
            {
                Attributes.Add(new Android.Util.Pair(new Java.Lang.String(name), new Java.Lang.String(value)));
                return this;
            }
        }
    }
}

namespace Android.Views.Autofill
{
    public sealed class AutofillId : Java.Lang.Object, IParcelable
    {
        /// <summary>Stand-in: Android makes these for the views of a screen; the phone makes them when it describes one.</summary>
        public AutofillId(int viewId) { ViewId = viewId; }
        public int ViewId { get; }
        public override bool Equals(object obj) => obj is AutofillId other && other.ViewId == ViewId;
        public override int GetHashCode() => ViewId;
        public override string ToString() => ViewId.ToString();
    }

    public sealed class AutofillValue : Java.Lang.Object, IParcelable
    {
        private AutofillValue(string text) { TextValue = text; }

        /// <summary>A text value; null for null text, as on Android.</summary>
        public static AutofillValue ForText(string value) => value == null ? null : new AutofillValue(value);
        public bool IsText => TextValue != null;
        public string TextValue { get; }
        public override string ToString() => $"[type=1, value={TextValue?.Length ?? 0}_chars]";
    }

    /// <summary>Which autofill service the user chose in Settings is device-wide; this manager answers for its context's package.</summary>
    public sealed class AutofillManager : Java.Lang.Object
    {
        public const string ExtraAssistStructure = "android.view.autofill.extra.ASSIST_STRUCTURE";
        public const string ExtraAuthenticationResult = "android.view.autofill.extra.AUTHENTICATION_RESULT";

        private readonly Context _context;
        internal AutofillManager(Context context) { _context = context; }

        /// <summary>Stand-in: the autofill service chosen in the device's Settings; null when none. The phone sets it.</summary>
        public static ComponentName SelectedService { get; set; }

        public bool IsAutofillSupported => true;
        /// <summary>Autofill is on for the user: some service is chosen.</summary>
        public bool IsEnabled => SelectedService != null;
        /// <summary>The chosen service is this app's.</summary>
        public bool HasEnabledAutofillServices => SelectedService != null && SelectedService.PackageName == _context.PackageName;

        /// <summary>Turns autofill off when the chosen service is this app's.</summary>
        public void DisableAutofillServices()
        {
            if (HasEnabledAutofillServices) SelectedService = null;
        }
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1,
        NotAlways = 2,
    }

    public sealed class InputMethodManager : Java.Lang.Object
    {
        internal static readonly InputMethodManager Instance = new InputMethodManager();

        /// <summary>Stand-in: whether the soft keyboard shows; the phone sets it when a field takes focus.</summary>
        public static bool SoftInputShown { get; set; }

        /// <summary>Hides the keyboard of the window the token names; false when there is no such window.</summary>
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            if (windowToken == null) return false;
            var wasShown = SoftInputShown;
            SoftInputShown = false;
            return wasShown;
        }
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        public TextView(Context context) : base(context) { }
        public string Text { get; set; }
        public Android.Views.GravityFlags Gravity { get; set; } = Android.Views.GravityFlags.Top | Android.Views.GravityFlags.Start;
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { Gravity = Android.Views.GravityFlags.Center; }
    }

    /// <summary>A layout to be shown by another process, with the texts set on its views by view id.</summary>
    public class RemoteViews : Java.Lang.Object, IParcelable
    {
        private readonly Dictionary<int, string> _texts = new Dictionary<int, string>();

        public RemoteViews(string packageName, int layoutId) { Package = packageName; LayoutId = layoutId; }

        public string Package { get; }
        public int LayoutId { get; }
        /// <summary>Stand-in: the texts set on the layout's views, by view id (a Resource.Id constant).</summary>
        public IReadOnlyDictionary<int, string> Texts => _texts;

        public void SetTextViewText(int viewId, string text) => _texts[viewId] = text;
    }
}

namespace Android.Graphics
{
    public readonly struct Color
    {
        public Color(int r, int g, int b, int a) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;
        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }
}
