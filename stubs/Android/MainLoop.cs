// Stand-in for Android's main thread (its Looper and message queue) and for MAUI's Android dispatcher over it
// (IDispatcherProvider, IDispatcher, IDispatcherTimer) and animation ticker, which the Microsoft.Maui package leaves
// unimplemented on plain net10.0 (its ticker there is a thread-pool timer). The thread that calls MainLoop.Run is the
// main (UI) thread: it runs the posted work in order, delayed work when due, animation frames, and `await`
// continuations through its SynchronizationContext, as Android's looper does.
using Microsoft.Maui.Dispatching;

namespace Android.StandIn
{
    /// <summary>The main thread's message queue. One per process (Current); the phone runs it on its own thread.</summary>
    public sealed class MainLoop
    {
        private readonly object _gate = new object();
        private readonly PriorityQueue<Action, (long Due, long Seq)> _queue = new PriorityQueue<Action, (long, long)>();
        private readonly HashSet<Action> _frames = new HashSet<Action>(ReferenceEqualityComparer.Instance);
        private long _seq;
        private Thread _thread;
        private long _lastActivity = Environment.TickCount64;

        public MainLoop() { SynchronizationContext = new LoopSynchronizationContext(this); }

        /// <summary>The process's main loop (the last one created by AndroidDevice.Install).</summary>
        public static MainLoop Current { get; internal set; }

        public SynchronizationContext SynchronizationContext { get; }

        /// <summary>True on the thread that runs the loop.</summary>
        public bool IsMainThread => _thread != null && Thread.CurrentThread == _thread;

        /// <summary>Raised on the main thread when posted work throws (on Android the app would crash).</summary>
        public event Action<Exception> UnhandledException;

        /// <summary>Milliseconds since the loop last ran or was given work.</summary>
        public long IdleMilliseconds => Environment.TickCount64 - Interlocked.Read(ref _lastActivity);

        /// <summary>Whether work is due now.</summary>
        public bool HasDueWork
        {
            get { lock (_gate) return _queue.TryPeek(out var next, out var key) && key.Due <= Environment.TickCount64 && !_frames.Contains(next); }
        }

        public void Post(Action action) => PostDelayed(TimeSpan.Zero, action);

        public void PostDelayed(TimeSpan delay, Action action)
        {
            ArgumentNullException.ThrowIfNull(action);
            Enqueue(delay, action);
            Touch();
        }

        /// <summary>An animation frame: run like other work, but not counted as activity (an animation that runs
        /// on, as a progress bar does, leaves the app idle); what the animation finishes posts work of its own.</summary>
        public void PostFrame(TimeSpan delay, Action frame)
        {
            lock (_gate) _frames.Add(frame);
            Enqueue(delay, frame);
        }

        private void Enqueue(TimeSpan delay, Action action)
        {
            var due = Environment.TickCount64 + (long)Math.Max(0, delay.TotalMilliseconds);
            lock (_gate)
            {
                _queue.Enqueue(action, (due, _seq++));
                Monitor.PulseAll(_gate);
            }
        }

        /// <summary>Runs the action on the main thread and waits for it (inline when already there).</summary>
        public T Invoke<T>(Func<T> func)
        {
            if (IsMainThread) return func();
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { tcs.SetResult(func()); }
                catch (Exception e) { tcs.SetException(e); }
            });
            return tcs.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action action) => Invoke(() => { action(); return 0; });

        /// <summary>Runs the loop on the calling thread, which becomes the main thread, until cancelled.</summary>
        public void Run(CancellationToken cancellationToken)
        {
            _thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(SynchronizationContext);
            using var wake = cancellationToken.Register(() => { lock (_gate) Monitor.PulseAll(_gate); });
            while (!cancellationToken.IsCancellationRequested)
            {
                Action next = null;
                var frame = false;
                lock (_gate)
                {
                    if (_queue.TryPeek(out _, out var key))
                    {
                        var wait = key.Due - Environment.TickCount64;
                        if (wait <= 0) frame = _frames.Remove(next = _queue.Dequeue());
                        else Monitor.Wait(_gate, (int)Math.Min(wait, int.MaxValue));
                    }
                    else Monitor.Wait(_gate);
                }
                if (next == null) continue;
                if (!frame) Touch();
                try { next(); }
                catch (Exception e) { Report(e); }
                if (!frame) Touch();
            }
        }

        private void Report(Exception e)
        {
            var handler = UnhandledException;
            if (handler == null) Console.Error.WriteLine($"E/AndroidRuntime: FATAL EXCEPTION: main\n{e}");
            else handler(e);
        }

        private void Touch() => Interlocked.Exchange(ref _lastActivity, Environment.TickCount64);

        private sealed class LoopSynchronizationContext : SynchronizationContext
        {
            private readonly MainLoop _loop;
            public LoopSynchronizationContext(MainLoop loop) { _loop = loop; }
            public override void Post(SendOrPostCallback d, object state) => _loop.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => _loop.Invoke(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    /// <summary>MAUI's dispatcher for the main loop: the main thread has it, other threads have none.</summary>
    internal sealed class MainLoopDispatcherProvider : IDispatcherProvider
    {
        public static readonly MainLoopDispatcherProvider Instance = new MainLoopDispatcherProvider();

        public IDispatcher GetForCurrentThread()
        {
            var loop = MainLoop.Current;
            return loop != null && loop.IsMainThread ? new MainLoopDispatcher(loop) : null;
        }
    }

    internal sealed class MainLoopDispatcher : IDispatcher
    {
        private readonly MainLoop _loop;
        public MainLoopDispatcher(MainLoop loop) { _loop = loop; }

        public bool IsDispatchRequired => !_loop.IsMainThread;

        public bool Dispatch(Action action)
        {
            _loop.Post(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _loop.PostDelayed(delay, action);
            return true;
        }

        public IDispatcherTimer CreateTimer() => new MainLoopTimer(_loop);

        public override bool Equals(object obj) => obj is MainLoopDispatcher d && d._loop == _loop;
        public override int GetHashCode() => _loop.GetHashCode();
    }

    /// <summary>A timer whose ticks run on the main thread (as MAUI's Android timer does through a Handler).</summary>
    internal sealed class MainLoopTimer : IDispatcherTimer
    {
        private readonly MainLoop _loop;
        private readonly bool _frames;
        private int _generation;

        /// <summary><paramref name="frames"/>: ticks are animation frames (MainLoop.PostFrame).</summary>
        public MainLoopTimer(MainLoop loop, bool frames = false) { _loop = loop; _frames = frames; }

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler Tick;

        public void Start()
        {
            if (IsRunning) return;
            IsRunning = true;
            Schedule(++_generation);
        }

        public void Stop()
        {
            IsRunning = false;
            _generation++;
        }

        private void Schedule(int generation) => (_frames ? (Action<TimeSpan, Action>)_loop.PostFrame : _loop.PostDelayed)(Interval, () =>
        {
            if (!IsRunning || generation != _generation) return;
            if (!IsRepeating) IsRunning = false;
            Tick?.Invoke(this, EventArgs.Empty);
            if (IsRunning && IsRepeating && generation == _generation) Schedule(generation);
        });
    }

    /// <summary>MAUI's Android ticker fires on the main thread (the Choreographer's frames); this one runs a main-loop
    /// timer of frames (16 ms at 60 a second) while started, so that animations step and finish there, as on the phone.</summary>
    internal sealed class MainLoopTicker : Microsoft.Maui.Animations.ITicker
    {
        private readonly MainLoopTimer _timer;

        public MainLoopTicker(MainLoop loop)
        {
            _timer = new MainLoopTimer(loop, frames: true);
            _timer.Tick += (_, _) => Fire?.Invoke();
        }

        public int MaxFps { get; set; } = 60;
        public bool IsRunning => _timer.IsRunning;
        public bool SystemEnabled => true;
        public Action Fire { get; set; }

        public void Start()
        {
            _timer.Interval = TimeSpan.FromMilliseconds(1000 / MaxFps);
            _timer.Start();
        }

        public void Stop() => _timer.Stop();
    }
}
