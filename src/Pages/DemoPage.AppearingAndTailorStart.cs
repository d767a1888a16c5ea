/*
 * Part of the demo page class. It does four things: it reports sync and elbow probe statistics to
 * the log and to CSV files, it routes a pending start key to the matching mode when the page
 * appears, it builds and caches the outfit sets each body can wear, and it opens the tailoring
 * scene for an actor. OnAppearing only raises a pending flag and adjusts the UI. StartTailorAsync
 * later clears the tailor flag, opens the scene and completes TailorStarted with a result line.
 * SyncProbeEnd drains the shared row buffers, so each call reports only the rows gathered since
 * the previous call.
 */
using NorroRia.Bake;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Utilities;
using Microsoft.Maui.Storage;
using System.Text.Json.Nodes;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{

    /// <summary>
    /// Summarises the collected rows per (kind, actor) and writes CSVs named with SyncTag and the
    /// label. It then empties both row buffers and resets _syncFrame so the next run starts from
    /// zero.
    /// </summary>
    private void SyncProbeEnd(string label)
    {
        if (!SyncProbeOn) return;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string Dist(IEnumerable<double> v)
        {
            // NaN values are dropped before sorting. For 10 values the median is index 5 (the
            // upper middle) and the 95% point is index 9, the last one. The index
            // floor(Length*0.95) always stays below Length, and an empty input yields "なし".
            var sorted = v.Where(x => !double.IsNaN(x)).OrderBy(x => x).ToArray();
            return sorted.Length == 0 ? "なし"
                : string.Create(inv, $"中央 {sorted[sorted.Length / 2]:0.00}・95%点 {sorted[(int)(sorted.Length * 0.95)]:0.00}" +
                  $"・最大 {sorted[^1]:0.00}cm（1cm 以上 {sorted.Count(x => x >= 1)}" +
                  $"・3cm 以上 {sorted.Count(x => x >= 3)}・全 {sorted.Length} コマ）");
        }
        // Grouping by (kind, actor) and ordering by kind, then actor, keeps the log order stable.
        // The step average is printed in milliseconds, and a frame counts as mismatched when cloth
        // time and body time differ by more than 1e-6 seconds.
        foreach (var g in _syncRows.GroupBy(r => (r.kind, r.actor)).OrderBy(g => g.Key.kind).ThenBy(g => g.Key.actor))
            Log($"[Sync] {label} {g.Key.kind} {g.Key.actor} 人目：布 {Dist(g.Select(r => r.clothCm))}／口 {Dist(g.Select(r => r.mouthCm))}／刻み 平均 {g.Average(r => r.dt) * 1000:0.0}ms" +
                $"／布の秒が体と違うコマ {g.Count(r => Math.Abs(r.t - r.clothT) > 1e-6)}／体が動いたコマ {g.Count(r => r.bodyStep > 0.2)}");
        foreach (var g in _elbowRows.GroupBy(r => (r.kind, r.actor)).OrderBy(g => g.Key.kind).ThenBy(g => g.Key.actor))
        {
            // Left and right arms are pooled, so each row contributes up to two arm-frames to
            // these sorted lists.
            var moves = g.SelectMany(r => new[] { r.moveL, r.moveR }).Where(x => !double.IsNaN(x)).OrderBy(x => x).ToArray();
            var bulges = g.SelectMany(r => new[] { r.bulgeL, r.bulgeR }).Where(x => !double.IsNaN(x)).OrderBy(x => x).ToArray();
            // The worst row is the one with the largest of its two bulges, with NaN counted as 0.
            // Each group has at least one row, so First has an element.
            var worst = g.OrderByDescending(r => Math.Max(double.IsNaN(r.bulgeL) ? 0 : r.bulgeL, double.IsNaN(r.bulgeR) ? 0 : r.bulgeR)).First();
            Log(bulges.Length == 0 ? $"[Elbow] {label} {g.Key.kind} {g.Key.actor} 人目：形なし"
                : string.Create(inv, $"[Elbow] {label} {g.Key.kind} {g.Key.actor} 人目：伸び 最大 {bulges[^1]:0.00}cm（1cm 以上 {bulges.Count(x => x >= 1)}・2cm 以上 {bulges.Count(x => x >= 2)}・4cm 以上 {bulges.Count(x => x >= 4)}・全 {bulges.Length} 腕コマ）／動き 中央 {moves[moves.Length / 2]:0.00}・最大 {moves[^1]:0.00}cm／いちばん悪い {worst.t:0.000} 秒（左 {worst.bulgeL:0.00}cm {worst.angL:0}°・右 {worst.bulgeR:0.00}cm {worst.angR:0}°）"));
        }
        // Every crowd member's scene and the main scene end their elbow probe; Prepend puts the
        // main scene first.
        foreach (var a in _crowd.Select(x => x.Scene).Prepend(_scene))
            a.ProbeElbowEnd();
        // The elbow table is written only when rows exist, and it is emptied here, before the
        // clean branch below.
        if (_elbowRows.Count > 0)
        {
            string epath = Path.Combine(SyncDir, $"elbow_{SyncTag}_{label}.csv");
            System.IO.File.WriteAllLines(epath, _elbowRows.Select(r => string.Create(inv,
                $"{r.kind},{r.frame},{r.t:0.0000},{r.actor},{r.moveL:0.000},{r.bulgeL:0.000},{r.angL:0.0},{r.moveR:0.000},{r.bulgeR:0.000},{r.angR:0.0}"))
                .Prepend("kind,frame,t,actor,move_l,bulge_l,ang_l,move_r,bulge_r,ang_r"));
            Log($"[Elbow] 表 {epath}（{_elbowRows.Count} 行）");
            _elbowRows.Clear();
        }
        // When ATOI_SYNC_CLEAN is exactly "1", SyncDir is deleted recursively. That includes the
        // elbow CSV just written, and no sync CSV is produced, though the buffers are still reset.
        if (Environment.GetEnvironmentVariable("ATOI_SYNC_CLEAN") == "1")
        {
            Directory.Delete(SyncDir, true);
            Log("[Sync] 置き場 atoi_sync を消した");
            _syncRows.Clear();
            _syncFrame = 0;
            return;
        }
        string path = Path.Combine(SyncDir, $"sync_{SyncTag}_{label}.csv");
        // Invariant culture keeps decimal points as dots, and the header row is prepended.
        // WriteAllLines replaces any earlier file with the same tag and label.
        System.IO.File.WriteAllLines(path, _syncRows.Select(r => string.Create(inv,
            $"{r.kind},{r.frame},{r.t:0.0000},{r.dt:0.0000},{r.actor},{r.clothCm:0.000},{r.bone},{r.mouthCm:0.000},{r.clothT:0.0000},{r.bodyStep:0.000}"))
            .Prepend("kind,frame,t,dt,actor,cloth_cm,bone,mouth_cm,cloth_t,body_step_cm"));
        Log($"[Sync] 表 {path}（{_syncRows.Count} 行）");
        _syncRows.Clear();
        _syncFrame = 0;
    }

    /// <summary>
    /// Pending start prefixes are tested in order: actor:, learn:, set:, asset:. The first one
    /// whose mode is not already open raises its pending flag and clears the top scene name, and
    /// the rest are skipped.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (PendingStart is { } pk && pk.StartsWith("actor:", StringComparison.Ordinal) && _tailor == null)
        {
            _tailorPending = true;
            TopSceneName.Text = "";
            // The tailor UI update is started without awaiting it, so OnAppearing returns before
            // it finishes.
            _ = ApplyTailorUiAsync(true);
            return;
        }
        if (PendingStart is { } lk && lk.StartsWith("learn:", StringComparison.Ordinal) && _learn == null)
        {
            _learnPending = true;
            TopSceneName.Text = "";
            ApplyLayout();
            return;
        }
        if (PendingStart is { } sk && sk.StartsWith("set:", StringComparison.Ordinal) && _setBuild == null)
        {
            _setBuildPending = true;
            TopSceneName.Text = "";
            ApplySetBuildUi(true);
            return;
        }
        if (PendingStart is { } ak && ak.StartsWith("asset:", StringComparison.Ordinal) && _assetView == null)
        {
            _assetPending = true;
            TopSceneName.Text = "";
            ApplyLayout();
        }
    }

    // 試験用の読み出し
    internal bool TailorOn => _tailor != null;
    internal string? TailorMineIdForCheck => _tailor?.MineId;
    internal System.Text.Json.Nodes.JsonObject? TailorLookForCheck => _tailor?.Look;
    /// <summary>
    /// Reads false when no tailoring session exists.
    /// </summary>
    internal bool TailorDirtyForCheck => _tailor?.Dirty ?? false;
    internal int RbfxInitCountNow => RbfxInitCount;

    // 衣服の組の名前の日本語。
    internal static string OutfitName(string set) => set switch
    {
        "tshirt" => Str.Tailor_OutfitTshirt,
        "tshirt+skirt" => Str.Tailor_OutfitTshirtSkirt,
        "poloshirt+skirt" => Str.Tailor_OutfitPoloSkirt,
        "tshirt+jacket+skirt" => Str.Tailor_OutfitJacketSkirt,
        "dress" => Str.Tailor_OutfitDress,
        "frill_dress" => Str.Tailor_OutfitFrillDress,
        _ => set.Replace("+", "・"),
    };

    // 服の日本語の名。
    private static string GarmentName(string id) => id switch
    {
        "tshirt" => Str.Tailor_GarmentTshirt, "skirt" => Str.Tailor_GarmentSkirt,
        "poloshirt" => Str.Tailor_GarmentPolo, "jacket" => Str.Tailor_GarmentJacket,
        "dress" => Str.Tailor_OutfitDress, "frill_dress" => Str.Tailor_OutfitFrillDress,
        _ => id,
    };

    // 体ごとの着られる布の組。同梱の衣服＋作業場の衣服
    private static async Task<Dictionary<string, List<string>>> OutfitsByBodyAsync()
    {
        // After the first full build, every call returns the same dictionary instance, so callers
        // share its lists.
        if (_outfitsByBody != null) return _outfitsByBody;
        var map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        void add(string body, string set)
        {
            // A body's list is created on first sight, and duplicate sets are kept.
            if (!map.TryGetValue(body, out var sets)) map[body] = sets = new List<string>();
            sets.Add(set);
        }
        try
        {
            // The first line is skipped as a header. Rows need more than three tab fields and a
            // fourth field of "既定", with field 1 as the body and field 2 as the set. A read
            // failure is only logged, and the library scan still runs.
            await using var s = await FileSystem.Current.OpenAppPackageFileAsync("garments/prebuilt/manifest.tsv");
            using var r = new StreamReader(s);
            await r.ReadLineAsync();
            while (await r.ReadLineAsync() is { } line)
            {
                var f = line.Split('\t');
                if (f.Length <= 3 || f[3] != "既定") continue;   // 既定タグが付いたものだけ
                add(f[1], f[2]);
            }
        }
        catch (Exception e) { Console.WriteLine($"[Tailor] 同梱の衣服の一覧を読めない：{e.Message}"); }
        // 作業場の衣服（library/）：基本の組（-L2 で終わり、_ を含まない）
        string lib = GarmentAssets.LibraryRoot;
        // Expects library/<body>/<set>-L2 folders. For example "tshirt+skirt-L2" adds
        // "tshirt+skirt" under the body folder's name, while any name containing an underscore is
        // skipped.
        if (Directory.Exists(lib))
            foreach (var b in Directory.EnumerateDirectories(lib))
                foreach (var o in Directory.EnumerateDirectories(b))
                {
                    string name = Path.GetFileName(o);
                    if (name == null || !name.EndsWith("-L2", StringComparison.Ordinal) || name.Contains('_')) continue;
                    add(Path.GetFileName(b), name[..^"-L2".Length]);
                }
        // 下を覆わない組は外す
        foreach (var (body, sets) in map)
        {
            // Lower-cover data is awaited for every set before CoversLower filters the list. Sets
            // are split on '+' with empty pieces dropped.
            foreach (var s in sets) await EnsureLowerCoverKnownAsync(s.Split('+', StringSplitOptions.RemoveEmptyEntries));
            int dropped = sets.RemoveAll(set => !CoversLower(set.Split('+', StringSplitOptions.RemoveEmptyEntries)));
            if (dropped > 0) Console.WriteLine($"[Tailor] {body}：下を覆わない組を {dropped} つ外した");
        }
        // 並び：衣服の数、次に決まった順
        string[] order = ["tshirt", "tshirt+skirt", "poloshirt+skirt", "tshirt+jacket+skirt", "dress", "frill_dress"];
        // Sets with fewer garments sort first, then by position in order. An unlisted set gets -1,
        // so "hoodie" sorts before "tshirt" and "dress" (index 4) before "tshirt+skirt" (two
        // parts). Remaining ties fall back to ordinal order.
        foreach (var l in map.Values) l.Sort((a, b) =>
        {
            var ca = a.Split('+'); var cb = b.Split('+');
            int c = ca.Length.CompareTo(cb.Length);
            if (c == 0) c = Array.IndexOf(order, a).CompareTo(Array.IndexOf(order, b));
            return c != 0 ? c : string.CompareOrdinal(a, b);
        });
        return _outfitsByBody = map;
    }

    private async Task StartTailorAsync(string start)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The start key has the form "actor:<id>", and an id of "new" takes the first sample.
        string id = start["actor:".Length..];
        var list = await ActorStore.SamplesAsync();
        var src = id == "new" ? list.FirstOrDefault() : await ActorStore.FindAsync(id);
        // When the actor is missing, the method clears the pending flag, turns the tailor UI off,
        // shows the status and completes TailorStarted with the NG text. TrySetResult ignores an
        // already completed source.
        if (src == null)
        {
            Log($"[Tailor] NG アクター「{id}」が無い");
            _tailorPending = false;
            await ApplyTailorUiAsync(false);
            SetStatus(Str.Tailor_NotFound(id), false);
            TailorStarted?.TrySetResult($"NG アクター「{id}」が無い");
            return;
        }
        if (TemplatePanel.IsVisible) CloseTemplatePanel();
        if (ScenesPanel.IsVisible) OnScenesBackClicked(null, EventArgs.Empty);
        _tailorPending = false;
        // Opening a new actor or a sample leaves MineId null, so the session has no own actor to
        // save into.
        bool mineOpen = id == "new" || src.Sample;      // 見本を開いたら自分には保存しない
        // The try-on key is read and cleared at once, so it applies to this start only.
        string? tryKey = PendingTry;                    // 着せてみる。一度だけ使う
        PendingTry = null;
        _tailor = new TailorState
        {
            MineId = mineOpen ? null : src.Id,
            Name = id == "new" ? Str.Tailor_NewName : src.Name,
            BasedOn = src.Sample ? src.Id : src.BasedOn,
            Look = (JsonObject)src.Appearance.DeepClone(),
        };
        _tailorFromAssets = tryKey != null;
        string? tried = null;
        if (tryKey != null)
        {
            // The catalog is loaded before ApplyTryOn. Dirty is set only when the try-on actually
            // applied.
            await AssetCatalog.LoadAsync();
            tried = ApplyTryOn(_tailor.Look, tryKey);
            if (tried != null) _tailor.Dirty = true;
            Log($"[Tailor] 着せてみる：{tryKey} → {tried ?? "NG 当てられない"}");
        }
        await ApplyTailorUiAsync(true);
        WriteTailorScene();
        _uiGarmentMode = "light"; _uiSceneId = TailorSceneId; _startKind = "";
        UpdateButtons();
        // The open sequence is captured before opening so OpenWord can compare against it
        // afterwards.
        int seqBefore = _openSeq;
        // After a re-init of the 3D layer that is still pending, the restore path is used with the
        // tailor scene requested and the clock reset; otherwise the scene opens normally.
        if (RbfxInitCount > 1 && _reinitPending)
        {
            _requestedSceneId = TailorSceneId; _clock = 0.0;
            await RestoreAfterReinitAsync(null);
        }
        else await OpenSceneAsync(TailorSceneId);
        // The scene counts as opened only when a player exists and the tailor scene is the open
        // one. Only then is the clock reset and playback started if idle.
        bool opened = _player != null && _openSceneId == TailorSceneId;
        if (opened) { _clock = 0.0; if (!_running) OnPlayClicked(null, EventArgs.Empty); }
        // Measures time from PendingStartTick, the whole wait since the press, while sw covers
        // this method alone.
        double sec = (System.Diagnostics.Stopwatch.GetTimestamp() - PendingStartTick) / (double)System.Diagnostics.Stopwatch.Frequency;
        string done = $"{OpenWord(opened, seqBefore, TailorSceneId)} {src.Id}（{(src.Sample ? "見本" : "自分の")}「{src.Name}」）{(tried == null ? "" : $"・着せてみる {tried}")}・押してから {sec:0.0} 秒（ここで {sw.Elapsed.TotalSeconds:0.0} 秒）・3D の初期化 {RbfxInitCount} 回目・{ProcessMemory.Describe()}";
        Log($"[Tailor] {done}");
        TailorStarted?.TrySetResult(done);
    }
}
