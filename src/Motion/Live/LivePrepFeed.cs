/*
 * Buffers incoming frames while a prep window is open and, when a calib mark arrives, returns only
 * the frames inside that window. Mark lines are JSON objects whose "prep" field is "begin" or
 * "calib".
 */
using System.Text.Json;

namespace NorroRia.Motion.Live;

/// <summary>当ての準備窓のフレームを溜め、calib 行でその窓のフレームを返す。</summary>
public sealed class LivePrepFeed
{
    public bool InPrep { get; private set; }
    public int Marks { get; private set; }
    public int Buffered { get; private set; }
    private readonly List<LiveFrame> _buf = new();

    /// <summary>準備中でなければ true（そのまま解く）。準備中は溜めて false を返す。</summary>
    public bool Frame(LiveFrame f)
    {
        if (!InPrep) return true;
        _buf.Add(f);
        Buffered++;
        return false;
    }

    public sealed record Calib(List<LiveFrame> Frames);

    public Calib? Mark(string line)
    {
        Marks++;
        using var j = JsonDocument.Parse(line);
        var r = j.RootElement;
        switch (r.GetProperty("prep").GetString())
        {
            case "begin":
                InPrep = true;
                _buf.Clear();
                return null;
            // The window is half-open: with t0=1.0 and t1=2.0, buffered frames at T 0.9, 1.0, 1.5
            // and 2.0 give only 1.0 and 1.5. A calib mark that arrives outside prep falls through
            // to default.
            case "calib" when InPrep:
            {
                // 窓（t0<=T<t1）のフレームだけを取り出す
                var t0 = r.GetProperty("t0").GetDouble();
                var t1 = r.GetProperty("t1").GetDouble();
                var frames = _buf.Where(x => x.T >= t0 && x.T < t1)
                    .ToList();
                _buf.Clear();
                InPrep = false;
                return new Calib(frames);
            }
            default:
                return null;
        }
    }
}
