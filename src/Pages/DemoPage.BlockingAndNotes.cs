/*
 * Members that the first commit lost. For opening a scene: whether it
 * asks for blocking, clearing and finishing the blocking plan, the chairs of the other actors who
 * sit, reloading the motions after a download and logging the caption languages. For the set:
 * the floor-plan edits laid over the effective set. For songs and tailoring: the singers a song
 * starts with, the recogniser's probe, and the try-on of an asset on a new look. For the checks:
 * where an input file is found, the Japanese marks, the width of a reading line, makeup and wig
 * numbers, the arms probe's hands and winding, the skirt-gap and skin-show notes, the hands over
 * the desk, the save check's record under the user's view, the appearance shots against a
 * reference, and the shell rebuild repeat check.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorroRia.Localization;
using NorroRia.Motion;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>歌い手の枠の初めの人（A〜E）。居なければ同じ番の人に替える（E は決めず同じ番の人）。</summary>
    private static readonly string[] DefaultSingers = ["sample_a1", "sample_a2", "sample_a3", "sample_a4", ""];

    /// <summary>日本語の句読点・かっこ・長音など（かなや漢字が無くても日本語と分かる印）。</summary>
    private static readonly Regex JapaneseMarks = new("[、。「」『』【】・ー〜！？（）：；]", RegexOptions.Compiled);

    /// <summary>平面図で直した分を組の参照の上書きに重ねる（直していなければそのまま）。</summary>
    private StageSet.Ref? WithPlanOverrides(StageSet.Ref? set)
    {
        // Returns the set unchanged when there is no set or the floor-plan edits are missing or
        // empty, so the merge below only runs with at least one edit.
        if (set == null || _planOverrides == null || _planOverrides.Count == 0) return set;
        // The clone lets MergeOverrides write into a separate object and leaves the set's own
        // Overrides as it was; missing or non-object overrides start from an empty object.
        var merged = set.Overrides?.DeepClone() as JsonObject ?? new JsonObject();
        StageSet.MergeOverrides(merged, _planOverrides);
        // The with expression gives a copy carrying the merged overrides, so the caller's set
        // value is not changed.
        return set with { Overrides = merged };
    }

    /// <summary>確かめの入力ファイル：~ は家の置き場、相対の名は撮影の置き場（ShotRoot）から。空はそのまま。</summary>
    private static string ResolveInputPath(string path)
    {
        // Null and empty are handed back as they are, with no ShotRoot added.
        if (string.IsNullOrEmpty(path)) return path;
        // Only "~" alone or "~/" at the start is expanded: "~" becomes the profile folder itself,
        // and "~/in/a.json" becomes the profile folder plus "in/a.json".
        if (path == "~" || path.StartsWith("~/", StringComparison.Ordinal))
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path.Length > 2 ? path[2..] : "");
        // After expansion, a rooted path is returned as is, and a relative one such as "in/a.json"
        // is placed under ShotRoot.
        return Path.IsPathRooted(path) ? path : Path.Combine(ShotRoot, path);
    }

    /// <summary>読み上げの一行の幅（全角は字の大きさ、半角はその 0.55 倍）。</summary>
    private static float MeasureReadingWidth(string text, double size)
    {
        // The width is a plain sum over UTF-16 chars, with no kerning.
        double w = 0;
        // Chars from U+1100 up count at full size, except the halfwidth forms U+FF61 to U+FFDC. At
        // size 20, "aあ" gives 11 + 20 = 31. A surrogate pair is two chars above U+1100, so it adds
        // twice the size.
        foreach (char c in text)
            w += c >= '\u1100' && !(c >= '\uff61' && c <= '\uffdc') ? size : size * 0.55;
        return (float)w;
    }

    /// <summary>ATOI_SWITCH_MAKEUPS の一つ（1 から数える）。読めなければ 0。</summary>
    private static int ParseMakeupIndex(string s) => int.TryParse(s.Trim(), out var n) ? n : 0;

    /// <summary>ATOI_SWITCH_WIGS の一つ（1 から数える）。読めなければ 0。</summary>
    private static int ParseWigIndex(string s) => int.TryParse(s.Trim(), out var n) ? n : 0;

    /// <summary>場面が段取り（座る・立つ・速さ・扉・行き先など）を使うか。1 人目の moves と置き場で決める。
    /// 物（prop）や自分から測る点（self_m）を見る視線も、段取りが場所へ直すので使う。</summary>
    internal static bool WantsBlocking(string sceneJson)
    {
        // Comments and trailing commas are accepted, and only the first entry of "actors" is read.
        // A missing array or a first entry that is not an object gives null here.
        var actor = (JsonNode.Parse(sceneJson, null, new System.Text.Json.JsonDocumentOptions
            { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true })?["actors"] as JsonArray)?.FirstOrDefault() as JsonObject;
        // A scene with no first actor object never asks for blocking.
        if (actor == null) return false;
        // One move object holding any of these keys is enough; the move's values are not checked.
        if (actor["moves"] is JsonArray moves && moves.Any(m => m is JsonObject o
                && (o.ContainsKey("sit") || o.ContainsKey("stand") || o.ContainsKey("speed") || o.ContainsKey("face_deg")
                    || o.ContainsKey("door") || o.ContainsKey("to") || o.ContainsKey("upright"))))
            return true;
        // A gaze target naming a prop or a self_m point also counts.
        if (actor["gaze"] is JsonArray gaze && gaze.Any(g => g?["target"] is JsonObject t && (t.ContainsKey("prop") || t.ContainsKey("self_m"))))
            return true;
        // With neither of the above, a place object with "outside" or "stand" decides the result.
        return actor["place"] is JsonObject p && (p.ContainsKey("outside") || p.ContainsKey("stand"));
    }

    /// <summary>前の場面の段取り（道のり・物の形・箱・椅子の段）を消す。</summary>
    private void ResetBlocking()
    {
        // All four pieces of the earlier plan are dropped, so a scene without blocking keeps
        // nothing from the last one.
        _blocking = null;
        _blockingShapes = new();
        _blkBoxes = null;
        _blockingChairSize.Clear();
    }

    /// <summary>段取りを解いた場面なら、体と物を測り、布の相手の箱を作る。</summary>
    private void FinishBlocking()
    {
        // Does nothing when no plan was built. Otherwise measuring runs before the boxes are
        // built.
        if (_blocking is not { } tl) return;
        MeasureBlocking(tl);
        BuildBlockingBoxes();
    }

    /// <summary>2 人目からの座る役者ごとに、椅子と段を決める（決まらなければ知らせを足す）。</summary>
    private void BeginCrowdSits(ScenePlayer.Scene scene, List<string> notes)
    {
        // The first actor is skipped, so only the second and later actors who have a Sit entry get
        // a chair here.
        var sitters = scene.Actors.Skip(1).Where(a => a.Sit != null).ToList();
        if (sitters.Count == 0) return;
        // The set is resolved once and shared by every sitter; the null-forgiving set! assumes it
        // resolved.
        var (set, _) = _setCatalog.Resolve(EffectiveSetRef(scene));
        foreach (var a in sitters)
        {
            var (plan, miss) = SitPlan.Resolve(a.Sit!, set!, _propCatalog, a.Appearance.Body);
            // A sitter with no chair gets a note and a log line, and the loop moves on to the next
            // one. Any plan stored earlier under that id is left in place.
            if (plan == null) { notes.Add(Str.Sit_NoChair(miss!)); Log($"[Sit] 注: {a.Id}：{miss}"); continue; }
            // The indexer overwrites an earlier plan for the same actor id.
            _crowdSitPlans[a.Id] = plan;
            Log($"[Sit] {a.Id}（{a.Appearance.Body}）が {a.Sit} に座る：椅子 {plan.Item.Id}・段 {plan.Placement.Size}");
        }
    }

    /// <summary>歌詞の言語の認識の部品を調べる（英語なら足す）。使えなければ missing に理由。</summary>
    private static async Task<(string Probe, string? Missing)> ProbeSpeechAsync(NorroRia.Audio.LyricLanguage lang)
    {
        // EnsureComponent runs on a pool thread through Task.Run, and Log is passed in for its
        // messages.
        string probe = await Task.Run(() => NorroRia.Audio.SpeechLines.EnsureComponent(lang, Log));
        // Missing is derived from the probe text alone, through Unavailable.
        return (probe, NorroRia.Audio.SpeechLines.Unavailable(probe));
    }

    /// <summary>前腕の部分木のうち手の骨（前腕そのものとねじれの骨を除いた、手首から先）。</summary>
    private static HashSet<int> HandBoneSet(NorroRia.Pattern.BodySeedSkin.Result skin, HashSet<int> lowerArm) =>
        lowerArm.Where(b => !skin.Bones[b].Name.StartsWith("Lower_arm", StringComparison.Ordinal)).ToHashSet();

    /// <summary>一番重い骨が手の骨である頂点の、姿勢を当てた位置の平均（無ければ原点）。</summary>
    private static System.Numerics.Vector3 HandCenter(HashSet<int> hand, int nv, int[] dom, System.Numerics.Vector3[] pts)
    {
        var sum = System.Numerics.Vector3.Zero;
        int n = 0;
        // The loop stops at the shorter of nv and pts, so dom must have at least that many
        // entries.
        for (int v = 0; v < nv && v < pts.Length; v++)
            if (hand.Contains(dom[v])) { sum += pts[v]; n++; }
        // Vertices are averaged only when their dominant bone is a hand bone. For hand points
        // (0,0,0) and (2,0,0) the result is (1,0,0); with none it is the origin.
        return n == 0 ? System.Numerics.Vector3.Zero : sum / n;
    }

    /// <summary>
    /// 点が上腕の三角形（三つの頂点の一番重い骨がみな上腕）にどれだけ包まれているか：巻き数
    /// （外なら 0、閉じた腕の中なら 1）。
    /// </summary>
    private static double DistanceToArm(System.Numerics.Vector3 p, HashSet<int> arm, int[] dom, uint[] idx, System.Numerics.Vector3[] pts)
    {
        var tris = new List<int>();
        // The i + 2 test ignores a trailing incomplete triangle. Each i kept is a triangle's first
        // index in idx.
        for (int i = 0; i + 2 < idx.Length; i += 3)
            if (arm.Contains(dom[(int)idx[i]]) && arm.Contains(dom[(int)idx[i + 1]]) && arm.Contains(dom[(int)idx[i + 2]]))
                tris.Add(i);
        // The result is Winding's value over the kept triangles, not a distance.
        return Winding(pts, idx, tris.ToArray(), p);
    }

    /// <summary>スカートの隙間の一行：体の三角形・画素数・布・布の頂点・一番狭い隙間（cm）。</summary>
    private static string DroppedNote((int Tri, int Hit, string Garment, string Vertex, float Worst) w) =>
        string.Create(Inv, $"t{w.Tri}:{w.Hit}px {w.Garment} {w.Vertex} {w.Worst:0.0}cm");

    /// <summary>肌の露出の一行：体の三角形・画素数・布・布までの一番遠い隔たり（cm）。</summary>
    private static string ShownNote((int Tri, int Px, string Garment, float Near) w) =>
        string.Create(Inv, $"t{w.Tri}:{w.Px}px {w.Garment} {w.Near:0.0}cm");

    /// <summary>落とした素材が増えていれば（AssetDownloads の世代が進んでいれば）動きの一覧を読み直す。</summary>
    private async Task ReloadDownloadsIfChangedAsync()
    {
        // An unchanged generation means nothing new was downloaded, so the motion list is not
        // reloaded.
        if (_dlGen == NorroRia.Storage.AssetDownloads.Generation) return;
        // The generation is stored before the await, so a second call made during the load returns
        // at once.
        _dlGen = NorroRia.Storage.AssetDownloads.Generation;
        _motions = await MotionLibrary.LoadAllAsync();
        Log($"[Demo] 落とした素材が変わったので動きの一覧を読み直した：{_motions.Count} 本");
    }

    /// <summary>開いた場面の字幕と文字の言語を数えて残す（訳した文の数も）。</summary>
    private void LogOpenedCaptionLanguage(string sceneId, ScenePlayer player)
    {
        var texts = ScenePlayer.CaptionTexts(player.Source, Str.IsEnglish);
        // Nothing is logged for a scene that has no captions or text.
        if (texts.Count == 0) return;
        // The counts are grouped per language, for example "ja 5・en 2", followed by the number of
        // translated lines.
        Log($"[CaptionLang] 開いた場面「{sceneId}」（画面 {(Str.IsEnglish ? "en" : "ja")}）：字幕と文字 {texts.Count}（"
            + string.Join("・", texts.GroupBy(t => t.Lang).Select(g => $"{g.Key} {g.Count()}"))
            + $"）・訳した文 {texts.Count(t => t.Translated)}");
    }

    /// <summary>
    /// 目録の品（「種類/名」）を見た目に当てる：服の組は garments、髪は wig、メイクは makeup、
    /// 小物は items に足す。当てたら何を当てたか、目録に無いか当てられない種類なら null。
    /// </summary>
    private static string? ApplyTryOn(JsonObject look, string key)
    {
        // The built-in catalog comes before the user's own, so on a shared key the built-in entry
        // wins.
        var asset = NorroRia.Studio.AssetCatalog.All.Concat(NorroRia.Studio.AssetCatalog.Mine).FirstOrDefault(a => a.Key == key);
        if (asset == null) return null;
        switch (asset.Kind)
        {
            case "outfit":
                // An outfit id such as "a+b" replaces garments with ["a","b"], and empty parts
                // from doubled '+' are dropped.
                look["garments"] = new JsonArray(asset.Id.Split('+', StringSplitOptions.RemoveEmptyEntries).Select(g => (JsonNode)g).ToArray());
                break;
            case "hair":
                look["wig"] = asset.Id;
                break;
            case "makeup":
                look["makeup"] = asset.Id;
                break;
            case "item":
                // A missing or non-array items value is replaced with a new array, and the
                // assignment yields that array.
                var items = look["items"] as JsonArray ?? (JsonArray)(look["items"] = new JsonArray())!;
                // A string entry is compared directly and an object entry by its id, so an item
                // already present is not added twice.
                if (!items.Any(n => (n is JsonValue v ? v.GetValue<string>() : (string?)n?["id"]) == asset.Id)) items.Add(asset.Id);
                break;
            default:
                // Unknown kinds leave the look untouched.
                return null;
        }
        return asset.Kind + " " + asset.Id;
    }

    /// <summary>
    /// 場面の状態の記録を作り、利用者の選んだ見る場所（無ければ場面のカメラ）へ戻して、その向きを
    /// camera_t0 に書く。
    /// </summary>
    async Task<JsonObject> ShootingSnapshotWithUiViewAsync(string? uiView)
    {
        // The snapshot is taken before the camera moves, so only camera_t0 reflects the placed
        // view.
        var o = await ShootingSnapshotAsync();
        PlaceUiOrSceneCamera(uiView);
        var pose = CurrentPose();
        // Six numbers are written: the position first, then the look point.
        o["camera_t0"] = new JsonArray { pose.Position.X, pose.Position.Y, pose.Position.Z, pose.Look.X, pose.Look.Y, pose.Look.Z };
        return o;
    }

    /// <summary>切り替えの前の画を dir/reference.png に残し、その道を返す（撮れなければ null）。</summary>
    private string? CaptureAppearanceReference(string dir)
    {
        var path = Path.Combine(dir, "reference.png");
        // The proof is copied over any earlier reference.png.
        if (RbfxMauiHost.Native.RbfxBridge.SaveVisualProof() == RbfxMauiHost.Native.RbfxApiResult.Ok && File.Exists(VisualProofPath))
        {
            File.Copy(VisualProofPath, path, true);
            return path;
        }
        Log("[Appear] 基準の画を撮れない");
        return null;
    }

    /// <summary>時刻 t の画を dir/name.png に残し、基準の画との差（0〜1）を記録する。</summary>
    private async Task SaveAppearanceShotAsync(string dir, double t, string? reference, string name)
    {
        // The clock is set directly and not through the slider handler, so the running flag, audio
        // and presenter are left as they are. The 300 ms wait comes between the move and the
        // capture.
        _clock = t;
        await Task.Delay(300);
        var shot = Path.Combine(dir, name + ".png");
        if (RbfxMauiHost.Native.RbfxBridge.SaveVisualProof() != RbfxMauiHost.Native.RbfxApiResult.Ok || !File.Exists(VisualProofPath))
        {
            Log("[Appear] NG 画を撮れない：" + name);
            return;
        }
        File.Copy(VisualProofPath, shot, true);
        // The difference is shown only when the reference file exists. P1 shows one decimal of the
        // percent, so 0.0234 prints as 2.3 with a percent sign.
        Log(reference != null && File.Exists(reference)
            ? string.Create(Inv, $"[Appear] 画 {name}：基準との差 {HDiff(reference, shot):P1}")
            : "[Appear] 画 " + name);
    }

    /// <summary>座った体の左右の手の一番低い所と、組の机（top の目印のある最初の物）の天板との差を記録する。</summary>
    private void LogSitHandOnDesk(NorroRia.Pattern.BodySeedSkin.Result skin, System.Numerics.Vector3[] posed, float soleSit)
    {
        var (set, _) = _setCatalog.Resolve(EffectiveSetRef(_player!.Source));
        // The desk is the first resolved prop with a "top" anchor. When there is no set or no such
        // prop, nothing is logged.
        var desk = set == null ? null : _propCatalog.Resolve(set).Item1.FirstOrDefault(p => p.Item.Anchors.ContainsKey("top"));
        if (desk == null) return;
        // 天板の高さを体の座標（足裏を座ったときの高さに置いた cm）へ
        float top = NorroRia.Rbfx.StageSetBuilder.AnchorWorldM(desk.Placement, desk.Item, desk.Item.Anchors["top"]).Y * Cm + soleSit;
        var parts = new List<string>();
        foreach (var side in new[] { "L", "R" })
        {
            var hand = HandBoneSet(skin, skin.Subtree("Lower_arm_" + side));
            // float.MaxValue marks a side where no vertex is dominated by a hand bone.
            float low = float.MaxValue;
            for (int v = 0; v < posed.Length && v < skin.VertexCount; v++)
            {
                int best = -1; float bestWeight = 0f;
                for (int k = 0; k < 4; k++)
                    if (skin.BoneWeights[v * 4 + k] > bestWeight) { bestWeight = skin.BoneWeights[v * 4 + k]; best = skin.BoneIndices[v * 4 + k]; }
                if (hand.Contains(best)) low = Math.Min(low, posed[v].Y);
            }
            // The sign shows the side of the top. A lowest point of 71.2 against a top of 72.0
            // prints -0.8cm, meaning below it.
            parts.Add(low == float.MaxValue ? $"{side} 手が無い" : string.Create(Inv, $"{side} 手の下 {low - top:+0.0;-0.0}cm"));
        }
        Log(string.Create(Inv, $"[Sit] 手と天板（{desk.Item.Id}・天板 {top:0.0}cm）：") + string.Join("・", parts));
    }

    /// <summary>殻を RigidRepeat 回作り直し、値（ShellBits）が元の回と変わった回数を where の名で返す。</summary>
    private static string RepeatCheckOn(Func<NorroRia.Appearance.BodyShellBuilder.Shell[]> build,
        NorroRia.Appearance.BodyShellBuilder.Shell[] first, long[] expected, string where)
    {
        int changed = 0;
        string? firstAt = null;
        // Each rebuild is compared with expected, while first is used only for the hash in the
        // summary.
        for (int n = 0; n < RigidRepeat; n++)
        {
            var bits = ShellBits(build());
            // A change in length is reported as the two counts. Otherwise the first differing
            // index is reported, with -1 from FirstOrDefault meaning no difference.
            string? at = bits.Length != expected.Length
                ? $"値の数 {expected.Length}/{bits.Length}"
                : Enumerable.Range(0, bits.Length).FirstOrDefault(i => bits[i] != expected[i], -1) is var i && i >= 0 ? $"値 {i}" : null;
            // Only the first difference is kept. With RigidRepeat at 5 and two changed rebuilds,
            // the line reads 2/5 with that first difference in brackets.
            if (at != null) { changed++; firstAt ??= at; }
        }
        return $"{where} {changed}/{RigidRepeat} 回違う{(firstAt == null ? "" : "（最初 " + firstAt + "）")}・元の回 {ShellHash(first)}";
    }
}
