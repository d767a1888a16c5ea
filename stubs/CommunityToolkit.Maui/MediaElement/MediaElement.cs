/*
 * Stands in for CommunityToolkit.Maui.Views.MediaElement. Nothing is decoded or drawn: the element
 * keeps the state of a player. Setting Source opens it (Opening, then Paused, or Playing with
 * ShouldAutoPlay) and raises MediaOpened with the length and picture size read from the file's
 * header; a missing or unreadable file, or a source that is no file, gives Failed and MediaFailed.
 * While playing, Position follows the wall clock; at the end MediaEnded is raised and the state
 * becomes Stopped (or playback starts over with IsLooping). Events are raised through the
 * dispatcher of the thread the element was made on, when it has one.
 */
using System.Diagnostics;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Core.Primitives;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace CommunityToolkit.Maui.Views;

/// <summary>Plays a video or audio source.</summary>
public class MediaElement : View
{
    public static readonly BindableProperty SourceProperty = BindableProperty.Create(
        nameof(Source), typeof(MediaSource), typeof(MediaElement),
        propertyChanged: (b, _, n) => ((MediaElement)b).Open(n as MediaSource));

    public static readonly BindableProperty VolumeProperty = BindableProperty.Create(
        nameof(Volume), typeof(double), typeof(MediaElement), 1.0,
        coerceValue: (_, v) => Math.Clamp((double)v, 0.0, 1.0));

    public static readonly BindableProperty CurrentStateInternalProperty = BindableProperty.Create(
        nameof(CurrentStateInternal), typeof(MediaElementState), typeof(MediaElement), MediaElementState.None);

    /// <summary>The dispatcher of the thread the element was made on, if it has one.</summary>
    readonly IDispatcher? _dispatcher = Microsoft.Maui.Dispatching.Dispatcher.GetForCurrentThread();
    readonly object _gate = new();
    readonly Stopwatch _clock = new();
    TimeSpan _base;
    Timer? _endTimer;
    int _openCount;

    public MediaSource? Source
    {
        get => (MediaSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>Volume from 0 to 1.</summary>
    public double Volume
    {
        get => (double)GetValue(VolumeProperty);
        set => SetValue(VolumeProperty, value);
    }

    /// <summary>The player's state; the page's XAML binds to it under this name.</summary>
    public MediaElementState CurrentStateInternal
    {
        get => (MediaElementState)GetValue(CurrentStateInternalProperty);
        private set => SetValue(CurrentStateInternalProperty, value);
    }

    public bool ShouldMute { get; set; }
    public bool ShouldAutoPlay { get; set; }
    public bool IsLooping { get; set; }
    public bool ShouldKeepScreenOn { get; set; }
    public bool ShouldShowPlaybackControls { get; set; } = true;
    public Aspect Aspect { get; set; } = Aspect.AspectFit;

    /// <summary>Length of the opened media; zero until it is opened.</summary>
    public TimeSpan Duration { get; private set; }

    /// <summary>Picture size of the opened video; zero for audio.</summary>
    public int MediaWidth { get; private set; }
    public int MediaHeight { get; private set; }

    /// <summary>Playback position, never past the length.</summary>
    public TimeSpan Position
    {
        get
        {
            lock (_gate)
            {
                var at = _base + _clock.Elapsed;
                return at < Duration ? at : Duration;
            }
        }
    }

    public event EventHandler<MediaStateChangedEventArgs>? StateChanged;
    public event EventHandler? MediaOpened;
    public event EventHandler? MediaEnded;
    public event EventHandler<MediaFailedEventArgs>? MediaFailed;

    public void Play()
    {
        lock (_gate)
        {
            if (CurrentStateInternal is not (MediaElementState.Paused or MediaElementState.Stopped)) return;
            // Playing again after the end starts from the beginning.
            if (_base >= Duration) _base = TimeSpan.Zero;
            _clock.Restart();
            ArmEnd();
        }
        SetState(MediaElementState.Playing);
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (CurrentStateInternal is not (MediaElementState.Playing or MediaElementState.Buffering)) return;
            Hold(Position);
        }
        SetState(MediaElementState.Paused);
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (CurrentStateInternal is not (MediaElementState.Playing or MediaElementState.Buffering or MediaElementState.Paused)) return;
            Hold(TimeSpan.Zero);
        }
        SetState(MediaElementState.Stopped);
    }

    /// <summary>Moves the position; the element keeps playing or paused as it was.</summary>
    public Task SeekTo(TimeSpan position, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (Duration <= TimeSpan.Zero) return Task.CompletedTask;
            var to = position < TimeSpan.Zero ? TimeSpan.Zero : position > Duration ? Duration : position;
            if (CurrentStateInternal == MediaElementState.Playing)
            {
                _base = to;
                _clock.Restart();
                ArmEnd();
            }
            else Hold(to);
        }
        return Task.CompletedTask;
    }

    /// <summary>Stops the clock at a position. Called under the gate.</summary>
    void Hold(TimeSpan at)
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
        var left = Duration - (_base + _clock.Elapsed);
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        int open = _openCount;
        _endTimer = new Timer(_ => Post(() => Ended(open)), null, left, Timeout.InfiniteTimeSpan);
    }

    void Ended(int open)
    {
        lock (_gate)
        {
            // A timer of an older source, or one that fired after a pause or a seek, is stale.
            if (open != _openCount || CurrentStateInternal != MediaElementState.Playing) return;
            if (_base + _clock.Elapsed < Duration) { ArmEnd(); return; }
            if (IsLooping)
            {
                _base = TimeSpan.Zero;
                _clock.Restart();
                ArmEnd();
            }
            else Hold(Duration);
        }
        MediaEnded?.Invoke(this, EventArgs.Empty);
        if (!IsLooping) SetState(MediaElementState.Stopped);
    }

    void Open(MediaSource? source)
    {
        int open;
        lock (_gate)
        {
            open = ++_openCount;
            Hold(TimeSpan.Zero);
            Duration = TimeSpan.Zero;
            MediaWidth = 0;
            MediaHeight = 0;
        }
        if (source is null)
        {
            SetState(MediaElementState.None);
            return;
        }
        SetState(MediaElementState.Opening);
        Post(() =>
        {
            if (open != _openCount) return;
            string? error = null;
            TimeSpan length = TimeSpan.Zero;
            int w = 0, h = 0;
            if (source is FileMediaSource { Path: { Length: > 0 } path })
            {
                try
                {
                    if (!File.Exists(path)) error = "File not found: " + path;
                    else if (!MediaInfo.TryRead(path, out length, out w, out h)) error = "Not a readable media file: " + path;
                }
                catch (Exception ex) { error = ex.Message; }
            }
            else error = "Cannot open this source here: " + source;
            if (error is not null)
            {
                SetState(MediaElementState.Failed);
                MediaFailed?.Invoke(this, new MediaFailedEventArgs(error));
                return;
            }
            lock (_gate)
            {
                Duration = length;
                MediaWidth = w;
                MediaHeight = h;
            }
            MediaOpened?.Invoke(this, EventArgs.Empty);
            SetState(MediaElementState.Paused);
            if (ShouldAutoPlay) Play();
        });
    }

    void SetState(MediaElementState state)
    {
        var before = CurrentStateInternal;
        if (before == state) return;
        CurrentStateInternal = state;
        StateChanged?.Invoke(this, new MediaStateChangedEventArgs(before, state));
    }

    /// <summary>Runs the action on the element's dispatcher, or at once where there is none.</summary>
    void Post(Action action)
    {
        if (_dispatcher is not null) _dispatcher.Dispatch(action);
        else action();
    }
}
