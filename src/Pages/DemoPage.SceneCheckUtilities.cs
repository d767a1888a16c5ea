/*
 * Helpers for the scene test page, which rely on the page's shared state: the player, clock, plan
 * dictionaries, export aspect and scene list. Some helpers pose the camera, capture stills or
 * rebuild and scroll the scene panel. Others search for how far a prop can be placed or compare
 * and rewrite JSON for scene checks. The rest poll conditions with timeouts and read fields from
 * `|`-separated status lines. AddPlanProp fills the plan dictionaries, and PlanLevel later reads
 * them by the same placement key.
 */
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Media;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    // ===== シーン画面（RBFX の mesh に、C# の再生器の姿勢を載せる）=====
    /// <summary>カメラを場面に従わせ直し、いまの時刻の姿勢で合わせる</summary>
    private void FollowSceneCamera()
    {
        // Clearing the last cut before posing makes the camera pick up the scene's framing at the
        // current time rather than a stale cut.
        _cameraFollowsScene = true; _lastCut = null;
        UpdateSceneCamera(_player.Evaluate(_clock));
    }

    /// <summary>二分で、置ける最大を探す（0 で置けなければその理由、max で置ければ「上限まで」）</summary>
    private (float, string) MaxPlaceable(Func<float, ScenePlayer.Place> at, float max)
    {
        // If even zero cannot be placed, the search is skipped and the reason for zero is
        // returned.
        if (!CheckPlace(at(0f)).Ok) return (0f, CheckPlace(at(0f)).Reason);
        if (CheckPlace(at(max)).Ok) return (max, "上限まで");
        float lo = 0f, hi = max;
        // Fourteen halvings shrink the gap to max/16384. For max = 2 that is about 0.00012, and lo
        // is the last value seen to fit.
        for (int i = 0; i < 14; i++)
        {
            var mid = (lo + hi) / 2f;
            if (CheckPlace(at(mid)).Ok) lo = mid; else hi = mid;
        }
        // The reason is taken from hi, the nearest value known not to fit, so it explains why the
        // search stopped there.
        return (lo, CheckPlace(at(hi)).Reason);
    }

    /// <summary>二つの JSON を比べ、食い違いを <paramref name="mism"/> に、数の差の最大を <paramref name="worst"/> に記す（"scene" は見ない）</summary>
    private static void DiffJson(JsonNode? x, JsonNode? y, string path, List<string> mism, ref double worst)
    {
        if (x is JsonObject ox && y is JsonObject oy)
        {
            // The union of keys means a key present on one side only gets a null on the other
            // side, which fails the string comparison at the end.
            foreach (var n in ox.Select(kv => kv.Key).Union(oy.Select(kv => kv.Key)))
                if (n != "scene") DiffJson(ox[n], oy[n], path + "." + n, mism, ref worst);
            return;
        }
        if (x is JsonArray ax && y is JsonArray ay)
        {
            // When array lengths differ, the elements are not compared, so only the count mismatch
            // is reported for that path.
            if (ax.Count != ay.Count) { mism.Add($"{path}：数 {ax.Count}≠{ay.Count}"); return; }
            for (int i = 0; i < ax.Count; i++) DiffJson(ax[i], ay[i], $"{path}[{i}]", mism, ref worst);
            return;
        }
        if (x is JsonValue vx && y is JsonValue vy && TryNumber(vx, out var h) && TryNumber(vy, out var k))
        {
            // The worst difference is updated even when it is within tolerance, so worst can be
            // nonzero while mism stays empty.
            worst = Math.Max(worst, Math.Abs(h - k));
            if (Math.Abs(h - k) > 0.0001)
                mism.Add(string.Format(Inv, "{0}：{1} → {2}（数の差 {3:0.######}）", path, h, k, Math.Abs(h - k)));
            return;
        }
        // This handles strings, booleans, nulls and mixed kinds by comparing their JSON text, for
        // example "1" against 1 or an object against an array.
        var sx = x?.ToJsonString() ?? "null";
        var sy = y?.ToJsonString() ?? "null";
        if (sx != sy) mism.Add($"{path}：{sx} ≠ {sy}");
    }

    /// <summary>JSON の値を数として読む</summary>
    internal static bool TryNumber(JsonValue v, out double d)
    {
        // Float is tried first, so a number readable as float yields its float-rounded value
        // rather than the exact double.
        if (v.TryGetValue<float>(out var f)) { d = f; return true; }
        if (v.TryGetValue<int>(out var i)) { d = i; return true; }
        if (v.TryGetValue<double>(out d)) return true;
        if (v.TryGetValue<JsonElement>(out var e) && e.ValueKind == JsonValueKind.Number) { d = e.GetDouble(); return true; }
        d = 0;
        return false;
    }

    /// <summary>ファイルの SHA-256 の頭 16 桁（無ければ null）</summary>
    internal static string? FileHash16(string path)
        => File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).Substring(0, 16) : null;

    /// <summary>配置を覚え、間取り図の小物を <paramref name="list"/> に足す（形が読めなければ 20 cm 角）</summary>
    private void AddPlanProp(PropCatalog.Resolved r, StageSet.PropPlacement placed, FloorPlan.WallSymbol symbol,
                             string lockNote, List<FloorPlan.Prop> list, string? locked)
    {
        var key = r.Placement.Key;
        // These three dictionaries share the placement key, so PlanLevel and other lookups find
        // this prop's raw placement, placed pose and catalog item together.
        _planRaw[key] = r.Placement;
        _planPlaced[key] = placed;
        _planItems[key] = r.Item;
        // When model bounds cannot be read, a square of ±0.1 m around the placed point is used,
        // with corners listed in order around its edge.
        var footprint = GlbBoundsCached(r.Item.ModelPath) is { } bounds
            ? FloorPlan.PropFootprint(new Vector2(placed.XM, placed.ZM), placed.YawDeg, r.Item.FrontYawDeg,
                                      r.Item.MetersPerUnit(placed), bounds.Item1, bounds.Item2)
            : new[]
            {
                new Vector2(placed.XM - 0.1f, placed.ZM - 0.1f), new Vector2(placed.XM + 0.1f, placed.ZM - 0.1f),
                new Vector2(placed.XM + 0.1f, placed.ZM + 0.1f), new Vector2(placed.XM - 0.1f, placed.ZM + 0.1f),
            };
        // An explicit locked note takes precedence over lockNote.
        list.Add(new FloorPlan.Prop(key, PropName(r.Item), new Vector2(placed.XM, placed.ZM), placed.YawDeg,
                                    footprint, r.Placement.On, locked ?? lockNote, symbol));
    }

    /// <summary>何かの上に載っていれば 1、床なら（または知らなければ）0</summary>
    private int PlanLevel(string key)
        => _planRaw.TryGetValue(key, out var p) && p.On != null ? 1 : 0;

    /// <summary>演者の包みの結果を仕事に記して、ログに残す</summary>
    private static NorroRia.Presentation.PresActor.Outcome Finish(PresActorJob j, string actor, IFormatProvider inv,
                                  string code, string? msg,
                                  long bytes = 0, long fetchMs = 0, long installMs = 0)
    {
        // The sixth value of the outcome is always 0 here.
        var oc = new NorroRia.Presentation.PresActor.Outcome(code, msg, bytes, fetchMs, installMs, 0);
        // ReadyMs is measured from the job's own stopwatch, so it covers the whole time since the
        // job started, not only fetch and install.
        j.Result = oc; j.ReadyMs = j.Since.ElapsedMilliseconds;
        ActorLog(string.Create(inv, $"{actor}：演者の包み {(oc.Ok ? "揃った" : "落とせない")}（{code}{(msg == null ? "" : "・" + msg)}・{bytes} バイト・" +
                 $"落とす {fetchMs} ms・確かめて置く {installMs} ms・始めてから {j.ReadyMs} ms）"));
        return oc;
    }
    /// <summary>wall が演者の準備中の時間内（終わりから 0.25 秒まで）か</summary>
    private static bool PreparingNow(PresActorJob j, double wall) =>
        j.PrepWallStart >= 0 && j.PrepWallEnd >= 0 && wall > j.PrepWallStart && wall <= j.PrepWallEnd + 0.25;

    // 「殻」「カード」「布」で始まる欄だけを残す
    internal static string VoicedLine(string s)
        => string.Join("|", s.Split('|').Where(x => x.StartsWith("殻", StringComparison.Ordinal)
                                                 || x.StartsWith("カード", StringComparison.Ordinal)
                                                 || x.StartsWith("布", StringComparison.Ordinal)));

    /// <summary>「布」欄の / の前の数（布 3/4 の 3）。読めなければ 0</summary>
    internal static int AudienceIndex(string line)
    {
        // The line must hold a field starting with 布, or First throws.
        var part = line.Split('|').First(x => x.StartsWith("布", StringComparison.Ordinal));
        // Skipping two characters drops 布 and the following space: "布 3/4" gives "3/4", then "3".
        return int.TryParse(part[2..].Split('/')[0], out var n) ? n : 0;
    }

    /// <summary>「布」欄の / の後の数（布 3/4 の 4）。読めなければ 0</summary>
    internal static int AudienceCols(string line)
    {
        var part = line.Split('|').First(x => x.StartsWith("布", StringComparison.Ordinal));
        // This takes the text after the first slash, so "布 3/4" gives 4. A field with no slash
        // makes the index throw rather than return 0.
        return int.TryParse(part.Split('/')[1], out var c) ? c : 0;
    }

    /// <summary>条件が成るまで 100 ms ごとに見て待つ。成らなければ最後にもう一度見る</summary>
    internal static async Task<bool> PollUntilAsync(Func<bool> cond, double seconds)
    {
        var w = Stopwatch.StartNew();
        while (w.Elapsed.TotalSeconds < seconds)
        {
            // The condition is checked before each 100 ms wait, and once more after the deadline,
            // so a condition that turns true at the last moment still counts.
            if (cond()) return true;
            await Task.Delay(100);
        }
        return cond();
    }

    /// <summary>中央値（偶数個なら上側）</summary>
    internal static double Median(IEnumerable<double> xs)
    {
        var a = xs.OrderBy(x => x).ToArray();
        // For four sorted values this takes index 2, the third one. An empty sequence throws.
        return a[a.Length / 2];
    }

    /// <summary>Universal Link として開く。届かなければ false</summary>
    internal static async Task<bool> OpenAsync(string url, bool browsingWeb = true)
    {
        // Either a web-browsing activity or a custom handoff type is built, so both routes into
        // the app's link handling can be exercised.
        using var activity = new Foundation.NSUserActivity(browsingWeb
            ? Foundation.NSUserActivityType.BrowsingWeb.ToString()
            : "com.evsalia.norroria.handoff");
        activity.WebPageUrl = Foundation.NSUrl.FromString(url);
        // The result is whatever the link handler reports for this activity.
        return NorroRia.Presentation.PresLinkApple.TakeUserActivity(activity, "確かめ");
    }

    /// <summary>
    /// An empty variable counts as unset and yields the default.
    /// </summary>
    internal static string Knob(string n, string d)
        => Environment.GetEnvironmentVariable(n) is { Length: > 0 } v ? v : d;

    internal static async Task<bool> WaitUntil(Func<bool> f, double seconds)
    {
        var sw = Stopwatch.StartNew();
        while (!f() && sw.Elapsed.TotalSeconds < seconds) await Task.Delay(VideoTickMs);
        return f();
    }
    /// <summary>落とした包みの数</summary>
    internal static int PackCount() => NorroRia.Presentation.PresPack.List().Count;

    /// <summary>置き場が、ひとつも残って居ないか</summary>
    internal static bool StagingGone()
        => !Directory.Exists(NorroRia.Presentation.PresPack.StagingDir)
           || !Directory.EnumerateFileSystemEntries(NorroRia.Presentation.PresPack.StagingDir).Any();

    /// <summary>16:9 の静止画を 2 秒の所で撮って、結果を記録する</summary>
    private async Task ColdAsync(string tag)
    {
        // The export aspect is swapped only for this capture and restored afterwards; the clock
        // stays at 2.0.
        var aspectWas = _exportAspect; _exportAspect = NorroRia.Media.VideoExportPlan.ParseAspect("16:9");
        _clock = 2.0;
        var path = await CaptureStillAsync();
        _exportAspect = aspectWas;
        PackLog($"{tag} の静止画：{path ?? "撮れない"}");
    }

    /// <summary>場面の着きを待つ</summary>
    private async Task WaitForSceneAsync()
    {
        var sw = Stopwatch.StartNew();
        // This waits up to 60 s for restore, start-up path, pending link and engine readiness to
        // clear, checking every 200 ms.
        while ((_restoring || InitPathRunning || PendingLink is not null || !RbfxReady || _player is null)
               && sw.ElapsedMilliseconds < 60000) await Task.Delay(200);
        // The fixed 3 s wait runs even after a timeout, leaving time for the scene to settle.
        await Task.Delay(3000);
    }

    /// <summary>脱いで居た（何も残って居ない）か</summary>
    internal static bool SandboxEmpty()
        => !Directory.Exists(NorroRia.Presentation.PresPack.StagingDir)
           || !Directory.EnumerateFileSystemEntries(NorroRia.Presentation.PresPack.StagingDir).Any();

    /// <summary>試しの ID から包みの鍵を作る ── 綴りは PresPack.KeyOf に委ねる</summary>
    internal static string FakePackKey(string id) => NorroRia.Presentation.PresPack.KeyOf(
        new Uri($"https://sign.test/off/{id}.zip"));

    /// <summary>字を含むか。数字と記号だけなら false</summary>
    internal static bool HasWords(string t) => t.Any(char.IsLetter);

    // 環境変数の値（空なら既定）
    internal static string KnobI(string n, string d)
        => Environment.GetEnvironmentVariable(n) is { Length: > 0 } v ? v : d;

    /// <summary>既定と同じなら欄を消し、違えば 3 桁に丸めて書く</summary>
    private static void KnobDropped(string key, float now, float? def, ref JsonObject knobs)
    {
        // With default 1, a value of 1.0002 removes the key, while 0.75 is written as 0.75. A null
        // default always writes the value.
        if (def is float d && MathF.Abs(now - d) < 0.0005f) knobs.Remove(key);
        else knobs[key] = Math.Round(now, 3);
    }
    /// <summary>欄に出すか（他の言語の同梱は、開いているか選んでいる時だけ）</summary>
    private bool ShowSceneRow(NorroRia.Storage.SceneArchive.Entry x)
        => !OtherLanguageBundled(x) || x.Id == _openSceneId || x.Id == _scenesSel;

    /// <summary>選んでいない行か</summary>
    private bool ShowMoreRow(NorroRia.Storage.SceneArchive.Entry x) => x.Id != _scenesSel;
    private async Task ScenesLoadMoreAsync()
    {
        // Each call shows 20 more rows, then rebuilds the panel with the new limit.
        _scenesLimit += 20; LogScenes("さらに表示", "", true, _scenesLimit.ToString(Inv));
        await BuildScenesListAsync();
    }

    /// <summary>シーン欄から AutomationId でボタンを探す</summary>
    private Button? FindPacingButton(string id) =>
        ScenesPanel.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.AutomationId == id);
    /// <summary>包む ScrollView を、v が見える所まで送る</summary>
    internal static async Task RevealAsync(Microsoft.Maui.Controls.View v)
    {
        // Only the nearest enclosing ScrollView is scrolled. A null view or one with no ScrollView
        // ancestor does nothing.
        for (Element? p = v?.Parent; p != null; p = p.Parent)
        {
            if (p is Microsoft.Maui.Controls.ScrollView sv)
            {
                await Task.Delay(200); // 最初の並べが済んでから
                // The scroll is capped at one second and any failure is swallowed, so a stuck or
                // failing scroll never blocks the caller.
                try { await Task.WhenAny(sv.ScrollToAsync(v, ScrollToPosition.Center, false), Task.Delay(1000)); }
                catch { }
                return;
            }
        }
    }

    /// <summary>英語表示なのに日本語が混じっているか</summary>
    internal static bool HasJapanese(string? text)
        => text != null && NorroRia.Localization.Str.IsEnglish
           && text.Any(c => (c >= '\u3040' && c <= '\u30ff') || (c >= '\u4e00' && c <= '\u9fff'));

    /// <summary>台本の一行をログと報告に書く</summary>
    private static void ScriptLine(string s, StringBuilder report)
    {
        Log("[Script] " + s);
        report.AppendLine(s);
    }

    /// <summary>確かめの結果を数えて、OK / NG を書く</summary>
    private static void ScriptCheck(bool good, string what, StringBuilder report, ref int ok, ref int ng)
    {
        if (good) ok++;
        else ng++;
        // Every check adds to exactly one of ok or ng, so their sum equals the number of checks.
        ScriptLine((good ? "OK" : "NG") + " " + what, report);
    }

    /// <summary>文字列の値なら中身、さもなくば null</summary>
    internal static string? StringOf(JsonNode? n)
        => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>200 字を超えれば切って「…」を付ける</summary>
    internal static string Clip(string s) => s.Length <= 200 ? s : s.Substring(0, 200) + "…";

    /// <summary>二つの文字列が初めて食い違う所と、その辺りの両方の中身</summary>
    internal static string FirstDiff(string a, string b)
    {
        int i = 0;
        while (i < a.Length && i < b.Length && a[i] == b[i]) i++;
        int from = Math.Max(0, i - 60);
        // The window starts up to 60 characters before the difference and shows up to 140. For
        // "abc" and "abd", i = 2 and both full strings are shown.
        return $"{i} 字目から C#「{a.Substring(from, Math.Min(140, a.Length - from))}」・Python「{b.Substring(from, Math.Min(140, b.Length - from))}」";
    }

    /// <summary>JSON を空白なしで書く（数は往復できる形に揃える）</summary>
    private static void WriteCanonical(JsonNode? x, StringBuilder sb)
    {
        if (x is null) { sb.Append("null"); return; }
        if (x is JsonObject o)
        {
            sb.Append('{');
            var first = true;
            foreach (var (key, value) in o)
            {
                if (!first) sb.Append(',');
                first = false;
                // Keys are serialized so quotes and escapes are written as JSON; key order follows
                // the object's own order.
                sb.Append(JsonSerializer.Serialize(key)).Append(':');
                WriteCanonical(value, sb);
            }
            sb.Append('}');
            return;
        }
        if (x is JsonArray arr)
        {
            sb.Append('[');
            for (int i = 0; i < arr.Count; i++)
            {
                if (i > 0) sb.Append(',');
                WriteCanonical(arr[i], sb);
            }
            sb.Append(']');
            return;
        }
        if (x.GetValueKind() == JsonValueKind.Number)
        {
            // Re-printing through double with "R" evens out spelling, so 1.50 and 1.5e0 both
            // become 1.5.
            sb.Append(double.Parse(x.ToJsonString(), NumberStyles.Float, Inv).ToString("R", Inv));
            return;
        }
        sb.Append(x.ToJsonString());
    }

    /// <summary>相対の道を撮影の置き場の下に解く</summary>
    internal static string ResolveShotPath(string p)
        => p.Length != 0 && !Path.IsPathRooted(p) ? Path.Combine(ShotRoot, p) : p;

    /// <summary>バイトを MiB に（小数 1 桁）</summary>
    internal static double Mebibytes(double bytes) => Math.Round(bytes / 1048576.0, 1);

    /// <summary>床に置く小物の欄</summary>
    internal static JsonObject FloorPropJson(string item, double x, double z, double yaw = 0, string? size = null)
    {
        var o = new JsonObject { ["item"] = item, ["at_m"] = new JsonArray(x, z), ["yaw_deg"] = yaw };
        // The size field is written only when given.
        if (size != null) o["size"] = size;
        return o;
    }

    /// <summary>机の上に置く小物の欄</summary>
    internal static JsonObject DeskPropJson(string item, double dx)
        => new JsonObject
        {
            ["item"] = item, ["on"] = "desk/top",
            ["offset_m"] = new JsonArray(dx, 0.0),
            ["yaw_deg"] = 0,
        };

    /// <summary>壁に沿って置く小物の欄</summary>
    internal static JsonObject WallPropJson(string wall, string item, double along)
        => new JsonObject { ["item"] = item, ["wall"] = wall, ["along_m"] = along };

    /// <summary>組の見出し（無ければ「なし」、組に無ければ欠けの知らせ）</summary>
    private string SetLabel(StageSet.Ref? r)
    {
        // A null reference shows the common "none" label; an id missing from the catalog shows the
        // missing-set notice with that id.
        if (r == null) return NorroRia.Localization.Str.Common_None;
        return _setCatalog.Contains(r.Id)
            ? _setCatalog.DisplayNameOf(r.Id)
            : NorroRia.Localization.Str.Set_Missing(r.Id);
    }

    /// <summary>設定の編集欄に、組を選ぶボタンを一つ足す</summary>
    private void AddSetChoice(string label, string choice)
    {
        var b = new Button { Text = label, FontSize = 12, Padding = new Thickness(6, 4),
                             LineBreakMode = LineBreakMode.TailTruncation };
        // Each button captures its own choice, so clicking it picks that set.
        b.Clicked += async (_, _) => await ChooseSetAsync(choice);
        SetEditorList.Children.Add(b);
    }
}
