// Part of the phone stand-in: the platform's one UI thread, with its dispatcher, its timers and a
// SynchronizationContext, so that MainThread calls, timers and awaits in page code run on it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace RadioOnline.Device;

public class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
    readonly Thread thread;
    int pending;

    public DateTime LastWork { get; private set; } = DateTime.Now;
    public bool Idle => Volatile.Read(ref pending) == 0;

    // An exception that escapes page code, as it would crash the app on a phone.
    public event Action<Exception>? Crashed;

    public UiThread()
    {
        thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        thread.Start();
    }

    void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var work in queue.GetConsumingEnumerable())
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                Crashed?.Invoke(ex);
            }
            LastWork = DateTime.Now;
            Interlocked.Decrement(ref pending);
        }
    }

    public void Run(Action work)
    {
        Interlocked.Increment(ref pending);
        queue.Add(work);
    }

    // Runs work on the UI thread and waits for it; its exception is thrown here.
    public T Invoke<T>(Func<T> work)
    {
        if (!IsDispatchRequired)
            return work();
        var done = new TaskCompletionSource<T>();
        Run(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public override void Post(SendOrPostCallback d, object? state) => Run(() => d(state));

    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => { d(state); return 0; });

    public override SynchronizationContext CreateCopy() => this;

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action)
    {
        Run(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Run(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    /// <summary>
    /// Every thread gets this dispatcher, background threads included, while MAUI's own provider
    /// gives null on a thread that has no dispatcher.
    /// </summary>
    public IDispatcher? GetForCurrentThread() => this;

    class UiTimer : IDispatcherTimer
    {
        readonly UiThread ui;
        Timer? timer;

        public UiTimer(UiThread ui) => this.ui = ui;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            timer = new Timer(_ => ui.Run(() =>
            {
                if (!IsRunning)
                    return;
                if (!IsRepeating)
                    Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
