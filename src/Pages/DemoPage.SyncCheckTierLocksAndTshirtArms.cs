/*
 * Measures how well each scripted motion lines up with its caption by posing the rig at sampled
 * times, then restores the pose at _clock and logs a shifted-caption self-check. A second part
 * puts a 🔒 mark on buttons whose feature tier is not allowed and records every such button in
 * _tierButtons. It also shrinks or stacks the two locked live-row labels to fit half the row width
 * and swaps the BringSong click handler when that feature is locked. A set of internal ForCheck
 * members exposes tab, export and tier state to outside checks. The T-shirt arms check drives the
 * tailor through a fixed sequence of outfit swaps in a wiped temp folder and tallies bad shots.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

/// <summary>本番の画面。旧 MainPage の本体（演出・自動化・ライブ・コーデ）をそのまま持つ。</summary>
public partial class DemoPage : RbfxHostPage
{
    // ---- 演技の目視チェック：腕の録画と河のピークを、文の目印ごとに測り合わせて並べる ----
    private List<SyncRow> MotionSyncCheck(ScenePlayer player)
    {
        var rows = new List<SyncRow>();
        var actor = player.Source.Actors.FirstOrDefault();
        // With no actor or no body in the scene the result is an empty list, and nothing is
        // logged.
        if (actor == null || !_scene.HasBody) return rows;
        ulong spine = ActorBone("Spine"), head = _scene.HeadNode;
        var hands = new (string Key, ulong Node)[] { ("Index_bone1_L", ActorBone("Index_bone1_L")), ("Index_bone1_R", ActorBone("Index_bone1_R")) };
        // 時刻 t の姿勢にして、頭の向き・頭の位置・両手の位置（背骨から、cm）を読む
        Dictionary<string, Vector3> AbsoluteAt(double t)
        {
            // Every call moves the live scene pose to time t, so the method restores the pose at
            // _clock once measuring ends.
            _animator.Apply(player.Evaluate(t, 0));
            _scene.ApplyBodyPoseNow();
            var at = new Dictionary<string, Vector3>(StringComparer.Ordinal);
            RbfxBridge.NodeGetWorldPosition(spine, out var sp);
            RbfxBridge.NodeGetWorldPosition(head, out var hp);
            RbfxBridge.NodeGetWorldRotation(head, out var hq);
            // head_rot is the head's +Z axis turned into world space, a direction rather than a
            // position, and it is later compared by angle.
            at["head_rot"] = Vector3.Transform(Vector3.UnitZ, new Quaternion(hq.X, hq.Y, hq.Z, hq.W));
            at["head_world"] = new Vector3(hp.X, hp.Y, hp.Z) * Cm;
            foreach (var (key, node) in hands)
            {
                RbfxBridge.NodeGetWorldPosition(node, out var p);
                // Hand positions are taken relative to the spine, so moving the whole body does
                // not count as hand motion.
                at[key] = new Vector3(p.X - sp.X, p.Y - sp.Y, p.Z - sp.Z) * Cm;
            }
            return at;
        }
        // The pose at time 0 is the baseline that every track's displacement is measured against.
        var rest = AbsoluteAt(0);
        // ToDictionary throws if two captions share an Id.
        var markers = player.Captions.Where(c => c.Kind == "caption").ToDictionary(c => c.Id, c => c, StringComparer.Ordinal);
        foreach (var (track, entries) in actor.Tracks)
        {
            var segs = player.Segments.Where(s => s.Track == track).OrderBy(s => s.Start).ToList();
            // Segments are paired with motion entries by order alone, so the two counts must agree
            // or the whole track is skipped.
            if (segs.Count != entries.Count(e => e.Motion != null))
            {
                Log($"[Sync] 段「{track}」の区間 {segs.Count} と書いた動き {entries.Count} が合わない（測らない）");
                continue;
            }
            var pairs = entries.Where(e => e.Motion != null).ToList();
            int si = 0;
            foreach (var e in pairs)
            {
                // si advances for every motion entry, including those skipped just below, which
                // keeps later entries on their own segments.
                var seg = segs[si++];
                var marker = e.At.Marker;
                if (marker == null || e.Motion == "idle") continue;
                if (!markers.ContainsKey(marker) && marker.StartsWith("song/bar", StringComparison.Ordinal))
                {
                    Log($"[Sync] {track} {e.Motion} {marker}：歌の小節の目印（文でない）なので測らない"); continue;
                }
                double cueStart, cueEnd;
                // 目印から 1 秒より前へずらした動きは、1 つ前の文で測る
                var ordered = markers.Values.OrderBy(c => c.Start).ToList();
                int mi = ordered.FindIndex(c => c.Id == marker);
                // An offset earlier than -1 s retargets the cue to the previous caption; for
                // example, the third caption with offset -1.5 is measured against the second. A
                // marker that is not a caption gives mi = -1 and stays unchanged. The substituted
                // marker is the one recorded in the row.
                if (mi > 0 && e.At.Offset < -1) marker = ordered[mi - 1].Id;
                {
                    {
                    // A caption supplies its own window, and an "/end" marker runs from its time
                    // to the song length. Anything else adds a NaN row that is not OK and moves
                    // on.
                    if (markers.TryGetValue(marker, out var c)) { cueStart = c.Start; cueEnd = c.End; }
                    else if (marker.EndsWith("/end", StringComparison.Ordinal) && player.Source.Markers.TryGetValue(marker, out var me))
                        { cueStart = me; cueEnd = player.LengthSeconds; }
                    else { rows.Add(new SyncRow(track, e.Motion!, marker, seg.Start, seg.End, double.NaN, double.NaN, double.NaN, 0, double.NaN, "", false, "目印の文が無い")); continue; }
                    }
                }
                // 身体の部分ごとに：軌跡の上での動きの強さを測る x[t]=p(t)−p(0)
                // （アニメの始めの姿勢をどの向きで着ていても正しく出る）
                string[] keys = track switch { "head" => ["head_rot"], "full_body" => ["head_world"], _ => hands.Select(h => h.Key).ToArray() };
                // A later key replaces the current choice only when its peak is strictly higher,
                // so ties keep the earlier key.
                double best = -1, onsetBest = double.NaN, peakBest = double.NaN;
                string boneBest = "";
                var samples = new List<(double t, Dictionary<string, Vector3> abs)>();
                // Sampling runs at 15 per second with both ends included, so a 2.0–3.0 segment
                // normally gives 16 samples. The samples are taken once and shared by every key.
                for (double t = seg.Start; t <= seg.End + 1e-6; t += 1.0 / 15)
                    samples.Add((t, AbsoluteAt(t)));
                foreach (var key in keys)
                {
                    // The head track uses the angle from the rest head direction, full_body uses
                    // the head's world displacement, and each hand uses its displacement from its
                    // own rest position.
                    Func<Vector3, float> part = track == "head" ? (p => VerifyTools.Angle(p, rest["head_rot"], 0f))
                        : track == "full_body" ? (p => Mag(p - rest["head_world"]))
                        : (p => Mag(p - rest[key]));
                    var x = samples.Select(s => (t: s.t, v: (double)part(s.abs[key]))).ToList();
                    var peak = x.MaxBy(x => x.v);
                    if (!(peak.v <= best))
                    {
                        // Onset is the first sample reaching a quarter of the rise from the first
                        // value to the peak; for example, start 2 and peak 10 give target 4.
                        // First() always succeeds because the peak sample itself meets the target.
                        double start = x[0].v, target = start + 0.25 * (peak.v - start);
                        boneBest = key; onsetBest = x.First(x => x.v >= target).t; peakBest = peak.t; best = peak.v;
                    }
                }
                var todo = new List<string>();
                // A row is OK only if none of three checks adds a note. The checks are: the peak
                // is below the track's minimum, the peak comes more than 0.25 s before the cue
                // starts, or the peak comes after the cue ends with no slack.
                if (best < SyncMinCm(track)) todo.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "動きが小さい（{0:0.0}cm < {1:0.0}）", best, SyncMinCm(track)));
                if (peakBest < cueStart - 0.25) todo.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "山が文の始まりより {0:0.00} 秒前", cueStart - peakBest));
                if (peakBest > cueEnd) todo.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "山が文の終わりより {0:0.00} 秒後", peakBest - cueEnd));
                rows.Add(new SyncRow(track, e.Motion!, marker, seg.Start, seg.End, cueStart, cueEnd, peakBest, best, onsetBest, boneBest, todo.Count == 0, string.Join("・", todo)));
            }
        }
        // 測り終えたら、いまの時刻の姿勢に戻す
        _animator.Apply(player.Evaluate(_clock, 0));
        // _clock itself is never changed, so the page goes back to showing the time it had before
        // the check.
        _scene.ApplyBodyPoseNow();

        // 自分の照合：山（ピーク）を 1 つ後ろの文と比べて、どれだけ近いか＝この照合が文を見分けているか
        var cues = player.Captions.Where(c => c.Kind == "caption").OrderBy(c => c.Start).ToList();
        int betterShifted = 0, shifted = 0;
        foreach (var r in rows.Where(r => r.Track != "full_body"))
        {
            int i = cues.FindIndex(c => c.Id == r.Marker);
            if (i < 0) continue;
            // For the last caption, the "next" window runs from that caption's end to the song
            // length.
            double nextStart = i + 1 < cues.Count ? cues[i + 1].Start : cues[i].End;
            double nextEnd = i + 1 < cues.Count ? cues[i + 1].End : player.LengthSeconds;
            // Rows whose marker is not a caption are left out. A NaN peak still counts in shifted
            // but can never count as betterShifted.
            shifted++;
            // 山（ピーク）が文より 1 つ後ろの文の区間に入れば、文を取り違える
            if (r.PeakT >= nextStart - 0.25 && r.PeakT <= nextEnd) betterShifted++;
        }
        Log($"[Sync] 自己検査：山を 1 つ後の文と比べると OK {betterShifted}/{shifted}（0 に近いほど判定が文を見分けている）");
        // Onset and peak are printed with signed offsets from the cue start, using invariant
        // culture.
        foreach (var r in rows.OrderBy(r => r.Start))
            Log(string.Format(System.Globalization.CultureInfo.InvariantCulture, "[Sync] {0,-9} {1,-13} {2,-15} 区間 {3,6:0.00}〜{4,6:0.00} 文 {5,6:0.00}〜{6,6:0.00}・動き出し {7,6:0.00}（文の始まり{8:+0.00;-0.00}）・山 {9,6:0.00}（{10:+0.00;-0.00}）{11,5:0.0}cm {12}{13}",
                r.Track, r.Motion, r.Marker, r.Start, r.End, r.CueStart, r.CueEnd, r.OnsetT, r.OnsetT - r.CueStart, r.PeakT, r.PeakT - r.CueStart, r.PeakCm, r.Bone, r.Ok ? " OK" : " NG " + r.Why));
        // The returned rows keep measurement order (track, then entry); only the log output is
        // sorted.
        return rows;
    }

    // ---- 段階：タブ・置き場・作るボタンにしるしを付ける（足りない段階は 🔒 で引く。読ませはしない）----
    private bool TierLocked(Billing.Feature f) => !Billing.TierLock.Check(this, f);

    /// <summary>段階の型へのなぞらえを、置き場を組んだ直後に当てる。</summary>
    private void InitTierLocks()
    {
        Log($"[Tier] {Billing.FeatureTiers.Describe()}");
        foreach (var tab in new[] { TabLookButton, TabSetButton, TabMoveButton, TabVoiceButton, TabSongButton, TabShareButton,
                     TabAMakeupButton, TabAHairButton, TabAWearButton, TabABodyButton })
            LockLabel(tab, TabFeature[tab.ClassId]);
        LockLabel(TemplateButton, Billing.Feature.CreateScene);
        LockLabel(SaveSceneButton, Billing.Feature.CreateScene);
        LockLabel(TailorSaveButton, Billing.Feature.FaceAnyActor);
        LockLabel(CameraSaveViewButton, Billing.Feature.SetAndEdit);
        LockLabel(OpenSetEditorButton, Billing.Feature.SetAndEdit);
        foreach (var b in new[] { LiveCameraButton, LiveSendButton, LiveRecvButton, LiveBoardButton, StreamStartButton })
            LockLabel(b, Billing.Feature.Live);
        // 1 行は置き場の幅に合わせる（大きさが変わるたびに直す）
        LiveStartRow.SizeChanged += (_, _) => FitLiveLockTexts();
        LockLabel(ArEnterButton, Billing.Feature.Ar);
        LockLabel(BringSongButton, Billing.Feature.BringSong);
        // 段階が足りなければ、押しても本来の道を通さず🔒の案内だけにする
        if (!Billing.FeatureTiers.Allows(Billing.Feature.BringSong))
        {
            BringSongButton.Clicked -= OnBringSongClicked;
            // The original handler is detached, so a click only runs the tier check and its result
            // is discarded. This choice is made once, here.
            BringSongButton.Clicked += (_, _) => TierLocked(Billing.Feature.BringSong);
        }

    }

    /// <summary>段階に合わせた置き場の名前を返す。</summary>
    private static string TL(string text, Billing.Feature f) => Billing.TierLock.Label(text, f);

    /// <summary>段階が足りなければ何もせず、足りていれば本来を動かす。</summary>
    private Func<Task> TA(Billing.Feature f, Func<Task> act) =>
        () => TierLocked(f) ? Task.CompletedTask : act();

    /// <summary>置き場を台帳に載せ、段階が足りなければ「🔒 」を名前の前へ 1 度だけ足す。</summary>
    private void LockLabel(Button b, Billing.Feature f)
    {
        // Buttons are added to the ledger even when their feature is allowed, and a second call
        // for the same button adds a duplicate entry.
        _tierButtons.Add((b, f));
        // Checking IsMarked first keeps repeated calls from stacking the prefix, and a button with
        // null text is left alone.
        if (!Billing.FeatureTiers.Allows(f) && b.Text is { } t && !Billing.TierLock.IsMarked(t)) b.Text = "🔒 " + t;
    }

    /// <summary>ライブの 2 つ並びの🔒付きの名前を、半分の幅に 1 行で入る字の大きさにする。入らなければ 2 行に積む。</summary>
    private void FitLiveLockTexts()
    {
        // Before layout the row width is not positive, so the method returns and waits for a later
        // SizeChanged.
        double slot = (LiveStartRow.Width - LiveStartRow.ColumnSpacing) / 2;
        if (slot <= 0) return;
        foreach (var b in new[] { LiveCameraButton, LiveSendButton })
        {
            // Only visible buttons that already carry the lock mark are adjusted.
            if (!b.IsVisible || !Billing.TierLock.IsMarked(b.Text)) continue;
            string one = Billing.TierLock.OneLine(b.Text);
            double Need(double size)
            {
                // 計るためだけに置き換える = 一瞬ちらつく。着地後に見せる幅を出す
                string t0 = b.Text; var w0 = b.LineBreakMode; double s0 = b.FontSize;
                // Text, wrap mode and font size are swapped just long enough to measure the
                // one-line width, then all three are restored.
                b.Text = one; b.LineBreakMode = LineBreakMode.NoWrap; b.FontSize = size;
                double need = b.Measure(double.PositiveInfinity, double.PositiveInfinity).Width;
                b.Text = t0; b.LineBreakMode = w0; b.FontSize = s0;
                b.InvalidateMeasure();
                return need;
            }
            // 字を 13・12・11 の順に試し、1 行に入る最初の大きさを使う（どれも入らないなら 2 行）
            double fit = 13, need0 = 0; bool stack = true;
            foreach (double s in new double[] { 13, 12, 11 })
            {
                need0 = Need(s);
                // A half-point of slack is allowed; for example, a slot of 100 and a need of 100.3
                // at size 12 still fits at 12. If nothing fits, fit stays 13, stack is chosen, and
                // need0 holds the size-11 width that the log reports.
                if (need0 <= slot + 0.5) { fit = s; stack = false; break; }
            }
            var want = stack ? Billing.TierLock.Stacked(one) : one;
            var wantBreak = stack ? LineBreakMode.WordWrap : LineBreakMode.NoWrap;
            // redo is computed before the assignments so the log fires only on a real change, and
            // each property is written only when it differs.
            bool redo = b.Text != want || b.FontSize != fit;
            if (b.FontSize != fit) b.FontSize = fit;
            if (b.LineBreakMode != wantBreak) b.LineBreakMode = wantBreak;
            if (b.Text != want) b.Text = want;
            if (redo) Log($"[Tier] 「{one}」を{(stack ? "2 行・字 13" : $"1 行・字 {fit}")}に（字 {(stack ? 11 : fit)} で要る幅 {need0:0}・半分の幅 {slot:0}）");
            CenterTabLines(b, stack);
        }
    }

    /// <summary>順路の出だし（ほん／役者@演出[:説明]）がいま使えない段階なら、その段階を返す。使えるなら null。</summary>
    internal static Billing.Feature? LockedStart(string start)
    {
        var p = start.Split(':', 3);
        // Split with a limit of 3 means "a:b:c" asks ForStart about "a" and "b" and ignores "c".
        // The result is null when ForStart returns null or the feature is allowed.
        return Billing.FeatureTiers.ForStart(p[0], p.Length > 1 ? p[1] : "") is { } f
            && !Billing.FeatureTiers.Allows(f) ? f : null;
    }

    /// <summary>段階の横断検査が読む置き場の台帳（名前に付けた段階が当たっているかを当てる）。印を付ける経路はここ 1 本。</summary>
    internal IReadOnlyList<(Button Button, Billing.Feature Need)> TierButtonsForCheck => _tierButtons;
    /// <summary>書き出しの選び置きの台帳。</summary>
    internal IEnumerable<Ui.PickRow> ExportChipRowsForCheck =>
        new[] { ExportQualityChips, ExportLengthChips, ExportWatermarkChips, ExportBackgroundChips };
    /// <summary>いま選んでいる内容の動画 1 本分の設定（書き出す直前と同じ式）。</summary>
    internal VideoExportOptions ExportOptionsForCheck()
    {
        UpdateExportButtons();
        return BuildExportOptions();
    }
    internal double ExportLengthForCheck => ExportLengthSeconds;
    /// <summary>使えるタブを利用者が押したのと同じ道で開く。</summary>
    internal void ShowTabByUserForCheck(Button tab) => TapTab(tab, EventArgs.Empty);
    internal string CurrentTabForCheck => _tab;
    /// <summary>書き出しの道をそのまま通す。</summary>
    internal async Task<VideoExporter.Outcome> ExportForCheckAsync() => await StartExportAsync();
    internal string ExportStatusForCheck => ExportStatusLabel.Text;
    internal Button[] TabButtonsForCheck => _tabButtons;

    // ---- 確認用：Tシャツの腕まわり（前腕をどう探して、無いときどこに置くか）----
    private async Task TshirtArmsCheckAsync()
    {
        string dir = Path.Combine(Path.GetTempPath(), "atoi_tshirt_arms");
        // The folder is deleted and recreated, so each run starts without output from earlier
        // runs.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        Log($"[Arms] ===== Tシャツの腕 開始 → {dir} =====");
        var samples = await ActorStore.SamplesAsync();
        var a0 = samples[0];
        // An empty sample list or a missing body entry throws here.
        string body = a0.Appearance["body"]!.GetValue<string>();
        // 体に合う組から、上着（jacket）を含む組と Tシャツの組を 1 つずつ拾う
        var outfits = await OutfitsByBodyAsync();
        var has = outfits.GetValueOrDefault(body) ?? new List<string>();
        // The match uses '+'-separated parts, so any combination containing jacket is accepted.
        string? jacket = has.FirstOrDefault(s => s.Split('+').Contains("jacket"));
        // A plain "tshirt" outfit is preferred; otherwise the first combination with a tshirt part
        // and no "jacket" substring is used, such as "tshirt+socks".
        string? tshirt = has.FirstOrDefault(s => s == "tshirt")
                      ?? has.FirstOrDefault(s => s.Split('+').Contains("tshirt") && !s.Contains("jacket"));
        Log($"[Arms] 体 {body}・組 {string.Join("・", has)}・上着の組 {jacket}・Tシャツ {tshirt}");
        if (jacket == null || tshirt == null) { Log("[Arms] NG 上着の組か Tシャツが無い"); return; }
        int step = 0, bad = 0;
        var run = new ArmsRun(this, dir, jacket, tshirt);
        // Both wrappers copy the run's Step and Bad counters back after each call, so bad always
        // reflects the run so far.
        async Task Shot(string what, bool expectArms) { await run.ShotAsync(what, expectArms); step = run.Step; bad = run.Bad; }
        async Task Clean(string label, bool keepOld) { await run.SwapAbortedAsync(label, keepOld); step = run.Step; bad = run.Bad; }
        // 上着を着た組を土台にして、上着を脱いでTシャツにする
        _tailor = new TailorState { Name = "arms", Look = (JsonObject)a0.Appearance.DeepClone() };
        // The look starts from a copy of the sample's appearance, with its garments replaced by
        // the jacket parts and its colors, items and _items cleared.
        _tailor.Look["garments"] = new JsonArray(jacket.Split('+').Select(g => (JsonNode)g).ToArray());
        _tailor.Look.Remove("garment_colors"); _tailor.Look.Remove("items");
        _items = Array.Empty<JsonNode>();
        await ApplyTailorUiAsync(true);
        _uiGarmentMode = "light";
        Log($"[Arms] ── 1 ふつうの道 ──");
        // If reopening fails, _tailor is cleared and the method returns without the closing log
        // line.
        if (!await ReopenTailorAsync("上着の組")) { Log("[Arms] NG 上着の組を開けない"); _tailor = null; return; }
        await Shot("", false);
        await TailorPickOutfitAsync(tshirt); await Shot("", true);
        await TailorToggleItemAsync("socks"); await Shot("", true);
        // Toggling socks a second time brings the outfit back to how it was before socks were
        // added.
        await TailorToggleItemAsync("socks"); await Shot("", true);      // もう一度踏んで外す
        // badFixed snapshots the count between the two clean-ups; for example, bad 1 after the
        // first and 3 after the second logs 1 and 2.
        await Clean("", false); int badFixed = bad; await Clean("", true);
        Log($"[Arms] 結果：直した後の道（1・2）で上着が無いのに前腕を描かない {badFixed} 回／直す前のふるまい（3）で {bad - badFixed} 回");
        _tailor = null;
        Log("[Arms] ===== Tシャツの腕 終了 =====");
    }

    /// <summary>画像の調整を当てた回数（横断検査が数える）。</summary>
    internal int ImageAdjustApplyCount { get; private set; }
    /// <summary>1 つ前に置き場から読んだもの。</summary>
    internal Ui.UserPatternPicker.Picked? LastTailorImportForCheck { get; private set; }

}
