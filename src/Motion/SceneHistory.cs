/*
 * Keeps a scene's editing history as numbered JSON generation files in a history folder, with the
 * cursor and bounds saved to a state file. Start clears the folder and writes generation 0. Push
 * and Move then change the counters and rewrite the state file each time.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace NorroRia.Motion;

// Generation-chain undo. Each save writes the new state to a new generation file.
// Undo/redo only walks a cursor, redo is lost when a new generation is written.
// Generations are gXXXXXX.json, cursor + bounds in state.json. Generations
// First..Current hold the timeline, Current+1..Last are the redos.
public sealed class SceneHistory
{
    // Limit: at most 50 generations. Older generations are deleted.
    public const int Keep = 50;

    private string _dir;
    /// <summary>
    /// Invariant first &lt;= current &lt;= last; all three start at 0, since Start only writes
    /// generation 0.
    /// </summary>
    private int _first, _current, _last;

    private SceneHistory(string dir) => _dir = dir;

    public int Current => _current;
    public int First => _first;
    public int Last => _last;

    public bool CanUndo => _current > _first;
    public bool CanRedo => _current < _last;
    public string Folder => _dir;

    // The history lives in sceneDir/history; follows the work when its folder moves.
    public void MoveTo(string sceneDir) => _dir = Path.Combine(sceneDir, "history");

    // Open: wipe and create generation 0.
    // A new work is always born with an empty history.
    public static SceneHistory Start(string sceneDir, string json)
    {
        string dir = Path.Combine(sceneDir, "history");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        var h = new SceneHistory(dir);
        h.WriteGen(0, json);
        h.WriteState();
        return h;
    }

    // Save: throw the redos away, write the next generation.
    public void Push(string json)
    {
        // Example: with current 3 and last 5, this deletes g4 and g5, then current and last both
        // become 4.
        for (int g = _current + 1; g <= _last; g++) File.Delete(GenPath(g));
        _current++;
        _last = _current;
        WriteGen(_current, json);
        while (_last - _first + 1 > Keep) File.Delete(GenPath(_first++));
        // At most fifty generations remain here. For example, a push that takes last to 50 while
        // first is 0 deletes g0 and moves first to 1.
        WriteState();
    }

    // Undo / redo: the generation at the cursor, or null at the limit. The caller writes
    // it as the current state and rebuilds — nothing is thrown away during the walk.
    public string? Move(int delta)
    {
        int g = _current + delta;
        // An out-of-range target leaves the cursor and state file untouched. A delta of -1 undoes
        // and +1 redoes.
        if (g < _first || g > _last) return null;
        _current = g;
        WriteState();
        return File.ReadAllText(GenPath(g));
    }

    /// <summary>
    /// Reads a generation without moving the cursor.
    /// </summary>
    public string Read(int n) => File.ReadAllText(GenPath(n));

    /// <summary>
    /// Numbers are zero-padded to six digits, so generation 42 is g000042.json.
    /// </summary>
    private string GenPath(int n) => Path.Combine(_dir, $"g{n:000000}.json");
    private void WriteGen(int n, string json) => File.WriteAllText(GenPath(n), json);

    private void WriteState()
    {
        var j = new JsonObject
        {
            ["current"] = _current,
            ["first"] = _first,
            ["last"] = _last,
        };
        File.WriteAllText(Path.Combine(_dir, "state.json"), j.ToJsonString() + "\n");
    }
}
