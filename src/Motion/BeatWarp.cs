/*
 * Maps a count of beats onto a clip's own seconds. Without marks the clip is spread evenly over
 * its beats. With marks, mark i is the clip time of beat i, and the clip's end stands for the last
 * beat unless the marks already name it; between two known beats the time runs linearly, so each
 * beat lands on its mark however unevenly the clip was performed.
 */
namespace NorroRia.Motion;

public sealed class BeatWarp
{
    readonly double[] _beat;
    readonly double[] _time;

    public int Beats { get; }
    public double LengthSeconds { get; }
    /// <summary>True when no marks were given and beats are spaced evenly.</summary>
    public bool Linear { get; }

    public BeatWarp(int beats, double lengthSeconds, IReadOnlyList<double>? marks)
    {
        Beats = beats;
        LengthSeconds = lengthSeconds;
        Linear = marks is null || marks.Count == 0 || beats <= 0;
        if (Linear)
        {
            _beat = new[] { 0.0, Math.Max(1, beats) };
            _time = new[] { 0.0, lengthSeconds };
            return;
        }
        var b = new List<double>();
        var t = new List<double>();
        for (int i = 0; i < marks!.Count && i <= beats; i++)
        {
            b.Add(i);
            t.Add(Math.Clamp(marks[i], 0, lengthSeconds));
        }
        if (b[^1] < beats)
        {
            b.Add(beats);
            t.Add(lengthSeconds);
        }
        _beat = b.ToArray();
        _time = t.ToArray();
    }

    /// <summary>The clip time at <paramref name="beat"/> beats (0 to Beats).</summary>
    public double ClipTime(double beat)
    {
        if (beat <= _beat[0]) return _time[0];
        for (int i = 1; i < _beat.Length; i++)
            if (beat <= _beat[i])
            {
                var f = (beat - _beat[i - 1]) / (_beat[i] - _beat[i - 1]);
                return _time[i - 1] + (_time[i] - _time[i - 1]) * f;
            }
        return _time[^1];
    }
}
