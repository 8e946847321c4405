// Stand-in for MAUI's Android platform layer, which the Microsoft.Maui.Controls package leaves out on plain
// net10.0: MauiApplication (builds and keeps the MauiApp, gives the application a handler), MauiAppCompatActivity
// (makes the window through IApplication.CreateWindow, gives it and its pages handlers with a MauiContext, maps the
// activity lifecycle and back key to the window's; the alerts themselves are in Dialogs.cs), Platform.CurrentActivity
// (a static extension property, so callers compile unchanged), Android's ButtonHandler shape (PlatformView a
// MaterialButton), and the Controls.Compatibility renderer bases with Color.ToAndroid (that package is not served).
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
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

        /// <summary>Tracks the activity in front for Platform.CurrentActivity, builds the MauiApp, resolves its
        /// IApplication and gives it a handler with the application's MauiContext, as MAUI's Android layer does.</summary>
        public override void OnCreate()
        {
            RegisterActivityLifecycleCallbacks(new CurrentActivityTracker());

            MauiApp = CreateMauiApp();
            Services = MauiApp.Services;
            Application = Services.GetRequiredService<IApplication>();
            var handler = new StandInApplicationHandler(this);
            handler.SetMauiContext(new MauiContext(Services));
            Application.Handler = handler;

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

    /// <summary>The activity that shows a MAUI window. OnCreate makes the window through IApplication.CreateWindow
    /// (activation state: the intent's extras as text) and gives it and every page shown in it a handler with the
    /// window's MauiContext, whose services answer DisplayAlert/DisplayActionSheet/DisplayPrompt with a dialog
    /// (see StandInDialog). The lifecycle maps to the window's as MAUI documents it for Android: OnPostCreate →
    /// Created, OnResume → Activated, OnPause → Deactivated, OnStop → Stopped, OnRestart → Resumed,
    /// OnDestroy → Destroying; back goes to the window (the top page's OnBackButtonPressed) and, when no page
    /// takes it, to the activity's default (finish).</summary>
    public class MauiAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        public MauiAppCompatActivity() { }
        protected MauiAppCompatActivity(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        /// <summary>Stand-in: the MAUI window this activity shows (null before OnCreate).</summary>
        public IWindow MauiWindow { get; private set; }
        /// <summary>Stand-in: the window's MauiContext.</summary>
        public IMauiContext MauiContext { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var application = MauiApplication.Current ?? throw new InvalidOperationException("No MauiApplication was created");
            MauiContext = new MauiContext(new StandInDialog.WindowServices(application.Services));
            MauiWindow = application.Application.CreateWindow(new ActivationState(MauiContext, ToPersistedState(Intent?.Extras)));
            StandInHandlers.Attach(MauiWindow, MauiContext, this);
        }

        protected override void OnPostCreate(Bundle savedInstanceState)
        {
            base.OnPostCreate(savedInstanceState);
            MauiWindow?.Created();
        }

        protected override void OnResume()
        {
            base.OnResume();
            MauiWindow?.Activated();
        }

        protected override void OnPause()
        {
            MauiWindow?.Deactivated();
            base.OnPause();
        }

        protected override void OnStop()
        {
            MauiWindow?.Stopped();
            base.OnStop();
        }

        protected override void OnRestart()
        {
            base.OnRestart();
            MauiWindow?.Resumed();
        }

        protected override void OnDestroy()
        {
            MauiWindow?.Destroying();
            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            if (MauiWindow?.BackButtonClicked() != true) base.OnBackPressed();
        }

        /// <summary>The extras as text, as a Java value prints (true/false in lower case).</summary>
        private static PersistedState ToPersistedState(Bundle extras)
        {
            var state = new PersistedState();
            if (extras == null) return state;
            foreach (var key in extras.KeySet())
            {
                state[key] = extras.Get(key) switch
                {
                    null => null,
                    bool b => b ? "true" : "false",
                    string[] a => string.Join(",", a),
                    IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                    var v => v.ToString(),
                };
            }
            return state;
        }
    }

    /// <summary>Stand-in handlers: there are no native views, so the platform object is the activity (window),
    /// the application (application) or a plain object (page); MAUI's own mappers run over them and do nothing.
    /// A page needs a handler before it asks for an alert: MAUI holds back the alerts of a page without one.</summary>
    public static class StandInHandlers
    {
        public static void Attach(IWindow window, IMauiContext context, Activity activity)
        {
            var handler = new StandInWindowHandler(activity);
            handler.SetMauiContext(context);
            window.Handler = handler;

            if (window is not Microsoft.Maui.Controls.Window controlsWindow) return;
            controlsWindow.DescendantAdded += (_, e) => AttachPages(e.Element, context);
            AttachPages(controlsWindow, context);
        }

        /// <summary>Gives the element, if a page, and every page under it a handler.</summary>
        public static void AttachPages(Microsoft.Maui.Controls.Element element, IMauiContext context)
        {
            if (element is Microsoft.Maui.Controls.Page page && page.Handler == null)
            {
                var handler = new StandInPageHandler();
                handler.SetMauiContext(context);
                page.Handler = handler;
            }
            if (element is Microsoft.Maui.IVisualTreeElement tree)
                foreach (var child in tree.GetVisualChildren().OfType<Microsoft.Maui.Controls.Element>().ToList())
                    AttachPages(child, context);
        }
    }

    public sealed class StandInApplicationHandler : ApplicationHandler
    {
        private readonly MauiApplication _application;
        public StandInApplicationHandler(MauiApplication application) { _application = application; }
        protected override object CreatePlatformElement() => _application;
    }

    public sealed class StandInWindowHandler : WindowHandler
    {
        private readonly Activity _activity;
        public StandInWindowHandler(Activity activity) { _activity = activity; }
        protected override object CreatePlatformElement() => _activity;
    }

    public sealed class StandInPageHandler : ViewHandler<IView, object>
    {
        /// <summary>A NavigationPage's push or pop is done as soon as it is asked for (no platform transition to
        /// wait for), so the awaited PushAsync/PopAsync completes.</summary>
        private static readonly CommandMapper<IView, StandInPageHandler> CommandMapper = new(ViewCommandMapper)
        {
            [nameof(IStackNavigation.RequestNavigation)] = (_, view, request) =>
                ((IStackNavigation)view).NavigationFinished(((NavigationRequest)request).NavigationStack),
        };

        public StandInPageHandler() : base(ViewMapper, CommandMapper) { }
        protected override object CreatePlatformView() => new object();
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
