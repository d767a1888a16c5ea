/*
 * Demo-page helpers that run wig, makeup and garment-step swaps and turn their results into (ok,
 * note) pairs. They also pin the rig at a time to read the Root height and reshape copied outdoor
 * asset folders on disk. The mesh helpers read four bone slots per vertex: WeightOn sums matching
 * weights, and SideRegion builds per-side cores and the triangles clear of a grown boundary.
 * SignNearVertex takes an area-weighted normal and column crossings on both sides to sign a nearby
 * distance. RootHeightAt changes page state (_running, _clock, the scene pose).
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Dispatching;
using NorroRia.Appearance;
using NorroRia.Motion;
using NorroRia.Pattern.Fabric;
using NorroRia.Rbfx;
using static NorroRia.Bake.LightGarments;
using NorroRia.Pattern;
using AudioManager = Plugin.Maui.Audio.AudioManager;
using static RbfxMauiHost.Native.RbfxBridge;
using static NorroRia.Rbfx.SceneAssembler;
using static NorroRia.Motion.Blocking;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    // カツラを替え、押し出しの状況を注記に添える。
    async Task<(bool ok, string note)> PushWigRandomAsync(int wi)
    {
        // Only the switch's ok flag decides success; the scene's push note is appended even when
        // the switch failed.
        var (ok, _, note) = await SwitchWigAsync(wi);
        return (ok, $"{note}／押し出し {_scene.WigPushNote}");
    }

    // メイクを替える（番号は 1 以上に丸める）。
    async Task<(bool ok, string note)> PushMakeupAsync(int start)
    {
        // Values of 0 or below become 1 (e.g. -3 → 1); false here is where the random variant
        // passes true.
        var (ok, _, note) = await SwitchMakeupAsync(Math.Max(1, start), false);
        return (ok, note);
    }

    // メイクをランダムに替える。
    async Task<(bool ok, string note)> PushMakeupRandomAsync(int mi)
    {
        var (ok, _, note) = await SwitchMakeupAsync(mi, true);
        return (ok, note);
    }

    Task<(bool ok, string note)> PushGarmentStepsAsync(Dictionary<string, string> sel) =>
        ApplyGarmentStepsAsync(sel);

    // 断られるはずの手順指定を渡し、断られて状態が変わらなければ成功とする。
    async Task<(bool ok, string note)> PushGarmentStepsRandomAsync(Dictionary<string, string> refuse)
    {
        // Success needs both a refusal and the very same object afterwards, so a replacement with
        // equal contents still counts as failure.
        var prior = _garmentSteps;
        var (ok, note) = await ApplyGarmentStepsAsync(refuse);
        return (!ok && ReferenceEquals(prior, _garmentSteps), (ok ? "替えてしまった" : "断った") + "：" + note);
    }

    /// <summary>
    /// The 0.# format prints 12.34 as 12.3 and 5.0 as 5.
    /// </summary>
    static void LogBringSongCancelled(double cancelAt) =>
        Log($"[BringSong] {cancelAt:0.#} 秒で中止した");

    // 曲の組み立てを走らせ、各段階をメモリ計測とログに残す。
    static Task<BringSongOutcome> BringSongWithStagesAsync(string song, string lyr, string id, int? fromBar, int? bars,
        MemoryWatch mem, Stopwatch swAll, List<JsonObject> cast, CancellationTokenSource cancelCts) =>
        BringSongBuildAsync(song, lyr, id, fromBar, bars, s =>
        {
            // Each stage first records a memory checkpoint, then logs total elapsed time from
            // swAll, which this method never starts or stops.
            mem.Stage(s);
            Log($"[BringSong] {s}（{swAll.Elapsed.TotalSeconds:0.0} 秒）");
        }, cast, cancelCts.Token);

    // 座りへの移行の後に始まる、座ったままの保持区間か。
    static bool SeatedAfter(Hold x, Transition sit) =>
        x.Seated && x.Start >= sit.End - WaitLeadSeconds;

    /// <summary>
    /// Uses the given culture for decimals; Start 1.24 and End 3 give "Kind 1.2〜3.0".
    /// </summary>
    static string SegLabel(Seg s, CultureInfo inv) =>
        string.Create(inv, $"{s.Kind} {s.Start:0.0}〜{s.End:0.0}");

    // 時刻 t の姿勢を当て、Root 骨の高さ（cm）を返す。取れなければ NaN。
    float RootHeightAt(double t)
    {
        // Leaves the page stopped with _clock pinned at t after the call.
        _running = false;
        _clock = t;
        // Animation is applied before scene placement and the immediate pose push, so the Root
        // world position read below reflects time t.
        _animator.Apply(_player.Evaluate(t, 0d, null, 0d, 1d, 0d));
        ApplyScenePlace(_scene, _player, t);
        _scene.ApplyBodyPoseNow();
        // A missing Root bone and a nonzero status from the native query both give NaN, so callers
        // must test with float.IsNaN.
        if (!_scene.BoneNodes.TryGetValue("Root", out var root) || NodeGetWorldPosition(root, out var pos) != 0)
            return float.NaN;
        return pos.Y / Cm;
    }

    // 近く（40 未満）にあり、向き d から 25° 以内か。
    static bool WithinCone(Vector2 v, Vector2 d) =>
        v.Length() < 40f && Vector2.Dot(Vector2.Normalize(v), d) > MathF.Cos(0.43633232f);

    /// <summary>
    /// Always yields two items; if c is cases[0] it appears twice, and an empty list throws.
    /// </summary>
    static IEnumerable<(string, string, string)> PairWithFirst(List<(string, string, string)> cases, (string, string, string) c) =>
        new[] { cases[0], c };

    // 屋外チェック用の素材一式を tag 名で複製する。
    static string CopyOutdoorSet(string setDir, string payloadRoot, string tag)
    {
        var dst = Path.Combine(payloadRoot, tag);
        OsCopyDir(setDir, dst);
        return dst;
    }

    // 木の小道具を別の置き場へ移し、id を付け替える。
    static void MoveTreeToFree(string d, string treeRel)
    {
        var src = Path.Combine(d, treeRel);
        var dst = Path.Combine(d, "props", "tree_free");
        // Directory.Move throws when props/tree_free already exists; prop.json is rewritten at its
        // new location.
        Directory.Move(src, dst);
        OsRewriteJson(Path.Combine(dst, "prop.json"), o => o["id"] = "tree_free");
    }

    static void RenameTreeId(string d, string treeRel) =>
        OsRewriteJson(Path.Combine(d, treeRel, "prop.json"), o => o["id"] = "outdoor_o1check_other");

    /// <summary>
    /// A missing file raises no error, but a missing folder does.
    /// </summary>
    static void DeleteTreeModel(string d, string treeRel) =>
        File.Delete(Path.Combine(d, treeRel, "model.glb"));

    // 頂点 v の重みのうち、条件に合う骨へ掛かる分の合計。
    static float WeightOn(BodySeedSkin.Result skin, IReadOnlyList<string> names, int v, Func<string, bool> match)
    {
        float w = 0f;
        // Vertex v owns slots 4v to 4v+3, so v = 2 reads slots 8–11; bad bone indices are skipped.
        for (int k = 0; k < 4; k++)
        {
            int bone = skin.BoneIndices[v * 4 + k];
            if (bone >= 0 && bone < names.Count && match(names[bone]))
                w += skin.BoneWeights[v * 4 + k];
        }
        return w;
    }

    // 側ごとに、主にその側へ載る頂点と、周辺に触れない三角形を集める。
    static (string, string, int[], int[]) SideRegion(BodySeedSkin.Result skin, IReadOnlyList<string> names,
        int nv, uint[] idx, (string, string) sd)
    {
        // Core needs more than half the weight on this side; exactly 0.5 is excluded.
        var core = Enumerable.Range(0, nv)
            .Where(v => WeightOn(skin, names, v, b => BoneOnSide(b, sd.Item2)) > 0.5f).ToArray();
        var touched = new bool[nv];
        for (int v = 0; v < nv; v++)
            touched[v] = WeightOn(skin, names, v, b => BoneNearSide(b, sd.Item2)) > PlanCopyShiftM;
        // Reading touched while writing the clone grows the region by exactly one triangle ring
        // whatever the triangle order.
        var grown = (bool[])touched.Clone();
        for (int t = 0; t + 2 < idx.Length; t += 3)
        {
            if (touched[idx[t]] || touched[idx[t + 1]] || touched[idx[t + 2]])
            {
                grown[idx[t]] = true;
                grown[idx[t + 1]] = true;
                grown[idx[t + 2]] = true;
            }
        }
        var free = new List<int>();
        // free holds offsets into idx (multiples of 3), and a trailing partial triple is ignored.
        for (int t = 0; t + 2 < idx.Length; t += 3)
        {
            if (!grown[idx[t]] && !grown[idx[t + 1]] && !grown[idx[t + 2]])
                free.Add(t);
        }
        return (sd.Item1, sd.Item2, core, free.ToArray());
    }

    /// <summary>
    /// Ticks become ms per item; with Frequency 10,000,000, 50,000,000 ticks over 10 items gives
    /// 500. Zero count gives 0.
    /// </summary>
    static double MsPerItem(long ticks, int counted) =>
        counted != 0 ? ticks * 1000d / Stopwatch.Frequency / counted : 0d;

    /// <summary>
    /// Inclusive at both ends with 1e-9 slack, so a shared boundary time falls in both adjoining
    /// segments.
    /// </summary>
    static bool SegmentCovers((ScenePlayer.Segment, int) x, double t) =>
        t >= x.Item1.Start - 1e-09 && t <= x.Item1.End + 1e-09;

    // 法線の表裏に少しずらした点から柱の交差数を数え、大きい方を返す。
    static int MaxCrossings(ColumnGrid cols, Vector3 p, double nx, double ny, double nz, int dir)
    {
        int most = 0;
        // Samples just outside along the normal and 0.1 inside it, keeping the larger absolute
        // crossing count.
        foreach (double e in new double[] { 0.5, -0.1 })
            most = Math.Max(most, Math.Abs(cols.Crossings(p.X + nx * e, p.Y + ny * e, p.Z + nz * e, dir)));
        return most;
    }

    // 近傍頂点 q の面法線を求め、内側と判定されたら距離を負にする。判定が割れた数は dis に数える。
    static void SignNearVertex(int q, List<(int, double)> near, double[] signedD, Vector3[] bv, uint[] idx,
        Dictionary<int, List<int>> incident, ColumnGrid cols, ref int dis)
    {
        int v = near[q].Item1;
        var p = bv[v];
        double nx = 0d, ny = 0d, nz = 0d;
        // Unnormalized cross products weight each incident triangle by area; incident[v] holds
        // offsets into idx.
        foreach (int t in incident[v])
        {
            var a = bv[idx[t]];
            var b = bv[idx[t + 1]];
            var c = bv[idx[t + 2]];
            double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
            double wx = c.X - a.X, wy = c.Y - a.Y, wz = c.Z - a.Z;
            nx += uy * wz - uz * wy;
            ny += uz * wx - ux * wz;
            nz += ux * wy - uy * wx;
        }
        double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // A degenerate or cancelling normal leaves the distance positive.
        if (len < 1e-12)
        {
            signedD[q] = near[q].Item2;
            return;
        }
        nx /= len;
        ny /= len;
        nz /= len;
        int up = MaxCrossings(cols, p, nx, ny, nz, 1);
        int down = MaxCrossings(cols, p, nx, ny, nz, -1);
        // One side at two or more crossings and the other below is tallied atomically, since dis
        // may be shared across threads.
        if (up >= 2 != down >= 2)
            Interlocked.Increment(ref dis);
        // Negative only when both sides see two or more crossings; up 3, down 1 stays positive yet
        // counts in dis.
        signedD[q] = up >= 2 && down >= 2 ? -near[q].Item2 : near[q].Item2;
    }

    /// <summary>
    /// q indexes near and signedD while x.Item1 is the vertex; vertex 17 at 0.5 signed inside
    /// prints "#17 d0.50 s-0.50".
    /// </summary>
    static string NearLabel((int, double) x, int q, double[] signedD) =>
        $"#{x.Item1} d{x.Item2:0.00} s{signedD[q]:0.00}";
}
