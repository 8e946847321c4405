// Stand-in for MAUI's Android platform layer, which the Microsoft.Maui.Controls package leaves out on plain
// net10.0: MauiApplication (builds and keeps the MauiApp), MauiAppCompatActivity, Platform.CurrentActivity
// (a static extension property, so callers compile unchanged), Android's ButtonHandler shape (PlatformView a
// MaterialButton), and the Controls.Compatibility renderer bases with Color.ToAndroid (that package is not served).
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Google.Android.Material.Button;
using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : global::Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
        {
            Current = this;
            IPlatformApplication.Current = this;
        }

        public static MauiApplication Current { get; private set; }

        protected abstract MauiApp CreateMauiApp();

        /// <summary>Stand-in: the MauiApp that OnCreate built.</summary>
        public MauiApp MauiApp { get; private set; }
        public IServiceProvider Services { get; protected set; }
        public IApplication Application { get; protected set; }

        /// <summary>Tracks the activity in front for Platform.CurrentActivity, builds the MauiApp and resolves its IApplication.</summary>
        public override void OnCreate()
        {
            RegisterActivityLifecycleCallbacks(new CurrentActivityTracker());

            MauiApp = CreateMauiApp();
            Services = MauiApp.Services;
            Application = Services.GetRequiredService<IApplication>();

            base.OnCreate();
        }

        private sealed class CurrentActivityTracker : global::Android.App.Application.IActivityLifecycleCallbacks
        {
            public void OnActivityCreated(Activity activity, Bundle savedInstanceState) => MauiPlatformStandIn.Current = activity;
            public void OnActivityResumed(Activity activity) => MauiPlatformStandIn.Current = activity;
            public void OnActivityStarted(Activity activity) { }
            public void OnActivityPaused(Activity activity) { }
            public void OnActivityStopped(Activity activity) { }
            public void OnActivitySaveInstanceState(Activity activity, Bundle outState) { }
            public void OnActivityDestroyed(Activity activity)
            {
                if (MauiPlatformStandIn.Current == activity) MauiPlatformStandIn.Current = null;
            }
        }
    }

    public class MauiAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        public MauiAppCompatActivity() { }
        protected MauiAppCompatActivity(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }
    }
}

/// <summary>Microsoft.Maui.ApplicationModel.Platform.CurrentActivity: the activity in front, kept by MauiApplication's
/// lifecycle callbacks (set on created and resumed). Global namespace, so every caller sees it without a using.</summary>
public static class MauiPlatformStandIn
{
    internal static Activity Current;

    extension(Microsoft.Maui.ApplicationModel.Platform)
    {
        public static Activity CurrentActivity
        {
            get => Current;
            set => Current = value;
        }
    }
}

/// <summary>MAUI's ButtonHandler as it is on Android: its PlatformView is a MaterialButton. In the global namespace,
/// so that `ButtonHandler` in a file importing Microsoft.Maui.Handlers finds this one (global-namespace types come
/// before imported ones) and Platforms/Android/Handlers/RxButtonHandler.cs compiles unchanged. It maps with MAUI's
/// own ButtonHandler mappers.</summary>
public class ButtonHandler : ViewHandler<IButton, MaterialButton>, IButtonHandler
{
    private ImageSourcePartLoader _imageSourceLoader;

    public ButtonHandler() : base(Microsoft.Maui.Handlers.ButtonHandler.Mapper, Microsoft.Maui.Handlers.ButtonHandler.CommandMapper) { }
    public ButtonHandler(IPropertyMapper mapper, CommandMapper commandMapper = null)
        : base(mapper ?? Microsoft.Maui.Handlers.ButtonHandler.Mapper, commandMapper ?? Microsoft.Maui.Handlers.ButtonHandler.CommandMapper) { }

    protected override MaterialButton CreatePlatformView() => new MaterialButton(global::Android.App.Application.Context);

    public ImageSourcePartLoader ImageSourceLoader => _imageSourceLoader ??= new ImageSourcePartLoader(new NoImageSetter(this));
    IButton IButtonHandler.VirtualView => VirtualView;
    object IButtonHandler.PlatformView => PlatformView;

    /// <summary>The button's image goes nowhere: the stand-in's button shows text only.</summary>
    private sealed class NoImageSetter : IImageSourcePartSetter
    {
        private readonly ButtonHandler _handler;
        public NoImageSetter(ButtonHandler handler) { _handler = handler; }
        public IElementHandler Handler => _handler;
        public IImageSourcePart ImageSourcePart => _handler.VirtualView as IImageSourcePart;
        public void SetImageSource(object platformImage) { }
    }
}

namespace Microsoft.Maui.Controls.Compatibility.Platform.Android
{
    using Microsoft.Maui.Controls.Platform;

    /// <summary>A renderer for a Controls element (the Xamarin.Forms way); SetElement raises OnElementChanged.</summary>
    public abstract class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context) { }

        public TElement Element { get; private set; }

        public void SetElement(TElement element)
        {
            var old = Element;
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }
    }

    public class SearchBarRenderer : VisualElementRenderer<SearchBar>
    {
        public SearchBarRenderer(Context context) : base(context) { }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Microsoft.Maui.Graphics.Color self)
        {
            self.ToRgba(out var r, out var g, out var b, out var a);
            return new global::Android.Graphics.Color(r, g, b, a);
        }
    }
}

namespace Microsoft.Maui.Controls.Compatibility.Platform.Android.AppCompat
{
    public class NavigationPageRenderer : VisualElementRenderer<NavigationPage>
    {
        public NavigationPageRenderer(Context context) : base(context) { }
    }
}
