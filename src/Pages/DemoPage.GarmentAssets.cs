/*
 * Builds garment assets in a batch for every body, outfit and step combination, after first
 * checking that no unexpected ATOI_ environment variables are set and that light garment mode is
 * on. For each combination it opens the scene with the body, garments and steps forced through
 * shared override fields. It then measures penetration, stretch and self-intersection, optionally
 * shoots images, and saves the plan. It reloads and rewrites the plan to confirm the bytes match,
 * then files the folder under the output root, _ng or _rejected. Each combination appends one
 * manifest row, and the DONE marker is written only after the whole loop finishes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using NorroRia.Bake;
using NorroRia.Rbfx;
using NorroRia.Utilities;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace NorroRia.Pages;

// 衣服を前もって作る
//
// 体型 × 服 × 光量（× 段）の組ごとに場面を開いて作った結果を保存し、読み返しと検査の結果を一覧に残す。
public partial class DemoPage
{
    /// <summary>
    /// Every setting is read from environment variables. The method returns without touching the
    /// output root when the environment check or the light-mode check fails.
    /// </summary>
    async Task GarmentAssetBuildAsync()
    {
        // The invariant culture keeps shot-time parsing and the numbers in log and manifest text
        // using a dot, whatever the device locale. For example, "2.5" always parses as two and a
        // half.
        var inv = CultureInfo.InvariantCulture;
        Log("[Assets] ===== 衣服を前もって作る 開始 =====");
        // ここに列挙した以外の ATOI_ 環境変数が立っていたら、準備の値が既定と変わるので作らない（ATOI_ASSET_FORCE=1 で無視）
        var allowed = new[] { "ATOI_AUTORUN", "ATOI_GARMENT_MODE", "ATOI_SCENE", "ATOI_GARMENT_ASSETS", "ATOI_TIER" };
        // A key is reported only if it starts with ATOI_, is not an ATOI_ASSET_ option, is not in
        // the allowed list and is not the GPU-follow key, which is matched case-insensitively.
        // Ordinal sorting keeps the list in the log message in a stable order.
        var extra = Environment.GetEnvironmentVariables().Keys.Cast<string>()
            .Where(key => key.StartsWith("ATOI_") && !key.StartsWith("ATOI_ASSET_", StringComparison.Ordinal) && !allowed.Contains(key) && !key.Equals("ATOI_GARMENT_GPU_FOLLOW_DISABLE", StringComparison.OrdinalIgnoreCase))
            .OrderBy(key => key, StringComparer.Ordinal).ToList();
        // ATOI_GARMENT_GPU_FOLLOW_DISABLE は実行時の GPU 追従を止めるだけで、準備の値は変えない
        if (extra.Count > 0 && Environment.GetEnvironmentVariable("ATOI_ASSET_FORCE") != "1")
        {
            Log($"[Assets] NG 環境変数 {string.Join("・", extra)} が立っている。準備の値が既定と変わるので作らない（ATOI_ASSET_FORCE=1 で無視）");
            return;
        }
        // Runs after the environment check, so a blocked run reports the environment problem
        // first.
        if (!LightMode)
        {
            Log("[Assets] NG 衣服の動かし方が軽いでない（ATOI_GARMENT_MODE=light で走らせる）");
            return;
        }
        // The steps table must be loaded before OutfitOf, Enumerate, Tag and Describe are used in
        // the loop.
        await Bake.GarmentSteps.EnsureLoadedAsync(Log); // 組の列挙の表を先に読む
        var bodyList = Environment.GetEnvironmentVariable("ATOI_ASSET_BODIES");
        // The list is comma-separated, with entries trimmed and empty ones dropped, so "a, b,,"
        // yields a and b. When the variable is unset, every known pattern's BodyId is used.
        var bodies = bodyList is { Length: > 0 } bl ? bl.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : BodyMeshLoader.Patterns.Select(p => p.BodyId).ToArray();
        var outfitList = Environment.GetEnvironmentVariable("ATOI_ASSET_OUTFITS");
        // Outfits are separated by ';' and garments inside an outfit by '+'; the default list
        // holds six outfits.
        var outfits = (outfitList is { Length: > 0 } ? outfitList : "tshirt;tshirt+skirt;poloshirt+skirt;tshirt+jacket+skirt;dress;frill_dress").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // 場面：既定は全部の動き1本
        var sceneOverride = Environment.GetEnvironmentVariable("ATOI_SCENE");
        var sceneId = sceneOverride is { Length: > 0 } sc ? sc : "all_motions";
        var outRootEnv = Environment.GetEnvironmentVariable("ATOI_ASSET_OUT");
        var outRoot = outRootEnv is { Length: > 0 } ? outRootEnv : Path.Combine(Path.GetTempPath(), "atoi_garment_assets");
        var install = Environment.GetEnvironmentVariable("ATOI_ASSET_INSTALL") == "1";
        // Checking is on unless the variable is exactly "0"; leaving it unset counts as on.
        var check = Environment.GetEnvironmentVariable("ATOI_ASSET_CHECK") is not "0"; // 突き抜け・伸び・自己交差の計測
        // 1=全部の段、ATOI_ASSET_STEP_ONLY=段の値（カンマ区切り）を含む組だけ
        var allSteps = Environment.GetEnvironmentVariable("ATOI_ASSET_STEPS") == "1";
        var stepOnlyText = Environment.GetEnvironmentVariable("ATOI_ASSET_STEP_ONLY");
        // A null value means no filtering by step value.
        var stepOnly = stepOnlyText is { Length: > 0 } so ? so.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : null;
        // Shots are taken inside the check block, so they need checking to be on as well.
        var shots = check && Environment.GetEnvironmentVariable("ATOI_ASSET_SHOTS") is not "0"; // 場面の画（人が見て確かめる）
        var shotTimesText = Environment.GetEnvironmentVariable("ATOI_ASSET_SHOT_TIMES");
        // The entries are split without dropping empty ones, so a doubled comma or any non-number
        // throws here, before the output root is created.
        var shotTimes = ((shotTimesText is { Length: > 0 } tt ? tt : "2.5,7.0,11.0,13.5,16.8,19.8").Split(',')).Select(t => double.Parse(t, inv)).ToArray();
        var shotAzsText = Environment.GetEnvironmentVariable("ATOI_ASSET_SHOT_AZS");
        var shotAzs = ((shotAzsText is { Length: > 0 } at ? at : "0,90,180,270").Split(',')).Select(t => float.Parse(t, inv)).ToArray();
        // Deleting DONE up front means its presence afterwards marks a completed run.
        Directory.CreateDirectory(outRoot);
        var done = Path.Combine(outRoot, "DONE");
        if (File.Exists(done)) File.Delete(done);
        var manifest = Path.Combine(outRoot, "manifest.tsv");
        // The header is written only for a new manifest; later runs keep appending rows to the
        // same file.
        if (!File.Exists(manifest))
            await File.WriteAllTextAsync(manifest, "時刻\t体型\t衣服\t段\t鍵\tplan.bin KB\t頂点\t1フレームms\t準備秒\t作成秒\t判定\t読み返し\t検査\t指標\t既定との比較\t場面\t版\n");
        var builtOn = $"{DeviceInfo.Current.Model} {DeviceInfo.Current.Platform} {(IsReleaseBuild ? "Release" : "Debug")}";
        Log($"[Assets] {builtOn}・場面 {sceneId}・体型 {string.Join(",", bodies)}・衣服 {string.Join(";", outfits)}・段 {(allSteps ? "全部" : "既定だけ")}{(stepOnly == null ? "" : "（" + string.Join(",", stepOnly) + " だけ）")}・置き場 {outRoot}{(install ? "（アプリの置き場にも入れる）" : "")}・検査 {(check ? "あり" : "なし")}{(shots ? $"・画 {shotTimes.Length}×{shotAzs.Length}" : "")}");
        // These flags steer scene preparation during the build and are reset in the finally block,
        // even if the loop throws.
        GarmentAssets.Building = true;
        _keepPoses = check; // 検査に使う姿勢の列を残す
        int ok = 0, ng = 0, rejected = 0;
        var total = Stopwatch.StartNew();
        try
        {
            foreach (var body in bodies)
                foreach (var outfit in outfits)
                {
                    // For example, "tshirt+skirt" becomes the garments tshirt and skirt.
                    var garments = outfit.Split('+', StringSplitOptions.RemoveEmptyEntries);
                    if (allSteps && Bake.GarmentSteps.OutfitOf(garments) == null)
                        Log($"[Assets] {outfit} は組み合わせの表（steps.json の outfits）に無い。既定の段だけ作る");
                    // Without ATOI_ASSET_STEPS=1, a single empty step dictionary is built, which
                    // stands for the default steps only.
                    var enumerated = allSteps ? Bake.GarmentSteps.Enumerate(garments) : ([new Dictionary<string, string>(StringComparer.Ordinal)]);
                    // A step set is kept when any of its values equals one of the listed values
                    // exactly. The filter can drop the default set, which leaves no baseline for
                    // the others.
                    var stepSets = stepOnly == null ? enumerated : enumerated.Where(s => s.Values.Any(stepOnly.Contains)).ToList();
                    // The baseline is reset for each body and outfit, so steps are only compared
                    // within the same pair. A set is compared only if the default set came before
                    // it in the enumeration.
                    StepMetrics? baseline = null;
                    foreach (var steps in stepSets)
                    {
                        // These are declared outside the retry loop so the manifest row gets the
                        // values from the last attempt.
                        string tag, set, stamp, verdict, roundTrip, checks, key, kb, verts, msPer, prep, metricsJson, vsDefault;
                        Stopwatch sw;
                        // 作る途中で表示が裏へ回ると描画が止まり、突き抜けも撮った画も当てにならない
                        // 前面へ戻るまで待ち、今の組を作り直す（止まった間に測った値を記録しない）
                        for (var attempts = 0; ; attempts++)
                        {
                        // Waiting happens before the attempt starts, so nothing is measured while
                        // drawing is suspended.
                        if (HostRuntimeState.EngineSuspended)
                        {
                            Log($"[Assets] 描画が止まっている（裏へ回った）。前面へ戻るまで待つ");
                            while (HostRuntimeState.EngineSuspended) await Task.Delay(2000);
                            await Task.Delay(1000); // 描画の再開を待つ
                        }
                        // This snapshot is compared after the attempt to find out whether a
                        // suspension happened partway through.
                        var suspends0 = HostRuntimeState.SuspendCount;
                        tag = Bake.GarmentSteps.Tag(garments, steps);
                        // The set name is built from garments, light level and tag, the same way
                        // readers build it.
                        set = GarmentAssets.SetName(garments, LightLevel, tag); // 読む側の指定と同じ作り
                        var stepNote = Bake.GarmentSteps.Describe(garments, steps);
                        // The scene opening reads these overrides in place of the on-screen
                        // selection.
                        _overrideBody = body; _overrideGarments = garments; _overrideSteps = steps; // 動かす体型・服・段
                        sw = Stopwatch.StartNew();
                        stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        // Clearing these stops a failed retry from carrying over values from the
                        // previous attempt.
                        roundTrip = ""; checks = ""; key = ""; kb = ""; verts = ""; msPer = ""; prep = ""; metricsJson = ""; vsDefault = "";
                        Action<string>? toNg = null;
                        try
                        {
                            // A failed open is turned into an exception, so the catch records an
                            // NG verdict that includes the status label text.
                            if (!await OpenSceneAsync(sceneId)) throw new InvalidOperationException("場面を開けない／準備が無い：" + StatusLabel.Text);
                            var plan = _lastLivePlan;
                            // The plan, body skin, pattern and body key left by the scene opening
                            // are all required; if any is missing, the attempt is NG.
                            if (plan == null || _scene.BodySkin is not { } skin || _scene.Pattern is not { } pat || _lastBodyKey is not { } bodyKey)
                                throw new InvalidOperationException("場面を開けない／準備が無い：" + StatusLabel.Text);
                            _running = false; _cameraFollowsScene = false;
                            // When no mask was recorded, an all-false array with one entry per
                            // skin triangle (index count divided by three) is used.
                            var hidden = _lastClothHidden ?? new bool[skin.Indices.Length / 3];
                            var (akey, hashes) = await GarmentAssets.KeyAsync(pat.BodyId, bodyKey, garments, LightLevel, f => OverridesFor(f, garments, steps));
                            key = akey;
                            verdict = "OK";
                            // When checking is off, or no poses were kept, the verdict stays OK
                            // and the check fields stay empty.
                            if (check && _lastPoses != null)
                            {
                                SetStatus($"突き抜けを数えている（{body} × {set}）…", ok: true);
                                var poses = _lastPoses; var bakes = plan.BakeAll(poses, 0);
                                var layers = BakeLayers(garments, bakes, plan);
                                var result = await Task.Run(() => BakeCheck.Measure(skin, poses, layers));
                                checks = BakeCheck.Describe(result, poses.LeadIn, poses.Dt).Replace('\t', ' ').Replace('\n', ' ');
                                // The worst cloth depth is taken across all cloth pairs, or 0 when
                                // there are none.
                                var worstCloth = result.Cloth.Count == 0 ? 0 : result.Cloth.Max(c => c.Between.WorstDepthCm);
                                var worstClothCount = result.Cloth.Count == 0 ? 0 : result.Cloth.Max(c => c.Between.WorstCount);
                                // The threshold is 1 cm. A 1.2 cm skin poke sets a "needs
                                // checking" verdict, which starts with neither NG nor the rejected
                                // prefix, so it still counts as OK and is installed.
                                if (result.Skin.WorstDepthCm >= 1f || worstCloth >= 1f)
                                    verdict = string.Format(inv, "要確認（肌 最深 {0:0.00}cm・服どうし 最深 {1:0.00}cm）", result.Skin.WorstDepthCm, worstCloth);
                                SetStatus($"伸び・自己交差を数えている（{body} × {set}）…", ok: true);
                                var stretch = await Task.Run(() => GarmentMetrics.EdgeStretch(plan, bakes));
                                var self = await Task.Run(() => GarmentMetrics.SelfIntersections(plan, bakes, stretch.Frame));
                                // Converts a frame to seconds after the lead-in. For example,
                                // frame 130 with lead-in 100 and dt 1/60 gives 0.5 s. A negative
                                // frame gives NaN, and no extra shot is added for it.
                                var skinT = result.Skin.WorstDepthFrame >= 0 ? (result.Skin.WorstDepthFrame - poses.LeadIn) * poses.Dt : double.NaN;
                                var stretchT = stretch.Frame >= 0 ? (stretch.Frame - poses.LeadIn) * poses.Dt : double.NaN;
                                // 突き抜け・伸びが最も大きかった時刻を画の並びへ足す
                                int shotCount = -1; string shotNote = "画なし";
                                if (shots)
                                {
                                    SetStatus($"画を撮っている（{body} × {set}）…", ok: true);
                                    var extraTimes = new List<(string Name, double Seconds)>();
                                    if (!double.IsNaN(skinT)) extraTimes.Add(("skin", skinT));
                                    if (!double.IsNaN(stretchT)) extraTimes.Add(("stretch", stretchT));
                                    // Images go under outRoot/shots/body/set. The extra times add
                                    // shots at the moments of the worst skin poke and the worst
                                    // stretch.
                                    var (n, note) = await ShootStepAsync(Path.Combine(outRoot, "shots", pat.BodyId, set), shotTimes, shotAzs, extraTimes);
                                    shotCount = n; shotNote = note;
                                }
                                // The shot count stays -1 when no shots were taken, which tells it
                                // apart from zero images.
                                var metrics = new StepMetrics(result.Skin.WorstDepthCm, result.Skin.WorstCount, worstCloth, worstClothCount,
                                    stretch.MaxCm, self.Item1, self.Item2, shotCount, plan.MsPerFrame,
                                    double.IsNaN(skinT) ? null : Math.Round(skinT, 2), double.IsNaN(stretchT) ? null : Math.Round(stretchT, 2));
                                metricsJson = JsonSerializer.Serialize(metrics);
                                checks += string.Format(inv, "／辺の伸び 最大 {0:0.00}cm（{1}・時刻 {2:0.00}秒・1cm 超 {3} 本）／自己交差 {4}／{5}",
                                    stretch.MaxCm, stretch.Garment, (stretch.Frame - poses.LeadIn) * poses.Dt, stretch.EdgesOver1Cm, self.Item3, shotNote);
                                // The default step set's metrics become the reference for the
                                // later sets of this outfit.
                                if (tag.Length == 0) baseline = metrics; // 既定の段の指標を、ほかの段と比べるもとにする
                                else if (baseline is not { } b) vsDefault = "既定の段が無い（比べない）";
                                else
                                {
                                    // Any metric worse than the default's makes the verdict start
                                    // with the rejected prefix, which later routes the folder to
                                    // _rejected.
                                    var worse = StepVerdict(metrics, b);
                                    vsDefault = worse.Count == 0 ? "既定の段より悪い指標なし" : string.Join("・", worse);
                                    if (worse.Count > 0) verdict = "不合格（" + string.Join("・", worse) + "）";
                                }
                                Log($"[Assets] {body} × {set}：検査 {checks}／{vsDefault}");
                            }
                            // Schema, PlanBytes and the final Verdict are filled in later with a
                            // with-expression, once saving and reloading are done.
                            var meta = new GarmentAssets.Meta(akey, pat.BodyId, garments, set, (int)LightLevel,
                                "bake-2026-10-07j", "light-2026-10-23a", "garment-assets-2026-10-23a", "", bodyKey, hashes,
                                sceneId, DateTime.UtcNow, builtOn, // 場面の名前・作った時刻・作った端末の標示
                                plan.BuildSeconds, plan.MsPerFrame, plan.Garments.Select(g => g.Verts).ToArray(), 0, checks, verdict, plan.Note, stepNote, metricsJson.Length > 0 ? metricsJson : null);
                            var dir = Path.Combine(outRoot, pat.BodyId, set);
                            // Deleting the old folder keeps files from an earlier run from mixing
                            // with the new ones.
                            if (Directory.Exists(dir)) Directory.Delete(dir, true);
                            var written = GarmentAssets.Save(dir, plan, hidden, meta);
                            var installed = false;
                            toNg = v =>
                            {
                                if (installed) { var dest = GarmentAssets.LibraryDir(pat.BodyId, set); if (Directory.Exists(dest)) Directory.Delete(dest, true); }
                                if (!Directory.Exists(dir)) return;
                                var ngTarget = Path.Combine(outRoot, "_ng", pat.BodyId, set);
                                if (Directory.Exists(ngTarget)) Directory.Delete(ngTarget, true);
                                Directory.CreateDirectory(Path.GetDirectoryName(ngTarget)!);
                                Directory.Move(dir, ngTarget);
                                File.WriteAllText(Path.Combine(ngTarget, "meta.json"), JsonSerializer.Serialize(meta with { Schema = written.Schema, PlanBytes = written.Bytes.Length, Verdict = v }, new JsonSerializerOptions { WriteIndented = true }));
                            };
                            var mb = written.Bytes.Length / 1024.0;
                            // The size in KB is rounded to a whole number for the manifest.
                            kb = mb.ToString("0", inv);
                            verts = string.Join("+", plan.Garments.Select(g => g.Verts));
                            msPer = plan.MsPerFrame.ToString("0.00", inv);
                            prep = plan.BuildSeconds.ToString("0.0", inv);
                            Log($"[Assets] {body} × {set}：書いた {written.Bytes.Length / 1024}KB（物 {written.Objects}・型 {written.Types.Count}・構造の指紋 {written.Schema}）{(written.Skipped.Count > 0 ? "・書かなかった欄（デリゲート）" + string.Join("・", written.Skipped.Distinct()) : "")}／大きい配列：{string.Join("・", written.Big.Take(6).Select(b => $"{b.Item1}={b.Item2 / 1024}KB"))}");
                            // 生き返るか。読み返して書き直し、同じになるかを見る
                            var back = GarmentAssets.LoadFromDir(dir, Log);
                            // A plan that cannot be reloaded is NG, and the byte comparison is
                            // skipped.
                            if (back == null) { roundTrip = "読めない"; verdict = "NG（読み返せない）"; }
                            else
                            {
                                // The reloaded plan is written again and compared byte for byte
                                // with the first write. Any byte difference, a different
                                // hidden-skin mask or any differing vertex value makes the result
                                // NG.
                                var again = ObjectGraphFile.Write(back.Plan).Bytes;
                                var same = written.Bytes.AsSpan().SequenceEqual(again);
                                var hiddenSame = back.Hidden.SequenceEqual(hidden);
                                var diff = LightGarments.ComparePlans(plan, back.Plan, _lastSamples, out var bad, out var biggest);
                                roundTrip = $"読む {back.ReadMs:0}ms・書き直し {(same ? "一致" : "不一致")}・服の下の肌 {(hiddenSame ? "一致" : "不一致")}・頂点 {diff}";
                                if (!same || !hiddenSame || bad > 0) verdict = $"NG（読み返しが違う：{roundTrip}）";
                            }
                            // ATOI_ASSET_COMPARE に別の置き場を入れると、同じ組の資産と突き合わせる
                            var compareDir = Environment.GetEnvironmentVariable("ATOI_ASSET_COMPARE");
                            // This comparison only writes to the log; it never changes the
                            // verdict.
                            if (compareDir is { Length: > 0 } && Directory.Exists(Path.Combine(compareDir, pat.BodyId, set)))
                            {
                                var other = GarmentAssets.LoadFromDir(Path.Combine(compareDir, pat.BodyId, set), Log);
                                if (other != null)
                                {
                                    var diff = LightGarments.ComparePlans(plan, other.Plan, _lastSamples, out var bad, out var biggest);
                                    Log(string.Format(inv, "[Assets] {0} × {1}：別の資産と比べた（{2}、場面 {3}）頂点 {4}・違う値 {5}・差 最大 {6:0.000000}cm・服の下の肌 {7}",
                                        body, set, compareDir, other.Meta.Scene, diff, bad, biggest, other.Hidden.SequenceEqual(hidden) ? "一致" : "不一致"));
                                }
                            }
                            // The verdict prefix picks where the folder ends up: _ng, _rejected,
                            // or staying in place.
                            var sideDir = verdict.StartsWith("NG", StringComparison.Ordinal) ? "_ng" : verdict.StartsWith("不合格", StringComparison.Ordinal) ? "_rejected" : null;
                            if (sideDir != null)
                            {
                                var ngTarget = Path.Combine(outRoot, sideDir, pat.BodyId, set);
                                if (Directory.Exists(ngTarget)) Directory.Delete(ngTarget, true);
                                Directory.CreateDirectory(Path.GetDirectoryName(ngTarget)!);
                                // The whole folder is moved, then meta.json is written into it so
                                // the final verdict, schema and plan size sit beside the files.
                                Directory.Move(dir, ngTarget);
                                File.WriteAllText(Path.Combine(ngTarget, "meta.json"), JsonSerializer.Serialize(meta with { Schema = written.Schema, PlanBytes = written.Bytes.Length, Verdict = verdict }, new JsonSerializerOptions { WriteIndented = true }));
                            }
                            else
                            {
                                // NG・不合格でない組だけ、アプリの置き場（install）へ置く
                                File.WriteAllText(Path.Combine(dir, "meta.json"), JsonSerializer.Serialize(meta with { Schema = written.Schema, PlanBytes = written.Bytes.Length, Verdict = verdict }, new JsonSerializerOptions { WriteIndented = true }));
                                if (install)
                                {
                                    // Installing first deletes the destination, then copies only
                                    // the top-level files of the set folder.
                                    var dest = GarmentAssets.LibraryDir(pat.BodyId, set);
                                    installed = true;
                                    if (Directory.Exists(dest)) Directory.Delete(dest, true);
                                    Directory.CreateDirectory(dest);
                                    foreach (var f in Directory.EnumerateFiles(dir)) File.Copy(f, Path.Combine(dest, Path.GetFileName(f)));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Tabs and newlines in the message are replaced so the manifest row
                            // stays a single TSV line.
                            verdict = $"NG（{ex.Message.Replace('\t', ' ').Replace('\n', ' ')}）";
                            Log($"[Assets] {body} × {set}：NG {ex}");
                            try { toNg?.Invoke(verdict); } catch (Exception mex) { Log($"[Assets] {body} × {set}：_ng へ移せない {mex}"); }
                        }
                        // A matching suspend count means the whole attempt ran in the foreground.
                        // Otherwise the set is rebuilt, up to four builds in all, before giving up
                        // as NG.
                        if (HostRuntimeState.SuspendCount == suspends0) break; // この組は来た時と同じ前面で作った
                        if (attempts >= 3)
                        {
                            verdict = "NG（途中で描画が止まった。3 回作り直しても止まった）";
                            try { toNg?.Invoke(verdict); } catch (Exception mex) { Log($"[Assets] {body} × {set}：_ng へ移せない {mex}"); }
                            break;
                        }
                        Log($"[Assets] {body} × {set}：途中で描画が止まった（裏へ回った）。画と検査が当てにならないので作り直す（{attempts + 1} 回目）");
                        } // for（作り直し）
                        // Verdicts are counted by prefix, so any verdict that is neither NG nor
                        // rejected counts as OK.
                        if (verdict.StartsWith("NG", StringComparison.Ordinal)) ng++;
                        else if (verdict.StartsWith("不合格", StringComparison.Ordinal)) rejected++;
                        else ok++;
                        Log($"[Assets] {body} × {set}：{verdict}／{roundTrip}／鍵 {key}／{sw.Elapsed.TotalSeconds:0} 秒");
                        // There is one row per step set, with the same 17 columns as the header.
                        // The elapsed time covers only the last attempt, because the stopwatch
                        // restarts with each retry.
                        await File.AppendAllTextAsync(manifest, string.Join('\t',
                            [stamp, body, outfit, tag.Length > 0 ? tag : "既定", key, kb, verts, msPer, prep,
                             sw.Elapsed.TotalSeconds.ToString("0", inv), verdict, roundTrip, checks, metricsJson, vsDefault,
                             sceneId, "bake-2026-10-07j|light-2026-10-23a|garment-assets-2026-10-23a"]) + "\n");
                    }
                }
        }
        finally
        {
            // 準備の口を表示の通りへ戻す
            GarmentAssets.Building = false; _keepPoses = false;
            // Clearing the overrides lets later scene openings follow the on-screen selection
            // again.
            _overrideBody = null; _overrideGarments = null; _overrideSteps = null;
        }
        Log($"[Assets] 一覧: {manifest}（OK {ok}・不合格 {rejected}・NG {ng}・{total.Elapsed.TotalMinutes:0.0} 分）");
        // DONE is written only once the loop has finished without an exception escaping, and it
        // records the three counts.
        await File.WriteAllTextAsync(done, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} OK {ok} 不合格 {rejected} NG {ng}\n");
        Log("[Assets] ===== 衣服を前もって作る 終了 =====");
    }
}
