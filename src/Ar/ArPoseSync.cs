/*
 * Chooses which recorded AR frame a tap is resolved against and counts how the picks fall out. The
 * render side calls RecordShown before each frame is displayed. Pick returns that entry, or asks
 * the caller's latest delegate when none is recorded. Reset clears the recorded frame and the
 * counters after a session restart. The lock guards only the handoff of _shown between these
 * calls.
 */
using System;

namespace NorroRia.Ar;

/// <summary>
/// Which AR pose a tap uses: the pose of the last shown frame, or the latest
/// one when nothing has been shown yet, with counters for how often a pose
/// was reused.
/// </summary>
public sealed class ArPoseSync
{
    /// <summary>
    /// Timestamp + pose state of one AR frame.
    /// </summary>
    public sealed record Entry(
        double Timestamp,
        float[] View,           // 16 floats
        float[] Projection,     // 16 floats
        double Wall);

    readonly object _lock = new();
    Entry _shown;
    /// <summary>
    /// NaN never equals a timestamp, so the first pick after construction or Reset counts as
    /// UsedNew.
    /// </summary>
    double _lastUsedTs = double.NaN;

    /// <summary>Recorded shown frames.</summary>
    public int Shown { get; private set; }
    /// <summary>Picks that used a different frame than the previous pick.</summary>
    public int UsedNew { get; private set; }
    /// <summary>Picks that reused the same frame as the previous pick.</summary>
    public int UsedSame { get; private set; }
    /// <summary>Picks that fell back to the latest frame because no shown frame was recorded.</summary>
    public int Fallbacks { get; private set; }

    /// <summary>Record the camera pose of the frame about to be shown; the next Pick uses it.</summary>
    public void RecordShown(Entry e)
    {
        lock (_lock)
        {
            _shown = e;
            Shown++;
        }
    }

    /// <summary>
    /// Chosen pose for a tap: the shown frame's, or the latest
    /// if nothing has been shown yet (null when no frame at all has been seen).
    /// </summary>
    public Entry Pick(Func<Entry> latest)
    {
        Entry e;
        lock (_lock) e = _shown;
        if (e == null)
        {
            // This counts even when latest returns null.
            Fallbacks++;
            e = latest();
        }
        if (e == null) return null;
        // Frames are matched by Timestamp, not by reference. The shown entry comes back on every
        // Pick until the next RecordShown, so repeated taps count as UsedSame.
        if (e.Timestamp == _lastUsedTs) UsedSame++;
        else UsedNew++;
        _lastUsedTs = e.Timestamp;
        return e;
    }

    /// <summary>AR session restarted: forget the shown frame and the counters.</summary>
    public void Reset()
    {
        lock (_lock) _shown = null;
        _lastUsedTs = double.NaN;
        Shown = UsedNew = UsedSame = Fallbacks = 0;
    }
}
