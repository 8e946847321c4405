// Stand-in for Android's activity manager, the system side of the app's lifecycle: it creates the activities the app
// asks for (Context.StartActivity) or the launcher starts, keeps them in one task's back stack, and calls their
// lifecycle in Android's order (the one going away pauses, the new one is created, started and resumed, then the
// old one stops). singleTop: an intent for the activity already on top goes to its OnNewIntent, and Android pauses
// it before and resumes it after. noHistory: an activity is finished once the user leaves it.
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace Pelrevio.Device
{
    internal enum ActivityState
    {
        Created,
        Started,
        Resumed,
        Paused,
        Stopped,
        Destroyed,
    }

    internal sealed class ActivityRecord
    {
        public Activity Activity;
        public ActivityState State;
        public LaunchMode LaunchMode;
        public bool NoHistory;
        public bool Persistable;
    }

    /// <summary>The installed package: what its manifest and its classes' attributes declare.</summary>
    internal sealed class InstalledPackage
    {
        private readonly XElement _manifest;
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        public InstalledPackage(Assembly appAssembly, string manifestPath)
        {
            AppAssembly = appAssembly;
            _manifest = File.Exists(manifestPath) ? XDocument.Load(manifestPath).Root : null;
            PackageName = _manifest?.Attribute("package")?.Value ?? appAssembly.GetName().Name.ToLowerInvariant();
            Label = _manifest?.Element("application")?.Attribute(AndroidNs + "label")?.Value ?? appAssembly.GetName().Name;
            ApplicationType = appAssembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null)
                ?? throw new InvalidOperationException("No class marked [Application] in " + appAssembly.GetName().Name);
            LauncherType = appAssembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                ?? throw new InvalidOperationException("No activity marked MainLauncher in " + appAssembly.GetName().Name);
            var autofill = _manifest?.Element("application")?.Elements("service").FirstOrDefault(s =>
                (string)s.Attribute(AndroidNs + "permission") == "android.permission.BIND_AUTOFILL_SERVICE" &&
                s.Elements("intent-filter").Elements("action").Any(a => (string)a.Attribute(AndroidNs + "name") == Android.Service.Autofill.AutofillService.ServiceInterface));
            if (autofill != null) AutofillService = new ComponentName(PackageName, (string)autofill.Attribute(AndroidNs + "name"));
        }

        public Assembly AppAssembly { get; }
        public string PackageName { get; }
        public string Label { get; }
        public Type ApplicationType { get; }
        public Type LauncherType { get; }
        /// <summary>The service the manifest declares as an autofill service (bound with BIND_AUTOFILL_SERVICE, its
        /// intent filter naming the autofill service interface); null when it declares none.</summary>
        public ComponentName AutofillService { get; }

        /// <summary>The activity class a component names (by .NET type, [Register] name or full name).</summary>
        public Type Resolve(ComponentName component)
        {
            if (component == null) return null;
            if (component.Type != null) return component.Type;
            return AppAssembly.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) &&
                (t.FullName == component.ClassName || t.GetCustomAttribute<Android.Runtime.RegisterAttribute>()?.Name == component.ClassName));
        }

        /// <summary>The service class a component names (by [Register] name or full name).</summary>
        public Type ResolveService(ComponentName component) =>
            component == null || component.PackageName != PackageName ? null : AppAssembly.GetTypes().FirstOrDefault(t => typeof(Android.App.Service).IsAssignableFrom(t) &&
                (t.FullName == component.ClassName || t.GetCustomAttribute<Android.Runtime.RegisterAttribute>()?.Name == component.ClassName));

        public ActivityRecord NewRecord(Type type)
        {
            var attribute = type.GetCustomAttribute<ActivityAttribute>();
            var entry = _manifest?.Element("application")?.Elements("activity")
                .FirstOrDefault(a => (string)a.Attribute(AndroidNs + "name") == type.FullName);
            return new ActivityRecord
            {
                LaunchMode = attribute?.LaunchMode ?? LaunchMode.Multiple,
                NoHistory = attribute?.NoHistory == true || (string)entry?.Attribute(AndroidNs + "noHistory") == "true",
                Persistable = (string)entry?.Attribute(AndroidNs + "persistableMode") == "persistAcrossReboots",
            };
        }
    }

    internal sealed class ActivityManager
    {
        private readonly List<ActivityRecord> _task = new List<ActivityRecord>();
        private readonly InstalledPackage _package;
        private readonly Action<string> _notice;
        private int _redeliveries;

        public ActivityManager(InstalledPackage package, Action<string> notice)
        {
            _package = package;
            _notice = notice;
        }

        public ActivityRecord Top => _task.LastOrDefault();
        public IReadOnlyList<ActivityRecord> Task => _task;

        /// <summary>A user command came in: the count of self-repeating intents starts again.</summary>
        public void UserActed() => _redeliveries = 0;

        /// <summary>The launcher's intent for the app's main activity.</summary>
        public Intent LauncherIntent()
        {
            var intent = new Intent(Intent.ActionMain) { Component = new ComponentName(Android.App.Application.Context, _package.LauncherType) };
            intent.AddCategory(Intent.CategoryLauncher);
            return intent;
        }

        public void Start(Intent intent)
        {
            var type = _package.Resolve(intent.Component);
            if (type == null)
            {
                // Another app's screen (settings, a browser...): the phone only shows that it was asked for.
                _notice($"system: start {intent.Action ?? intent.Component?.FlattenToString()}{(intent.Data != null ? " " + intent.Data : "")}");
                return;
            }

            var top = Top;
            if (top != null && top.Activity.GetType() == type && top.LaunchMode != LaunchMode.Multiple)
            {
                Redeliver(top, intent);
                return;
            }

            if (top?.State == ActivityState.Resumed) Pause(top);

            var record = _package.NewRecord(type);
            record.Activity = (Activity)Activator.CreateInstance(type);
            record.Activity.Intent = intent;
            _task.Add(record);
            record.State = ActivityState.Created;
            record.Activity.PerformCreate(null, record.Persistable ? new Android.OS.PersistableBundle() : null);
            record.Activity.PerformStart();
            record.State = ActivityState.Started;
            record.Activity.PerformPostCreate(null);
            if (record.State == ActivityState.Started && !record.Activity.IsFinishing)
            {
                record.Activity.PerformResume();
                record.State = ActivityState.Resumed;
            }

            if (top != null && top.State != ActivityState.Destroyed)
            {
                Stop(top);
                if (top.NoHistory) Destroy(top);
            }
        }

        /// <summary>An intent for the singleTop activity on top: pause, OnNewIntent, resume, as Android does. An
        /// activity that starts itself again from OnResume would loop; after a few rounds the phone delivers the
        /// intent without pausing it again and says so.</summary>
        private void Redeliver(ActivityRecord record, Intent intent)
        {
            var resumed = record.State == ActivityState.Resumed;
            if (resumed && ++_redeliveries > 3)
            {
                if (_redeliveries == 4)
                    _notice($"system: {record.Activity.GetType().Name} keeps starting itself from OnResume (singleTop); the phone stops pausing and resuming it for that");
                record.Activity.PerformNewIntent(intent);
                return;
            }
            if (resumed) Pause(record);
            record.Activity.PerformNewIntent(intent);
            if (resumed) Resume(record);
        }

        public void Finish(Activity activity)
        {
            var record = _task.FirstOrDefault(r => r.Activity == activity);
            if (record == null || record.State == ActivityState.Destroyed) return;
            var wasTop = record == Top;
            if (record.State == ActivityState.Resumed) Pause(record);
            _task.Remove(record);
            if (wasTop && Top != null) BringForward(Top);
            Stop(record);
            Destroy(record);
        }

        /// <summary>The home key: the app's activity in front pauses and stops.</summary>
        public void Home()
        {
            var top = Top;
            if (top == null) return;
            if (top.State == ActivityState.Resumed) Pause(top);
            Stop(top);
            if (top.NoHistory) { _task.Remove(top); Destroy(top); }
        }

        /// <summary>Back to the app (recents or the launcher icon): its front activity restarts; with none, the
        /// launcher starts the main activity.</summary>
        public void Return()
        {
            if (Top == null) Start(LauncherIntent());
            else BringForward(Top);
        }

        private void BringForward(ActivityRecord record)
        {
            if (record.State == ActivityState.Stopped)
            {
                record.Activity.PerformRestart();
                record.Activity.PerformStart();
                record.State = ActivityState.Started;
            }
            if (record.State is ActivityState.Started or ActivityState.Paused) Resume(record);
        }

        private static void Pause(ActivityRecord record)
        {
            record.State = ActivityState.Paused;
            record.Activity.PerformPause();
        }

        private static void Resume(ActivityRecord record)
        {
            record.State = ActivityState.Resumed;
            record.Activity.PerformResume();
        }

        private static void Stop(ActivityRecord record)
        {
            if (record.State is ActivityState.Stopped or ActivityState.Destroyed) return;
            if (record.State == ActivityState.Resumed) Pause(record);
            record.State = ActivityState.Stopped;
            record.Activity.PerformStop();
        }

        private void Destroy(ActivityRecord record)
        {
            _task.Remove(record);
            if (record.State == ActivityState.Destroyed) return;
            record.State = ActivityState.Destroyed;
            record.Activity.PerformDestroy();
        }
    }
}
