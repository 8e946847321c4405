/*
 * Sets up the Android application process before the MAUI app starts. When the shared service
 * container holds no registrations, the constructor initializes it, adds the Android-specific
 * services and starts loading the stored server URLs. The application also registers itself for
 * activity lifecycle events so that CrossCurrentActivity follows the foreground activity.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Java.Interop;
using Microsoft.Maui;
using Pelrevio.App.Droid.Autofill;
using Pelrevio.App.Droid.Renderers;
using Pelrevio.App.Droid.Services;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.Legacy;
using Pelrevio.Core.Services;
using Pelrevio.Core.Utilities;
using Plugin.CurrentActivity;


namespace Pelrevio.App.Droid
{
    [Application]
    public class MainApplication : MauiApplication, Android.App.Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// Assigned in OnCreate, which runs after the constructor, so it is null while the
        /// constructor's service setup runs.
        /// </summary>
        public static Context AppContext;


        public MainApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
        {
            // Setup runs only when the container holds no registrations, so a constructor call
            // that finds services already present leaves them untouched.
            if (((ConcurrentDictionary<string, object>)ServiceContainer.RegisteredServices).IsEmpty)
            {
                ServiceContainer.Init();
                // Must follow Init, because RegisterLocalServices resolves the authentication and
                // API services from the container.
                RegisterLocalServices();
                // Restores the region stored with the account, so the API points at it from the start.
                Bootstrap();
            }
        }

        protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();



        public override void OnCreate()
        {
            base.OnCreate();
            // Makes the On* callback methods below receive events for every activity in this
            // process.
            RegisterActivityLifecycleCallbacks(this);
            AppContext = ApplicationContext;
        }
		
        public override void OnTerminate()
        {
            base.OnTerminate();
            UnregisterActivityLifecycleCallbacks(this);
        }
		
        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
            // Created, started and resumed all set the current activity, so it ends up as the one
            // that most recently reached any of these states.
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityDestroyed(Activity activity)
        {
        }

        public void OnActivityPaused(Activity activity)
        {
        }

        public void OnActivityResumed(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }

        public void OnActivityStarted(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityStopped(Activity activity)
        {
        }


        private static void RegisterLocalServices()
        {
            // Must initialize first
            var debugLogger = DebugLogger.Instance;

            var documentsDir = System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.MyDocuments
            );

            var authService = ServiceContainer.Resolve<IAuthenticationService>(
                "authenticationService",
                false
            );

            var apiService = ServiceContainer.Resolve<IApiService>(
                "apiService",
                false
            );

            ServiceContainer.Register<INativeLogService>("nativeLogService", new LogService_Android());
            // The authentication and API services resolved above are passed in here, so they must
            // be registered before this method runs.
            ServiceContainer.Register<IDeviceAction>("deviceAction", new DeviceAction_Android(authService, apiService));

            // Legacy
            ServiceContainer.Register<IKeyboardHelper>("keyboardHelper", new KeyboardHelper());
            ServiceContainer.Register<IDeviceUtils>("deviceUtils", new DeviceUtils_Android());
        }

        private void Bootstrap()
        {
            // The task is not awaited, so the constructor can return before the stored URLs are
            // applied, and any exception stays inside the returned task.
            BootstrapAsync();
        }

        private async Task BootstrapAsync()
        {
            var environmentService = ServiceContainer.Resolve<IEnvironmentService>(
                "environmentService",
                false
            );

            await environmentService.SetUrlsFromStorageAsync();
        }

    }
}
