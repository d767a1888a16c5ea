/*
 * Stands in for the main run loop of an Apple app (the thread UIApplication.Main keeps): a queue of
 * actions, each run on the main thread when due, with MAUI's dispatcher, dispatcher timers and a
 * SynchronizationContext posting into it, so awaits in UI code come back to the main thread.
 * Animation frames tick on it too, as the display link of MAUI's iOS ticker fires on the main run loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui;

public sealed class MainLoop
{
    readonly PriorityQueue<Action, (long Due, long Seq)> _queue = new();
    readonly object _gate = new();
    long _seq;
    Thread? _thread;

    public MainLoop() => Context = new LoopContext(this);

    public SynchronizationContext Context { get; }
    public bool Stopped { get; private set; }
    public bool IsMainThread => ReferenceEquals(Thread.CurrentThread, _thread);

    static long Now => Stopwatch.GetTimestamp();

    public void Post(Action action) => PostDelayed(TimeSpan.Zero, action);

    public void PostDelayed(TimeSpan delay, Action action)
    {
        var due = Now + (long)(Math.Max(0, delay.TotalSeconds) * Stopwatch.Frequency);
        lock (_gate)
        {
            _queue.Enqueue(action, (due, _seq++));
            Monitor.PulseAll(_gate);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            Stopped = true;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Runs due actions in order until Stop. An exception from an action is reported through
    /// ObjCRuntime.Runtime.MarshalManagedException (it would cross into the native run loop), then
    /// ends the loop and is thrown on, as an uncaught exception ends an app.
    /// </summary>
    public void Run()
    {
        _thread = Thread.CurrentThread;
        Stopped = false;
        while (true)
        {
            Action next;
            lock (_gate)
            {
                while (true)
                {
                    if (Stopped) return;
                    if (_queue.TryPeek(out _, out var key))
                    {
                        var wait = key.Due - Now;
                        if (wait <= 0) { next = _queue.Dequeue(); break; }
                        Monitor.Wait(_gate, TimeSpan.FromSeconds(Math.Min(wait / (double)Stopwatch.Frequency, 1.0)));
                    }
                    else Monitor.Wait(_gate);
                }
            }
            try { next(); }
            catch (Exception ex)
            {
                ObjCRuntime.Runtime.OnMarshalManagedException(ex);
                throw;
            }
        }
    }

    sealed class LoopContext(MainLoop loop) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => loop.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (loop.IsMainThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Exception? error = null;
            loop.Post(() =>
            {
                try { d(state); }
                catch (Exception ex) { error = ex; }
                finally { done.Set(); }
            });
            done.Wait();
            if (error != null) throw error;
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}

/// <summary>MAUI's dispatcher for the main loop.</summary>
public sealed class MainLoopDispatcher(MainLoop loop) : IDispatcher
{
    public bool IsDispatchRequired => !loop.IsMainThread;

    public bool Dispatch(Action action)
    {
        if (loop.Stopped) return false;
        loop.Post(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        if (loop.Stopped) return false;
        loop.PostDelayed(delay, action);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(loop);

    sealed class Timer(MainLoop loop) : IDispatcherTimer
    {
        long _generation;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;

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

        void Schedule(long generation) => loop.PostDelayed(Interval, () =>
        {
            if (!IsRunning || generation != _generation) return;
            if (!IsRepeating) IsRunning = false;
            Tick?.Invoke(this, EventArgs.Empty);
            if (IsRunning && IsRepeating && generation == _generation) Schedule(generation);
        });
    }
}

/// <summary>Gives the main loop's dispatcher to the main thread and none to other threads, as MAUI expects.</summary>
public sealed class MainLoopDispatcherProvider(MainLoop loop) : IDispatcherProvider
{
    readonly MainLoopDispatcher _dispatcher = new(loop);

    public IDispatcher? GetForCurrentThread() => loop.IsMainThread ? _dispatcher : null;
}

/// <summary>
/// Animation frames on the main loop, at the ticker's rate. (MAUI's ticker for other targets fires on a pool
/// thread, where the animation manager, which takes no lock, can stop its ticker just as the main thread adds
/// an animation: that animation then never ends.)
/// </summary>
public sealed class MainLoopTicker : Ticker
{
    readonly IDispatcherTimer _frames;

    public MainLoopTicker(MainLoop loop)
    {
        _frames = new MainLoopDispatcher(loop).CreateTimer();
        _frames.Tick += (_, _) => Fire?.Invoke();
    }

    public override bool IsRunning => _frames.IsRunning;

    public override void Start()
    {
        _frames.Interval = TimeSpan.FromSeconds(1.0 / MaxFps);
        _frames.Start();
    }

    public override void Stop() => _frames.Stop();
}
