// Stand-in for the iOS main run loop behind MAUI's dispatcher (headless host): one thread draining a
// work queue, the IDispatcher of every thread, with timers and an animation ticker posting to it.
using System.Collections.Concurrent;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;

namespace Stubs;

sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;

    public MainLoop()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    public int Pending => _queue.Count;
    public bool IsDispatchRequired => Thread.CurrentThread != _thread;
    public IDispatcher GetForCurrentThread() => this;
    public bool Dispatch(Action action) { _queue.Add(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Timer? t = null;
        t = new Timer(_ => { Dispatch(action); t!.Dispose(); }, null, Timeout.Infinite, Timeout.Infinite);
        t.Change(delay, Timeout.InfiniteTimeSpan);
        return true;
    }
    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));
    public override void Send(SendOrPostCallback d, object? state)
    {
        if (!IsDispatchRequired) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Dispatch(() => { try { d(state); } finally { done.Set(); } });
        done.Wait();
    }
    public override SynchronizationContext CreateCopy() => this;

    void Run()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            // An exception escaping work on the main thread would end a real app; here it is
            // reported, and the loop goes on.
            try { action(); }
            catch (Exception e) { Headless.Fault(e); }
        }
    }
}

/// <summary>A dispatcher timer on a thread-pool timer, each tick run on the main thread.</summary>
sealed class LoopTimer(MainLoop loop) : IDispatcherTimer
{
    Timer? _timer;
    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning { get; private set; }
    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        IsRunning = true;
        var every = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
        Timer? mine = null;
        _timer = mine = new Timer(_ => loop.Dispatch(() =>
        {
            if (!IsRunning || _timer != mine) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }), null, every, IsRepeating ? every : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        IsRunning = false;
        _timer?.Dispose();
        _timer = null;
    }
}

/// <summary>The animation ticker: fires on the main thread, MaxFps times a second while running.</summary>
sealed class LoopTicker : ITicker
{
    readonly LoopTimer _timer;

    public LoopTicker(MainLoop loop)
    {
        _timer = new(loop);
        _timer.Tick += OnTick;
    }

    public bool IsRunning => _timer.IsRunning;
    public bool SystemEnabled => true;
    public int MaxFps { get; set; } = 60;
    public Action? Fire { get; set; }

    public void Start()
    {
        if (IsRunning) return;
        _timer.Interval = TimeSpan.FromSeconds(1.0 / MaxFps);
        _timer.Start();
    }

    public void Stop() => _timer.Stop();
    void OnTick(object? s, EventArgs e) => Fire?.Invoke();
}
