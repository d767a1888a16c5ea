/*
 * Stands in for Plugin.Maui.Audio's player. There is no sound device here: the player reads the
 * WAV it is given for its length and keeps the time as a device would. Play runs the clock from
 * the current position, Pause holds it, Stop goes back to the start, Seek moves it; at the end
 * the player stops and raises PlaybackEnded (on a timer thread, as the device's callback would).
 */
using System.Diagnostics;

namespace Plugin.Maui.Audio;

/// <summary>Plays one sound.</summary>
public interface IAudioPlayer : IDisposable
{
    /// <summary>Length in seconds.</summary>
    double Duration { get; }

    /// <summary>Position in seconds.</summary>
    double CurrentPosition { get; }

    /// <summary>Volume from 0 to 1.</summary>
    double Volume { get; set; }

    bool IsPlaying { get; }

    void Play();
    void Pause();
    void Stop();

    /// <summary>Moves to a position in seconds.</summary>
    void Seek(double position);

    event EventHandler PlaybackEnded;
}

/// <summary>The stand-in player of a WAV sound.</summary>
sealed class AudioPlayer : IAudioPlayer
{
    readonly object _gate = new();
    readonly Stopwatch _clock = new();
    double _base;
    double _volume = 1.0;
    Timer? _endTimer;
    bool _disposed;

    public AudioPlayer(Stream audioStream)
    {
        Duration = WavData.Read(audioStream).Seconds;
    }

    public double Duration { get; }

    public double CurrentPosition
    {
        get { lock (_gate) return Math.Min(_base + _clock.Elapsed.TotalSeconds, Duration); }
    }

    public double Volume
    {
        get => _volume;
        set => _volume = Math.Clamp(value, 0.0, 1.0);
    }

    public bool IsPlaying
    {
        get { lock (_gate) return _clock.IsRunning; }
    }

    public event EventHandler? PlaybackEnded;

    public void Play()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_clock.IsRunning) return;
            // Playing again after the end starts from the beginning.
            if (_base >= Duration) _base = 0;
            _clock.Restart();
            ArmEnd();
        }
    }

    public void Pause()
    {
        lock (_gate) Hold(CurrentPosition);
    }

    public void Stop()
    {
        lock (_gate) Hold(0);
    }

    public void Seek(double position)
    {
        lock (_gate)
        {
            _base = Math.Clamp(position, 0, Duration);
            if (_clock.IsRunning)
            {
                _clock.Restart();
                ArmEnd();
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            Hold(0);
            _disposed = true;
        }
    }

    /// <summary>Stops the clock at a position. Called under the gate.</summary>
    void Hold(double at)
    {
        _clock.Reset();
        _base = at;
        _endTimer?.Dispose();
        _endTimer = null;
    }

    /// <summary>Sets the end timer for the time left. Called under the gate.</summary>
    void ArmEnd()
    {
        _endTimer?.Dispose();
        double left = Math.Max(0, Duration - _base - _clock.Elapsed.TotalSeconds);
        _endTimer = CreateEndTimer(left);
    }

    /// <summary>A timer that ends playback after some seconds; its callback waits for the gate,
    /// so it sees the timer already stored.</summary>
    Timer CreateEndTimer(double seconds)
    {
        Timer? timer = null;
        timer = new Timer(_ => Ended(timer!), null, Timeout.Infinite, Timeout.Infinite);
        timer.Change(TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
        return timer;
    }

    void Ended(Timer timer)
    {
        lock (_gate)
        {
            // A timer replaced by a pause, a seek or a stop is stale.
            if (!ReferenceEquals(timer, _endTimer) || !_clock.IsRunning) return;
            Hold(Duration);
        }
        PlaybackEnded?.Invoke(this, EventArgs.Empty);
    }
}
