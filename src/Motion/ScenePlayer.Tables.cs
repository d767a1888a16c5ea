/*
 * Tab-separated tables of a choreography expansion for the developer's check folder: ChoreoTable
 * lists every block the expansion placed (actor, time, bar and beat, motion, side, the rule that
 * placed it), ExclusionTable lists the motions it left out with the reason, and TouchTable lists
 * the closest points of every actor pair at every touch-check sample. Each table starts
 * with a header row; numbers are written in the invariant culture. ExpandedJson writes the scene
 * as the expansion left it: the choreography section dropped and each actor's choreography tracks
 * written out as plain entries, so the file plays the same without the choreographer.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    /// <summary>展開で置いたブロックの表（1 行目は見出し。時刻の順）。</summary>
    public static List<string> ChoreoTable(ChoreoResult result)
    {
        var inv = CultureInfo.InvariantCulture;
        var rows = new List<string> { "actor\tat_s\tbar\tbeat\tmotion\tside\trule\tevent" };
        foreach (var b in result.Blocks.OrderBy(b => b.At).ThenBy(b => b.ActorId, StringComparer.Ordinal))
            rows.Add(string.Join('\t', b.ActorId, b.At.ToString("0.000", inv),
                b.Bar?.ToString(inv) ?? "", b.Beat?.ToString(inv) ?? "", b.Motion, b.Side ?? "",
                // Rule -2 is a travel move's swing and -1 a hand-placed block, as Describe tells.
                b.Rule >= 0 ? (b.Rule + 1).ToString(inv) : b.Rule == -2 ? "move" : "hand", b.Event));
        return rows;
    }

    /// <summary>触れない検査の表：時刻ごと・二人ごとの一番近い点と距離（1 行目は見出し）。姿勢の点が取れないときは見出しだけ。</summary>
    public static List<string> TouchTable(ChoreoResult result, IReadOnlyList<MotionLibrary.Info> library, MotionPoseTable? poses)
    {
        var rows = new List<string> { "t_s	actor_a	actor_b	cm	point_a	point_b	motion_a	motion_b" };
        if (poses == null || !poses.CanProbeTouch) return rows;
        var byName = library.ToDictionary(m => m.Name, StringComparer.Ordinal);
        TouchCheck(result, byName, poses, rows);
        return rows;
    }

    /// <summary>展開で外した動きとそのわけの表（1 行目は見出し）。</summary>
    public static List<string> ExclusionTable(ChoreoResult result)
    {
        var rows = new List<string> { "rule\tevent\tmotion\twhy" };
        foreach (var x in result.Excluded ?? [])
            rows.Add(string.Join('\t', x.Rule >= 0 ? (x.Rule + 1).ToString(CultureInfo.InvariantCulture) : "", x.Event, x.Motion,
                x.Why.Replace('\t', ' ').Replace('\n', ' ')));
        return rows;
    }

    /// <summary>展開したあとの場面の JSON：choreo を外し、振りの段（full_body・choreo_over）を展開の結果の項目で書く。</summary>
    public static string ExpandedJson(string raw, ChoreoResult result)
    {
        var root = JsonNode.Parse(raw, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!.AsObject();
        root.Remove("choreo");
        var byId = result.Scene.Actors.ToDictionary(a => a.Id, StringComparer.Ordinal);
        foreach (var aj in (root["actors"] as JsonArray ?? []).OfType<JsonObject>())
        {
            if ((string?)aj["id"] is not { } id || !byId.TryGetValue(id, out var actor) || actor.Tracks is null) continue;
            if (aj["tracks"] is not JsonObject tracks) aj["tracks"] = tracks = new JsonObject();
            foreach (var track in new[] { ChoreoBaseTrack, ChoreoOverTrack })
                if (actor.Tracks.TryGetValue(track, out var entries))
                    tracks[track] = new JsonArray(entries.Select(EntryJson).ToArray<JsonNode?>());
        }
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    // 段の項目 1 件を台本の書き方に戻す（ParseEntry の逆）
    private static JsonObject EntryJson(Entry e)
    {
        var o = new JsonObject();
        if (e.Motion != null) o["motion"] = e.Motion;
        if (e.Expr != null) o["expr"] = e.Expr;
        o["at"] = AtJson(e.At);
        if (e.RepeatCount is { } rc) o["repeat"] = rc;
        else if (e.Repeat != null) o["repeat"] = e.Repeat;
        if (e.BlendSeconds is { } b) o["blend_s"] = b;
        if (e.Weight is { } w) o["weight"] = w;
        if (e.DurationSeconds is { } d) o["duration_s"] = d;
        if (e.Side != null) o["side"] = e.Side;
        if (e.Speed is { } sp) o["speed"] = sp;
        if (e.Intensity is { } it) o["intensity"] = it;
        if (e.FromSeconds is { } f) o["from_s"] = f;
        if (e.Over) o["over"] = true;
        return o;
    }

    // 時刻：秒はそのまま、目印と「前の後」は offset_s 付きの形
    private static JsonNode AtJson(At at)
    {
        if (at.Seconds is { } sec) return JsonValue.Create(Math.Round(sec + at.Offset, 6))!;
        var o = new JsonObject();
        if (at.Marker != null) o["marker"] = at.Marker;
        else if (at.AfterPrevious) o["after"] = "previous";
        if (at.Offset != 0) o["offset_s"] = at.Offset;
        return o;
    }
}
