/*
 * Small helpers the second half's checks share: averages of timing samples, the floor plan
 * check's log and verdict lines, JSON arrays for learn-list looks, canonical text for comparing
 * scripts and scenes, short snippets for log lines, joining a portal URL with a file name, optional
 * door timing fields and the blocking check's shots.
 */
using System.Text.Json;
using NorroRia.Localization;
using System.Text.Json.Nodes;
using NorroRia.Motion;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>平均（ms）。空なら 0。</summary>
    private static double MeanMs(IEnumerable<double> v)
    {
        // Sums and counts in one pass, so a lazily built sequence is enumerated only once; an
        // empty sequence gives 0 instead of the NaN that 0/0 would give.
        double sum = 0;
        int n = 0;
        foreach (var x in v) { sum += x; n++; }
        return n == 0 ? 0 : sum / n;
    }

    /// <summary>秒を ms に。</summary>
    private static double SecondsToMs(double seconds) => seconds * 1000d;

    // ---- 平面図の確かめ（F12〜F16）----
    private int _pcOk;
    /// <summary>
    /// _pcOk and _pcNg are running totals for the plan checks; nothing here resets them, so each
    /// verdict line shows the totals so far.
    /// </summary>
    private int _pcNg;

    /// <summary>
    /// Every plan-check line carries the [PlanCheck] prefix so those lines can be picked out of the
    /// shared log.
    /// </summary>
    private void PcLog(string line) => Log("[PlanCheck] " + line);

    private void PcJudge(bool ok, string what)
    {
        // The counter is bumped before logging, so the first failing check prints "NG …（OK 0・NG
        // 1）".
        if (ok) _pcOk++; else _pcNg++;
        PcLog($"{(ok ? "OK" : "NG")} {what}（OK {_pcOk}・NG {_pcNg}）");
    }

    /// <summary>平面図の壁の口と 3D に付いた物が同じ壁・同じ幅か（1 mm まで）。</summary>
    private (bool Ok, string Desc) PcWallMatch(string key)
    {
        // A missing plan (_plan null) or a missing prop leaves p null, which the pattern test
        // below reports as no wall opening.
        var p = _plan?.Props.FirstOrDefault(p => p.Key == key);
        var m = _scene.StageSet?.Mounts.GetValueOrDefault(key);
        // The opening test comes first, so a key missing from both the plan and the 3D scene is
        // reported as missing from the plan.
        if (p?.Opening is not { } o) return (false, $"{key}：平面図に壁の口が無い");
        if (m is null) return (false, $"{key}：3D に付いていない");
        // The plan's hole ends are read back along the 3D mount's own wall axis.
        float a = System.Numerics.Vector2.Dot(o.HoleA, m.AlongAxis), b = System.Numerics.Vector2.Dot(o.HoleB, m.AlongAxis);
        // Projecting both ends onto the axis can give them in either order; min and max put them
        // in the same order as AlongMin and AlongMax before comparing.
        float lo = MathF.Min(a, b), hi = MathF.Max(a, b);
        // The wall ids must be equal and each end must match within 0.001 m; plan 1.2000–2.4000
        // against 3D 1.2004–2.4000 passes, while 1.2015 fails.
        bool ok = o.Wall == m.Hole.Wall && MathF.Abs(lo - m.Hole.AlongMin) < 0.001f && MathF.Abs(hi - m.Hole.AlongMax) < 0.001f;
        // The description is built whether or not the match holds, with three decimals in
        // invariant culture, so OK and NG lines read the same way.
        return (ok, string.Format(Inv, "{0}：平面図 {1} {2:0.000}〜{3:0.000}m・3D {4} {5:0.000}〜{6:0.000}m",
            key, o.Wall, lo, hi, m.Hole.Wall, m.Hole.AlongMin, m.Hole.AlongMax));
    }

    /// <summary>扉の蝶番が部屋から見て左か右か（軸の位置から求める）。</summary>
    private static string PcHingeSide(WallMount.Mounted m)
    {
        // The same side vector WallMount.Resolve uses to put the hinge on the requested side.
        var outward = -m.Inward;
        // side is the outward vector turned 90° counter-clockwise: for Inward (0,1), outward is
        // (0,-1) and side is (1,0).
        var side = new System.Numerics.Vector2(-outward.Y, outward.X);
        // A pivot on the negative side of that vector gives "right"; a door with no Pivot falls
        // through to "left".
        return m.Pivot is { } piv && System.Numerics.Vector2.Dot(piv - m.Center, side) < 0 ? "right" : "left";
    }

    // ---- 見本の外見の JSON ----
    private static JsonArray JsonStrings(IEnumerable<string> ids) =>
        new(ids.Select(id => (JsonNode?)JsonValue.Create(id)).ToArray());

    /// <summary>
    /// Garment ids become keys; a repeated garment keeps the last hex value because the indexer
    /// overwrites.
    /// </summary>
    private static JsonObject JsonColors(IEnumerable<(string Garment, string Hex)> colors)
    {
        var o = new JsonObject();
        foreach (var (garment, hex) in colors) o[garment] = hex;
        return o;
    }

    /// <summary>
    /// 比べるための形：JSON は字の並びを揃えて書き、文は改行を揃えて前後の空白を落とす。
    /// </summary>
    private static string Canon(object? value) => value switch
    {
        null => "",
        string s => s.Replace("\r\n", "\n").Trim(),
        JsonNode n => n.ToJsonString(new JsonSerializerOptions { WriteIndented = false }),
        _ => JsonSerializer.Serialize(value),
    };

    /// <summary>ログに出す文を 24 字までに詰める。</summary>
    private static string Snip(string? text)
    {
        // Newlines are flattened before cutting so the entry stays on one log line; a 30-character
        // text keeps its first 24 characters plus "…".
        string t = (text ?? "").Replace('\n', ' ');
        return t.Length <= 24 ? t : t[..24] + "…";
    }

    /// <summary>置き場の URL にファイル名をつなぐ（間の / は一つ）。</summary>
    private static Uri UrlJoin(Uri portal, string file) =>
        new(portal.AbsoluteUri.TrimEnd('/') + "/" + file.TrimStart('/'));

    /// <summary>字幕の印に付いた効果の一つを「種類:値」の字にする。</summary>
    private static string CaptionEffectText(JsonNode? e)
    {
        // Anything that is not a JSON object, including null, gives an empty string.
        if (e is not JsonObject o) return "";
        // The first property whose key is not "at" is the effect; a default pair with a null key
        // means there is none, as when only "at" is present.
        var kv = o.FirstOrDefault(p => p.Key != "at");
        // Plain values print as their text and other nodes as JSON, so {"at":1,"shake":3} gives
        // "shake:3".
        return kv.Key == null ? "" : kv.Key + ":" + (kv.Value is JsonValue v ? v.ToString() : kv.Value?.ToJsonString());
    }

    /// <summary>二つの文の最初に違う所の前後だけを「…a…／…b…」の形で出す。</summary>
    private static string Shorten(string a, string b)
    {
        // i stops at the first differing index, or at the shorter length when one text is a prefix
        // of the other.
        int i = 0;
        while (i < a.Length && i < b.Length && a[i] == b[i]) i++;
        // The window starts up to 20 characters before the difference and covers at most 60
        // characters of each text.
        int from = Math.Max(0, i - 20);
        // The Min and Max guards keep Substring in range when a text is shorter than from; "…"
        // marks each cut end. For "abc" and "abd", i is 2, from is 0, and the result is "2
        // 字目から：abc／abd".
        string Cut(string s) => (from > 0 ? "…" : "") + s.Substring(Math.Min(from, s.Length), Math.Min(60, Math.Max(0, s.Length - from)))
            + (s.Length > from + 60 ? "…" : "");
        return $"{i} 字目から：{Cut(a)}／{Cut(b)}";
    }

    /// <summary>いま場面に組んである演者の顔 id（無ければ空）。</summary>
    private string CurrentActorFaceId() => _faceId ?? "";

    /// <summary>扉の振りの時刻の欄：数なら秒、無いか数でなければ null。</summary>
    private static double? OptionalSeconds(string key, JsonNode? block) =>
        block?[key] is JsonValue v && v.TryGetValue<double>(out var s) ? s : null;

    /// <summary>
    /// 段取りの確かめの一枚：room は部屋を斜め上から、top は真上から、body は正面の全身、door は扉の側から。
    /// </summary>
    private Task BlockingShotAsync(string dir, string label, string view) => view switch
    {
        "top" => SaveShotAsync(dir, label, "full_body", 0f, 80f),
        "body" => SaveShotAsync(dir, label, "full_body", 0f, 0f),
        "door" => SaveShotAsync(dir, label, "full_body", 90f, 10f),
        _ => SaveShotAsync(dir, label, "full_body", 0f, 25f),
    };

    /// <summary>平面図の確かめの 3D の一枚（部屋を斜め上から）。</summary>
    private Task PcShot(string dir, string label) => BlockingShotAsync(dir, label, "room");

    /// <summary>
    /// 立ち位置を 0 から max まで 60 刻みで進め、CheckPlace が初めて断った一つ手前の値とその理由を返す。
    /// 最後まで断られなければ max と「端まで」。
    /// </summary>
    private (float Limit, string Why) SweepLimit(Func<float, NorroRia.Motion.ScenePlayer.Place> at, float max)
    {
        // The range is split into 60 equal steps; with max 6, each step is 0.1.
        float step = max / 60f;
        // ok holds the last accepted value; position 0 itself is never passed to CheckPlace, so a
        // refusal at the first step returns 0.
        float ok = 0f;
        for (int i = 1; i <= 60; i++)
        {
            float v = step * i;
            var r = CheckPlace(at(v));
            // With max 6, if 0.1 and 0.2 pass and 0.3 is refused, the result is (0.2, the reason
            // given for 0.3).
            if (!r.Ok) return (ok, r.Reason);
            ok = v;
        }
        // Here ok equals step × 60, which is max up to float rounding.
        return (ok, "端まで");
    }

    /// <summary>UI の歩きのログ：3D の面の大きさと窓の中の位置。</summary>
    private string Dbg3D() => $"{Demo3DSurface.Width:0}×{Demo3DSurface.Height:0}（{BoundsInWindow(Demo3DSurface)}）";

    private string Surface3DInWindowText() => $"・3D の窓の中 {BoundsInWindow(Demo3DSurface)}";

    /// <summary>UI の歩きのログ：部品が見えるか、大きさと窓の中の位置。</summary>
    private string V(VisualElement v) => v.IsVisible ? $"{v.Width:0}×{v.Height:0}（{BoundsInWindow(v)}）" : "隠れ";

    /// <summary>数の列の指紋：長さと中身の SHA-256 の頭 8 字（同じ焼きかを見比べる）。</summary>
    private static string Fp(float[] values)
    {
        // The raw in-memory bytes of the floats are hashed, so values that compare equal but
        // differ in bits, such as 0 and -0, give different fingerprints.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(values.AsSpan()));
        // Only the first 4 hash bytes are kept, written as 8 lowercase hex digits after the length
        // and a colon.
        return $"{values.Length}:{Convert.ToHexString(hash, 0, 4).ToLowerInvariant()}";
    }

    /// <summary>ノードの名前（読めなければ ?）。</summary>
    private static string NodeNameOf(ulong node) =>
        RbfxMauiHost.Native.RbfxBridge.NodeGetName(node, out string name) == RbfxMauiHost.Native.RbfxApiResult.Ok ? name : "?";

    /// <summary>手の法線を作るための骨の世界での位置（骨が無いか読めなければ null）。</summary>
    private static System.Numerics.Vector3? WristNormal(string bone, NorroRia.Rbfx.SceneAssembler? scene) =>
        scene != null && scene.BoneNodes.TryGetValue(bone, out ulong node)
            && RbfxMauiHost.Native.RbfxBridge.NodeGetWorldPosition(node, out var p) == RbfxMauiHost.Native.RbfxApiResult.Ok
            ? new System.Numerics.Vector3(p.X, p.Y, p.Z)
            : null;

    /// <summary>
    /// 字幕と画面の文が画面の言葉で書いてあるか：英語の画面でかなか漢字を含む文、日本語の画面で
    /// かなも漢字も無い英字の文を違うと数える。一つでも違えば Bad。
    /// </summary>
    private static (bool Bad, string Msg) JudgeCaptionLanguage(string label, List<(string Lang, string Text, string Lift, bool Metal)> texts)
    {
        bool english = Str.IsEnglish;
        // Only ASCII letters count as Latin; accented or full-width letters do not.
        static bool HasLatin(string t) => t.Any(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z');
        // In the English UI, any text containing Japanese is wrong. In the Japanese UI, a text is
        // wrong only if it has no Japanese and at least one Latin letter, so digits or punctuation
        // alone pass.
        var wrong = texts.Where(x => english ? HasJapanese(x.Text) : !HasJapanese(x.Text) && HasLatin(x.Text)).ToList();
        // Only the first wrong text is quoted, snipped to 24 characters, along with its language
        // and lift values.
        string msg = wrong.Count == 0
            ? $"[CaptionLang] OK {label}：{texts.Count} 文"
            : $"[CaptionLang] NG {label}：{texts.Count} 文のうち言葉が違う {wrong.Count}（例「{Snip(wrong[0].Text)}」{wrong[0].Lang}・{wrong[0].Lift}）";
        return (wrong.Count > 0, msg);
    }

    /// <summary>断りの字が画面の言葉で書いてあるか（空なら違う）。</summary>
    private static bool LooksLikeProblem(string? text) =>
        !string.IsNullOrWhiteSpace(text) && (Str.IsEnglish ? !HasJapanese(text) : HasJapanese(text));

    /// <summary>
    /// 端の確かめで一枚撮った後、ATOI_EDGE_HOLD_S（秒）があればその間止めて画面を見られるようにする。
    /// </summary>
    private async Task HoldForDebugAsync(string file)
    {
        // An unset or unparsable variable, or a value of zero or less, skips the hold; parsing
        // uses invariant culture, so "2.5" waits two and a half seconds.
        if (!double.TryParse(Environment.GetEnvironmentVariable("ATOI_EDGE_HOLD_S"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var seconds) || seconds <= 0) return;
        Log($"[Edge] {file}：{seconds:0.#} 秒止める");
        // Only this task waits; the delay does not block the calling thread.
        await Task.Delay(TimeSpan.FromSeconds(seconds));
    }

    /// <summary>受け取った発表の置き場にあるファイルと入れ物の数（無ければ 0）。</summary>
    private static int PresStorageCount() =>
        Directory.Exists(NorroRia.Presentation.PresPack.ReceivedDir)
            ? Directory.EnumerateFileSystemEntries(NorroRia.Presentation.PresPack.ReceivedDir, "*", SearchOption.AllDirectories).Count()
            : 0;

    /// <summary>置きかけ（_staging・_partial）に何も残っていないか。</summary>
    private static bool PresStorageConsistent()
    {
        // A folder that does not exist counts as empty, as does one with no entries at its top
        // level.
        static bool Empty(string dir) => !Directory.Exists(dir) || !Directory.EnumerateFileSystemEntries(dir).Any();
        return Empty(NorroRia.Presentation.PresPack.StagingDir) && Empty(NorroRia.Presentation.PresPack.PartialDir);
    }

    /// <summary>
    /// 開いている場面の見本：録音 1 本目の台本の文と目印、字幕の文、字幕の出し方、空欄の値、長さ。
    /// 保存や開き直しの前後で比べる。
    /// </summary>
    private SceneSnapshot SnapshotScene()
    {
        // With no open scene JSON, or JSON whose root is not an object, doc is null and every part
        // below comes out empty.
        var doc = _openSceneJson is { } json ? JsonNode.Parse(json) as JsonObject : null;
        var audio0 = (doc?["audio"] as JsonArray)?.FirstOrDefault() as JsonObject;
        // Script entries may be objects with a text field or bare values; both become strings, and
        // a missing text becomes an empty string.
        var script = (audio0?["script"] as JsonArray ?? new JsonArray())
            .Select(l => l is JsonObject o ? o["text"]?.ToString() ?? "" : l?.ToString() ?? "").ToList();
        // Ordinal sorted dictionaries make the snapshot independent of key order in the file, so
        // DiffSnapshots can compare the entries as sequences.
        var markers = new SortedDictionary<string, double>(StringComparer.Ordinal);
        if (audio0?["markers"] is JsonObject mo)
            foreach (var (k, v) in mo)
                if (v is JsonValue mv && mv.TryGetValue<double>(out var at)) markers[k] = at;
        var fields = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (doc?["template"]?["fields"] is JsonObject fo)
            foreach (var (k, v) in fo) fields[k] = v?.ToString() ?? "";
        // Captions come from the loaded player rather than from the JSON; with no player the list
        // is empty.
        var captions = _player?.Captions.Select(c => c.Text).ToList() ?? new List<string>();
        // The length is rounded to 3 decimals, in line with the 0.001 tolerance in DiffSnapshots;
        // no player gives 0.
        return new SceneSnapshot(script, markers, captions, CaptionStyleNow, fields, Math.Round(_player?.LengthSeconds ?? 0, 3));
    }

    /// <summary>二つの見本で違う欄の名前（同じなら空）。</summary>
    private static List<string> DiffSnapshots(SceneSnapshot a, SceneSnapshot b)
    {
        var left = new List<string>();
        // Each differing part adds its name; the caption style and length entries also show the
        // old and new values.
        if (!a.Script.SequenceEqual(b.Script)) left.Add("台本");
        // Marker times are compared exactly, key by key in sorted order.
        if (!a.Markers.SequenceEqual(b.Markers)) left.Add("目印");
        if (!a.Captions.SequenceEqual(b.Captions)) left.Add("字幕");
        if (a.CaptionStyle != b.CaptionStyle) left.Add($"字幕の出し方 {a.CaptionStyle}→{b.CaptionStyle}");
        if (!a.Fields.SequenceEqual(b.Fields)) left.Add("空欄の値");
        // Lengths that differ by no more than 0.001 s count as equal.
        if (Math.Abs(a.Length - b.Length) > 0.001) left.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"長さ {a.Length:0.000}→{b.Length:0.000}"));
        return left;
    }

    /// <summary>小物の板がある小物か（眼鏡・まつ毛・帽子）。</summary>
    private static bool HasItemPanel(string id) =>
        id == GlassesItemId || id == LashesItemId || Array.IndexOf(HatIds, id) >= 0;

    /// <summary>
    /// 小物の板を操作の領域に出す：見出しと閉じるボタンの下に板の中身。replace なら開いている板を閉じてから出し、
    /// そうでなければ同じ小物の板が開いているときはそのままにする。
    /// </summary>
    private Task ShowItemPanelAsync(string id, string label, View panel, bool replace)
    {
        // Without replace, a panel already open for the same item stays as it is and nothing is
        // rebuilt.
        if (!replace && _itemPanel != null && _itemPanelFor == id) return Task.CompletedTask;
        // Any current panel goes through CloseItemPanelNow before the new one is built, including
        // when replace reopens the same item.
        CloseItemPanelNow();
        var close = new Button { Text = "×", FontSize = 14, Padding = new Thickness(8, 2), AutomationId = "item_panel_close" };
        close.Clicked += (_, _) => CloseItemPanelNow();
        // The star column takes the remaining width, which pushes the close button to the right
        // edge.
        var head = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        head.Add(new Label { Text = label, FontSize = 14, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center }, 0, 0);
        head.Add(close, 1, 0);
        var content = new VerticalStackLayout { Spacing = 6, Children = { head, panel } };
        // 眼鏡・まつ毛・帽子の板には、付けている物を外すボタン
        if (HasItemPanel(id))
        {
            var remove = new Button { Text = Str.Item_Remove, AutomationId = "item_panel_remove" };
            // The removal task is discarded, so the click handler returns at once and any failure
            // is not awaited here.
            remove.Clicked += (_, _) => _ = TailorRemoveItemAsync(id);
            content.Children.Add(remove);
        }
        var border = new Border
        {
            Padding = new Thickness(10),
            AutomationId = "item_panel_" + id,
            Content = content,
        };
        // _itemPanel and _itemPanelFor are the values that the guard at the top checks on the next
        // call.
        _itemPanel = border;
        _itemPanelFor = id;
        OpArea.Children.Add(border);
        // The work is synchronous; the Task return only serves callers that await it.
        return Task.CompletedTask;
    }

    /// <summary>一覧から一つ選ぶ（やめたら null）。</summary>
    private async Task<string?> PickFromListAsync(string title, string[] items)
    {
        var pick = await NorroRia.Ui.Dialogs.ActionSheetAsync(this, title, Str.Common_Cancel, null, items);
        // A choice equal to the cancel text is treated like dismissal and also gives null.
        return pick == null || pick == Str.Common_Cancel ? null : pick;
    }

    /// <summary>群衆の人たちの場面を手放して空にする（3D を作り直すときなど）。</summary>
    private void AbandonCrowd(string why)
    {
        // Returns early when the crowd is empty, so no log line is written.
        if (_crowd.Count == 0) return;
        // Each member's scene is abandoned before the list is cleared; the count is logged before
        // Clear, so it still shows the number released.
        foreach (var x in _crowd) x.Scene.Abandon();
        Log($"[Crowd] {why}：{_crowd.Count} 人を手放した");
        _crowd.Clear();
    }

    /// <summary>
    /// 3D が作り直されたので、前の器の持ち物（群衆）を手放し、前の器の場面は描かない印を立てる。
    /// 新しい場面を組むと印は下りる。
    /// </summary>
    private void ForgetOldEngineHolders()
    {
        _oldEngineScene = true;
        // Unlike AbandonCrowd, entries are dropped without calling Abandon on their scenes; the
        // flag set above marks the previous scenes as not to be drawn.
        _crowd.Clear();
        Log($"[Reinit] 前の 3D の持ち物を手放した（初期化 {RbfxInitCount} 回目）");
    }

    /// <summary>
    /// 今の画を撮って裏面の色（マゼンタ）の画素を数える。keep なら画を path に残す。撮れなければ null。
    /// </summary>
    private Task<int?> ProofVisibleAsync(string path, bool keep)
    {
        string source = VisualProofPath;
        // If the native save fails or leaves no file, null is returned and nothing is counted or
        // copied.
        if (RbfxMauiHost.Native.RbfxBridge.SaveVisualProof() != RbfxMauiHost.Native.RbfxApiResult.Ok || !File.Exists(source))
            return Task.FromResult<int?>(null);
        int count = NorroRia.Bake.GarmentMetrics.CountMagenta(source);
        // Copy overwrites any existing file at path; the source is deleted either way, so the next
        // proof does not start from a leftover image.
        if (keep) File.Copy(source, path, true);
        File.Delete(source);
        // Everything runs synchronously; the count is wrapped in a completed task.
        return Task.FromResult<int?>(count);
    }

    /// <summary>画を縦横半分に縮めて PNG で残す。</summary>
    private static void SaveSmall(string source, string path)
    {
        using var im = SixLabors.ImageSharp.Image.Load(source);
        // Halving uses integer division with a floor of 1, so a 1×1 or 3×1 image keeps at least
        // one pixel on each side.
        SixLabors.ImageSharp.Processing.ProcessingExtensions.Mutate(im,
            x => SixLabors.ImageSharp.Processing.ResizeExtensions.Resize(x, Math.Max(1, im.Width / 2), Math.Max(1, im.Height / 2)));
        SixLabors.ImageSharp.ImageExtensions.SaveAsPng(im, path);
    }

    /// <summary>記録の欄の文（無ければ null）。</summary>
    private static string? Q(JsonNode? node) => node?.GetValue<string>();

    /// <summary>報告に載せる文を 80 字までに詰める。</summary>
    private static string T(string text) => text.Length <= 80 ? text : text[..80] + "…";

    /// <summary>
    /// 口パクの門ごとに、門の中で口が開いていたコマと門の外で閉じていたコマの割合を出す。
    /// ほかの人は、口が開いていたコマの数だけ。
    /// </summary>
    private Task LogLipGatesAsync(string sceneId, List<(double Play, double Audio, double T, double Mouth, bool Lit)> log, List<float[]> others)
    {
        // With no player or no gates, one line is logged and the frame log is not examined.
        if (_player?.LipGates is not { Count: > 0 } gates)
        {
            Log($"[Lipsync] {sceneId}：口パクの門が無い");
            return Task.CompletedTask;
        }
        foreach (var (track, spans) in gates)
        {
            // For each gate, inside counts frames whose time falls in any span, and open counts
            // those with a mouth value above 0.05; outside and shut count the remaining frames and
            // those at 0.05 or below.
            int inside = 0, open = 0, outside = 0, shut = 0;
            foreach (var r in log)
            {
                // Spans are half-open (a ≤ T < b): with a span of (1.0, 2.0), a frame at T 2.0
                // counts as outside.
                if (spans.Any(g => r.T >= g.a && r.T < g.b)) { inside++; if (r.Mouth > 0.05) open++; }
                else { outside++; if (r.Mouth <= 0.05) shut++; }
            }
            Log(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[Lipsync] 門 {track}：{spans.Count} 区間・門の中で開いた {open}/{inside} コマ・門の外で閉じた {shut}/{outside} コマ"));
        }
        // Each float[] in others is one frame holding a mouth value per other person; i walks the
        // persons, bounded by the first frame's length, so an empty list logs nothing.
        for (int i = 0; i < (others.FirstOrDefault()?.Length ?? 0); i++)
        {
            // A frame shorter than i + 1 counts as not open; the denominator is the total number
            // of frames.
            int opened = others.Count(o => i < o.Length && o[i] > 0.05f);
            Log($"[Lipsync] ほかの人 {i + 1}：口が開いたコマ {opened}/{others.Count}");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// 平面図の扉と窓の確かめの場面を書く：壁のある部屋（open なら壁の無い舞台）に、扉を手前の壁、
    /// 窓を右の壁に付け、演者を一人立たせる。
    /// </summary>
    private static async Task WritePlanDoorSceneAsync(string sceneId, bool open)
    {
        // length_s 600 and an idle motion repeated until_next keep one motion running through the
        // whole check; open changes only the set id, while the door and window overrides stay the
        // same.
        var scene = new JsonObject
        {
            ["schema"] = "atoi-scene-2",
            ["check_only"] = true,
            ["length_s"] = 600,
            ["set"] = new JsonObject { ["id"] = open ? "pres_stage" : "room_plain" },
            ["set_overrides"] = new JsonObject
            {
                ["props"] = new JsonObject
                {
                    ["door"] = WallPropJson("-z", "door_wood", 1.2),
                    ["window"] = WallPropJson("+x", "window_wood", 0.5),
                },
            },
            ["actors"] = new JsonArray(new JsonObject
            {
                ["id"] = "a1",
                ["appearance"] = new JsonObject { ["body"] = "h165_slender" },
                ["garment_motion"] = "light",
                ["place"] = new JsonObject { ["at_m"] = new JsonArray { 0d, 0d }, ["yaw_deg"] = 0 },
                ["tracks"] = new JsonObject
                {
                    ["full_body"] = new JsonArray(new JsonObject { ["motion"] = "idle", ["at"] = 0d, ["repeat"] = "until_next" }),
                },
            }),
            ["camera"] = new JsonArray(new JsonObject { ["at"] = 0d, ["frame"] = "full_body", ["actor"] = "a1" }),
        };
        var path = SceneFilePath(sceneId);
        // The scene folder is created first so the write succeeds when the folder does not exist
        // yet; the file ends with a newline.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, scene.ToJsonString(SceneWriteOptions) + "\n");
    }

    /// <summary>台本を持つ録音か（録る場面の題材）。</summary>
    private static bool IsScriptClip(NorroRia.Motion.ScenePlayer.AudioClip clip) => clip.Script is { Count: > 0 };

    /// <summary>行に時刻が書いてあるか（書いてあれば録り直せない）。</summary>
    private static bool HasLineTime(NorroRia.Motion.ScenePlayer.ScriptLine line) => line.At.HasValue || line.End.HasValue;

    /// <summary>布の見本の欄：素材と柄。</summary>
    private static JsonObject JsonFabric(string material, string pattern) =>
        new() { ["material"] = material, ["pattern"] = pattern };

    /// <summary>骨がその側（名前の終わりが _L か _R）にあるか。</summary>
    private static bool BoneOnSide(string bone, string side) =>
        bone.EndsWith("_" + side.TrimStart('_'), StringComparison.Ordinal);

    /// <summary>骨がその側か、左右の無い真ん中の骨か。</summary>
    private static bool BoneNearSide(string bone, string side) =>
        BoneOnSide(bone, side) || !(bone.EndsWith("_L", StringComparison.Ordinal) || bone.EndsWith("_R", StringComparison.Ordinal));

    /// <summary>ライブのスライドの場面の一枚：場面と同じ上半身の枠で、縦なら 720×1280、横なら 1280×720。</summary>
    private Task CaptureShotAsync(string dir, string name, bool portrait) =>
        SaveAspectStillAsync(dir, name, portrait ? 720 : 1280, portrait ? 1280 : 720, () => FrameCut("upper_body", 0f, 0f));

    /// <summary>
    /// 板が来たり去ったりしたとき、いまの声を欄に出し直し、板へは次の見回りで状態ごと送り直す。
    /// </summary>
    private void StreamResendVoice(string why)
    {
        StreamVoiceRefresh();
        // When a stream target exists, setting NextPublish to 0 makes the next round send the full
        // state again.
        if (_lb is { } t) t.NextPublish = 0;
        Log(LB + $"声を送り直す（{why}）：{StreamVoiceName()}");
    }

    /// <summary>時刻の列ごとに場面の画を撮って残す（VideoCapture の一走り）。</summary>
    private Task SaveVideoFramesAsync(string outDir, string label, List<double> times, int waitMs, bool vtNames,
        string source, string? fixedFrame, float azimuth) =>
        new VideoCapture
        {
            inv = System.Globalization.CultureInfo.InvariantCulture, page = this, times = times, waitMs = waitMs,
            vtNames = vtNames, source = source, fixedFrame = fixedFrame!, az = azimuth,
        }.SaveFramesAsync(outDir, label);
}
