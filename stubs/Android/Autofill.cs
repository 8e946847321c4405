// Stand-in for Mono.Android's Android.App.Assist and Android.Service.Autofill: the AssistStructure that describes
// another app's screen (built by the phone from a described screen), the fill request, the callbacks that record
// the service's answer, and FillResponse/Dataset builders that keep what was put in them so the phone can show
// the datasets, their values and presentations, and start their authentication intent.
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Views.Autofill;
using Android.Widget;

namespace Android.App.Assist
{
    public class AssistStructure : Java.Lang.Object, IParcelable
    {
        private readonly List<WindowNode> _windows;

        /// <summary>Stand-in: the screen of the activity <paramref name="activityComponent"/>, as a list of windows.</summary>
        public AssistStructure(ComponentName activityComponent, params WindowNode[] windows)
        {
            ActivityComponent = activityComponent;
            _windows = windows.ToList();
        }

        public ComponentName ActivityComponent { get; }
        public int WindowNodeCount => _windows.Count;
        public WindowNode GetWindowNodeAt(int index) => _windows[index];

        public class WindowNode : Java.Lang.Object
        {
            public WindowNode(ViewNode rootViewNode, string title = null) { RootViewNode = rootViewNode; Title = title; }
            public ViewNode RootViewNode { get; }
            public string Title { get; }
        }

        /// <summary>One view of the screen. Stand-in: the phone sets what Android would read from the view.</summary>
        public class ViewNode : Java.Lang.Object
        {
            public string ClassName { get; set; }
            /// <summary>The resource id's entry name ("username" for @id/username), its package and type.</summary>
            public string IdEntry { get; set; }
            public string IdPackage { get; set; }
            public string IdType { get; set; }
            public string Hint { get; set; }
            public string Text { get; set; }
            public Android.Text.InputTypes InputType { get; set; }
            public AutofillId AutofillId { get; set; }
            public AutofillType AutofillType { get; set; }
            public AutofillValue AutofillValue { get; set; }
            public string[] AutofillHints { get; set; }
            public string WebDomain { get; set; }
            public ViewStructure.HtmlInfo HtmlInfo { get; set; }
            public IList<ViewNode> Children { get; } = new List<ViewNode>();

            public string[] GetAutofillHints() => AutofillHints;
            public int ChildCount => Children.Count;
            public ViewNode GetChildAt(int index) => Children[index];
        }
    }
}

namespace Android.Service.Autofill
{
    using Android.App.Assist;

    public abstract class AutofillService : Android.App.Service
    {
        public const string ServiceInterface = "android.service.autofill.AutofillService";
        public const string ServiceMetaData = "android.autofill";

        protected AutofillService() { }
        protected AutofillService(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        public virtual void OnConnected() { }
        public virtual void OnDisconnected() { }
        public abstract void OnFillRequest(FillRequest request, CancellationSignal cancellationSignal, FillCallback callback);
        public abstract void OnSaveRequest(SaveRequest request, SaveCallback callback);
    }

    public sealed class FillContext : Java.Lang.Object
    {
        /// <summary>Stand-in: the phone makes one per screen it asks about.</summary>
        public FillContext(int requestId, AssistStructure structure) { RequestId = requestId; Structure = structure; }
        public int RequestId { get; }
        public AssistStructure Structure { get; }
    }

    public sealed class FillRequest : Java.Lang.Object
    {
        /// <summary>Stand-in: the phone makes the request with its screens, oldest first.</summary>
        public FillRequest(int id, IEnumerable<FillContext> fillContexts, Bundle clientState = null)
        {
            Id = id;
            FillContexts = fillContexts.ToList();
            ClientState = clientState;
        }

        public int Id { get; }
        public IList<FillContext> FillContexts { get; }
        public Bundle ClientState { get; }
    }

    public sealed class SaveRequest : Java.Lang.Object
    {
        public SaveRequest(IEnumerable<FillContext> fillContexts, Bundle clientState = null)
        {
            FillContexts = fillContexts.ToList();
            ClientState = clientState;
        }

        public IList<FillContext> FillContexts { get; }
        public Bundle ClientState { get; }
    }

    /// <summary>Records the service's answer to a fill request; it may answer once.</summary>
    public sealed class FillCallback : Java.Lang.Object
    {
        private readonly TaskCompletionSource<FillResponse> _answer = new TaskCompletionSource<FillResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Stand-in: completes with the response when the service answers (null: nothing to fill, or a failure).</summary>
        public Task<FillResponse> Answer => _answer.Task;
        public bool IsAnswered => _answer.Task.IsCompleted;
        public FillResponse Response { get; private set; }
        /// <summary>Set when the service called OnFailure.</summary>
        public string FailureMessage { get; private set; }

        public void OnSuccess(FillResponse response)
        {
            if (IsAnswered) throw new Java.Lang.IllegalStateException("Already called");
            Response = response;
            _answer.SetResult(response);
        }

        public void OnFailure(string message)
        {
            if (IsAnswered) throw new Java.Lang.IllegalStateException("Already called");
            FailureMessage = message ?? string.Empty;
            _answer.SetResult(null);
        }
    }

    /// <summary>Records the service's answer to a save request.</summary>
    public sealed class SaveCallback : Java.Lang.Object
    {
        private readonly TaskCompletionSource<bool> _answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Stand-in: completes with true on success, false on failure.</summary>
        public Task<bool> Answer => _answer.Task;
        public string FailureMessage { get; private set; }

        public void OnSuccess()
        {
            if (_answer.Task.IsCompleted) throw new Java.Lang.IllegalStateException("Already called");
            _answer.SetResult(true);
        }

        public void OnFailure(string message)
        {
            if (_answer.Task.IsCompleted) throw new Java.Lang.IllegalStateException("Already called");
            FailureMessage = message ?? string.Empty;
            _answer.SetResult(false);
        }
    }

    public sealed class FillResponse : Java.Lang.Object, IParcelable
    {
        private FillResponse(List<Dataset> datasets) { Datasets = datasets; }

        /// <summary>Stand-in: the datasets, in the order they were added.</summary>
        public IReadOnlyList<Dataset> Datasets { get; }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly List<Dataset> _datasets = new List<Dataset>();
            private bool _built;

            /// <summary>Adds a dataset; a null one is ignored, as on Android.</summary>
            public Builder AddDataset(Dataset dataset)
            {
                if (_built) throw new Java.Lang.IllegalStateException("Already called #build()");
                if (dataset != null) _datasets.Add(dataset);
                return this;
            }

            public FillResponse Build()
            {
                if (_built) throw new Java.Lang.IllegalStateException("Already called #build()");
                if (_datasets.Count == 0)
                    throw new Java.Lang.IllegalStateException("need to provide: at least one DataSet or a SaveInfo or an authentication with a presentation");
                _built = true;
                return new FillResponse(_datasets.ToList());
            }
        }
    }

    public sealed class Dataset : Java.Lang.Object, IParcelable
    {
        private Dataset(RemoteViews presentation, List<Field> fields, IntentSender authentication)
        {
            Presentation = presentation;
            Fields = fields;
            Authentication = authentication;
        }

        /// <summary>Stand-in: the presentation given to the builder (null when each value has its own).</summary>
        public RemoteViews Presentation { get; }
        /// <summary>Stand-in: the values by field, in the order first set.</summary>
        public IReadOnlyList<Field> Fields { get; }
        /// <summary>Stand-in: what picking the dataset starts before filling (null: fills at once).</summary>
        public IntentSender Authentication { get; }

        /// <summary>Stand-in: the value for a field (null when the dataset has none for it).</summary>
        public AutofillValue GetValue(AutofillId id) => Fields.FirstOrDefault(f => f.Id.Equals(id))?.Value;
        /// <summary>Stand-in: what the dataset shows for a field: the field's own presentation, else the dataset's.</summary>
        public RemoteViews GetPresentation(AutofillId id) => Fields.FirstOrDefault(f => f.Id.Equals(id))?.Presentation ?? Presentation;

        public sealed class Field
        {
            internal Field(AutofillId id, AutofillValue value, RemoteViews presentation) { Id = id; Value = value; Presentation = presentation; }
            public AutofillId Id { get; }
            public AutofillValue Value { get; internal set; }
            public RemoteViews Presentation { get; internal set; }
        }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly RemoteViews _presentation;
            private readonly List<Field> _fields = new List<Field>();
            private IntentSender _authentication;
            private bool _built;

            public Builder() { }
            public Builder(RemoteViews presentation) { _presentation = presentation ?? throw new ArgumentNullException(nameof(presentation)); }

            public Builder SetValue(AutofillId id, AutofillValue value) => SetValue(id, value, null);

            /// <summary>Sets the value (and the presentation) for a field; setting a field again replaces both.</summary>
            public Builder SetValue(AutofillId id, AutofillValue value, RemoteViews presentation)
            {
                if (_built) throw new Java.Lang.IllegalStateException("Already called #build()");
                ArgumentNullException.ThrowIfNull(id);
                var existing = _fields.FirstOrDefault(f => f.Id.Equals(id));
                if (existing != null) { existing.Value = value; existing.Presentation = presentation; }
                else _fields.Add(new Field(id, value, presentation));
                return this;
            }

            public Builder SetAuthentication(IntentSender authentication)
            {
                if (_built) throw new Java.Lang.IllegalStateException("Already called #build()");
                _authentication = authentication;
                return this;
            }

            public Dataset Build()
            {
                if (_built) throw new Java.Lang.IllegalStateException("Already called #build()");
                if (_fields.Count == 0) throw new Java.Lang.IllegalStateException("at least one value must be set");
                _built = true;
                return new Dataset(_presentation, _fields.ToList(), _authentication);
            }
        }
    }
}
