// Stand-in for the Android dialogs that MAUI's Android layer shows for Page.DisplayAlert, DisplayActionSheet and
// DisplayPrompt (an AlertDialog with its buttons, a list, or a text field). MAUI 10 asks the window's MauiContext
// for keyed services `Func<Page, AlertArguments, Task<bool>>` ("Microsoft.Maui.Controls.DisplayAlert"),
// `Func<Page, ActionSheetArguments, Task<string>>` ("…DisplayActionSheet") and `Func<Page, PromptArguments,
// Task<string>>` ("…DisplayPrompt"); WindowServices adds them over the app's services. Each request opens a
// StandInDialog that stays on screen until the phone answers it (or dismisses it, as the back key does).
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace Android.StandIn
{
    public enum DialogKind
    {
        Alert,
        ActionSheet,
        Prompt,
    }

    /// <summary>A dialog on screen: its texts and buttons; Answer taps a button, Dismiss is the back key.</summary>
    public sealed class StandInDialog
    {
        private static readonly List<StandInDialog> OpenDialogs = new List<StandInDialog>();
        private readonly Func<string, bool> _answer;
        private readonly Action _dismiss;

        private StandInDialog(DialogKind kind, Page page, string title, string message, IEnumerable<string> buttons,
            Func<string, bool> answer, Action dismiss)
        {
            Kind = kind;
            Page = page;
            Title = title;
            Message = message;
            Buttons = buttons.Where(b => !string.IsNullOrEmpty(b)).ToList();
            _answer = answer;
            _dismiss = dismiss;
        }

        /// <summary>The dialogs on screen, oldest first (the last is on top).</summary>
        public static IReadOnlyList<StandInDialog> Open { get { lock (OpenDialogs) return OpenDialogs.ToList(); } }
        public static StandInDialog Top { get { lock (OpenDialogs) return OpenDialogs.LastOrDefault(); } }

        /// <summary>Raised when a dialog opens.</summary>
        public static event Action<StandInDialog> Shown;

        public DialogKind Kind { get; }
        /// <summary>The page that asked for it.</summary>
        public Page Page { get; }
        public string Title { get; }
        public string Message { get; }
        /// <summary>The buttons in the order shown (action sheet: destruction, the items, then cancel).</summary>
        public IReadOnlyList<string> Buttons { get; }
        /// <summary>A prompt's field: its placeholder and the text typed so far.</summary>
        public string Placeholder { get; private init; }
        public string Text { get; set; }
        public int MaxLength { get; private init; } = -1;
        public bool IsOpen { get { lock (OpenDialogs) return OpenDialogs.Contains(this); } }

        /// <summary>Taps the button with this text (case-insensitive); false when there is none.</summary>
        public bool Answer(string button)
        {
            var match = Buttons.FirstOrDefault(b => b == button) ?? Buttons.FirstOrDefault(b => string.Equals(b, button, StringComparison.OrdinalIgnoreCase));
            if (match == null || !Close()) return false;
            return _answer(match);
        }

        /// <summary>The back key or a tap outside: an alert answers false, a sheet or prompt null.</summary>
        public void Dismiss()
        {
            if (Close()) _dismiss();
        }

        private void Add()
        {
            lock (OpenDialogs) OpenDialogs.Add(this);
            Shown?.Invoke(this);
        }

        private bool Close()
        {
            lock (OpenDialogs) return OpenDialogs.Remove(this);
        }

        /// <summary>Closes every open dialog without answering (a new process starts with none).</summary>
        public static void CloseAll()
        {
            lock (OpenDialogs) OpenDialogs.Clear();
        }

        internal static Task<bool> ShowAlert(Page page, AlertArguments args)
        {
            var tcs = new TaskCompletionSource<bool>();
            new StandInDialog(DialogKind.Alert, page, args.Title, args.Message, new[] { args.Accept, args.Cancel },
                b => tcs.TrySetResult(args.Accept != null && b == args.Accept),
                () => tcs.TrySetResult(false)).Add();
            return tcs.Task;
        }

        internal static Task<string> ShowActionSheet(Page page, ActionSheetArguments args)
        {
            var tcs = new TaskCompletionSource<string>();
            var buttons = new List<string> { args.Destruction };
            buttons.AddRange(args.Buttons ?? Enumerable.Empty<string>());
            buttons.Add(args.Cancel);
            new StandInDialog(DialogKind.ActionSheet, page, args.Title, null, buttons,
                b => tcs.TrySetResult(b),
                () => tcs.TrySetResult(args.Cancel)).Add();
            return tcs.Task;
        }

        internal static Task<string> ShowPrompt(Page page, PromptArguments args)
        {
            var tcs = new TaskCompletionSource<string>();
            StandInDialog dialog = null;
            dialog = new StandInDialog(DialogKind.Prompt, page, args.Title, args.Message, new[] { args.Accept, args.Cancel },
                b => tcs.TrySetResult(b == args.Accept ? dialog.Text ?? string.Empty : null),
                () => tcs.TrySetResult(null))
            {
                Placeholder = args.Placeholder,
                Text = args.InitialValue,
                MaxLength = args.MaxLength,
            };
            dialog.Add();
            return tcs.Task;
        }

        /// <summary>The window's services: the app's, plus the three keyed dialog services and an animation manager
        /// on the main thread's ticker (MAUI's Android one ticks there; its plain net10.0 one on a thread-pool timer).</summary>
        public sealed class WindowServices : IServiceProvider, IKeyedServiceProvider
        {
            private const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
            private const string ActionSheetKey = "Microsoft.Maui.Controls.DisplayActionSheet";
            private const string PromptKey = "Microsoft.Maui.Controls.DisplayPrompt";

            private readonly IServiceProvider _inner;
            private Microsoft.Maui.Animations.IAnimationManager _animations;
            public WindowServices(IServiceProvider inner) { _inner = inner; }

            public object GetService(Type serviceType) => serviceType == typeof(Microsoft.Maui.Animations.IAnimationManager)
                ? _animations ??= new Microsoft.Maui.Animations.AnimationManager(new MainLoopTicker(MainLoop.Current))
                : _inner.GetService(serviceType);

            public object GetKeyedService(Type serviceType, object serviceKey)
            {
                switch (serviceKey as string)
                {
                    case AlertKey when serviceType == typeof(Func<Page, AlertArguments, Task<bool>>):
                        return new Func<Page, AlertArguments, Task<bool>>(ShowAlert);
                    case ActionSheetKey when serviceType == typeof(Func<Page, ActionSheetArguments, Task<string>>):
                        return new Func<Page, ActionSheetArguments, Task<string>>(ShowActionSheet);
                    case PromptKey when serviceType == typeof(Func<Page, PromptArguments, Task<string>>):
                        return new Func<Page, PromptArguments, Task<string>>(ShowPrompt);
                }
                return (_inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
            }

            public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
                GetKeyedService(serviceType, serviceKey)
                ?? throw new InvalidOperationException($"No service for type '{serviceType}' has been registered with key '{serviceKey}'.");
        }
    }
}
