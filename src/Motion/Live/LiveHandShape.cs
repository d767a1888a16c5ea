/*
 * Debounces per-frame hand shape labels: a new shape replaces Current only after Hold consecutive
 * matching frames, and a LostSeconds run of unknown frames falls back to "relaxed". Mix gives a
 * ramp for blending from Previous over the next frames.
 */
namespace NorroRia.Motion.Live;

/// <summary>手の形（HandGesture.classify の結果）こま送り。TS LiveHandShape と同値。</summary>
public sealed class LiveHandShape
{
    public int Hold = 3;            // 別の形がこの数こまつづいたら切り替え
    public int BlendFrames = 4;     // 切り替え直後のこま数で前の形から補間
    public double LostSeconds = 0.5;

    public string Current { get; private set; } = "relaxed";
    public string Previous { get; private set; } = "relaxed";
    private string? _cand;
    private int _candN;
    private double _lost;
    /// <summary>
    /// Starts large so Mix is 1 before any switch; half of MaxValue leaves room for increments.
    /// </summary>
    private int _sinceSwitch = int.MaxValue / 2;

    /// <summary>補間係数（0＝直前の形、1＝確定）。切り替え直後だけ 1 未満。</summary>
    public double Mix => _sinceSwitch < BlendFrames ? (_sinceSwitch + 1.0) / (BlendFrames + 1.0) : 1;
    public int Switches { get; private set; }

    /// <summary>raw＝classify の結果（null＝判定不能）。dt＝前のこまからの秒数。変化したら true。</summary>
    public bool Step(string? raw, double dt)
    {
        _sinceSwitch++;
        if (raw == null)
        {
            // An unknown frame breaks any candidate run, so the count restarts when shapes return.
            _lost += dt; _cand = null; _candN = 0;
            if (_lost >= LostSeconds && Current != "relaxed") { Switch("relaxed"); return true; }
            return false;
        }
        _lost = 0;
        // A frame matching Current also cancels the candidate, so interrupted runs start over.
        if (raw == Current) { _cand = null; _candN = 0; return false; }
        if (raw == _cand) _candN++; else { _cand = raw; _candN = 1; }
        // With Hold 3, the new shape must arrive on three frames in a row.
        if (_candN >= Hold) { Switch(raw); return true; }
        return false;
    }

    private void Switch(string to)
    {
        Previous = Current; Current = to;
        _cand = null; _candN = 0; _sinceSwitch = 0; Switches++;
    }
}
