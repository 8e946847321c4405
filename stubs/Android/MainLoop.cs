// Stand-in for Android's main thread (its Looper and message queue) and for MAUI's Android dispatcher over it
// (IDispatcherProvider, IDispatcher, IDispatcherTimer), which the Microsoft.Maui package leaves unimplemented on
// plain net10.0. The thread that calls MainLoop.Run is the main (UI) thread: it runs the posted work in order,
// delayed work when due, and `await` continuations through its SynchronizationContext, as Android's looper does.
using Microsoft.Maui.Dispatching;

namespace Android.StandIn
{
    /// <summary>The main thread's message queue. One per process (Current); the phone runs it on its own thread.</summary>
    public sealed class MainLoop
    {
        private readonly object _gate = new object();
        private readonly PriorityQueue<Action, (long Due, long Seq)> _queue = new PriorityQueue<Action, (long, long)>();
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
            get { lock (_gate) return _queue.TryPeek(out _, out var key) && key.Due <= Environment.TickCount64; }
        }

        public void Post(Action action) => PostDelayed(TimeSpan.Zero, action);

        public void PostDelayed(TimeSpan delay, Action action)
        {
            ArgumentNullException.ThrowIfNull(action);
            var due = Environment.TickCount64 + (long)Math.Max(0, delay.TotalMilliseconds);
            lock (_gate)
            {
                _queue.Enqueue(action, (due, _seq++));
                Monitor.PulseAll(_gate);
            }
            Touch();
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
                lock (_gate)
                {
                    if (_queue.TryPeek(out _, out var key))
                    {
                        var wait = key.Due - Environment.TickCount64;
                        if (wait <= 0) next = _queue.Dequeue();
                        else Monitor.Wait(_gate, (int)Math.Min(wait, int.MaxValue));
                    }
                    else Monitor.Wait(_gate);
                }
                if (next == null) continue;
                Touch();
                try { next(); }
                catch (Exception e) { Report(e); }
                Touch();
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
        private int _generation;

        public MainLoopTimer(MainLoop loop) { _loop = loop; }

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

        private void Schedule(int generation) => _loop.PostDelayed(Interval, () =>
        {
            if (!IsRunning || generation != _generation) return;
            if (!IsRepeating) IsRunning = false;
            Tick?.Invoke(this, EventArgs.Empty);
            if (IsRunning && IsRepeating && generation == _generation) Schedule(generation);
        });
    }
}
