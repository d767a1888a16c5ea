/*
 * Prepares the first actor's garment plan and the mask of body faces hidden under clothes, trying
 * sources in order and returning at the first hit. It first reuses the plan already loaded for the
 * current scene, then the in-memory _planCache, then pre-built assets, then the per-scene cache,
 * and finally builds on the device. Every hit from a later source and every device build is
 * written into _planCache under memoryKey, so a repeat call returns early. A device build also
 * saves the hidden mask in the scene directory and, when possible, saves the whole result to the
 * per-scene cache.
 */
using NorroRia.Appearance;
using NorroRia.Bake;
using static NorroRia.Bake.LightGarments;
using NorroRia.Motion;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using Colors = Microsoft.Maui.Graphics.Colors;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.Devices;

namespace NorroRia.Pages;

#pragma warning disable CA1416

public partial class DemoPage : RbfxHostPage
{
    // 1 人目の服の準備。メモリ → 前もって作った衣服 → 場面ごとの控え → 端末で作る、の順に探す
    private async Task<(LivePlan Plan, bool[] Hidden, string Status)> WarmFirstGarmentAsync(
        string sceneJson, string sceneId, ScenePlayer player,
        SceneAssembler sc, SceneAnimator animator,
        string bodyId, BodySeedSkin.Result bodySkin,
        IReadOnlyList<string> garments, IReadOnlyDictionary<string, string> steps)
    {
        var lightLevel = LightLevel;
        // 手続きを読んだか確かめる
        await GarmentSteps.EnsureLoadedAsync(Log);
        var flare = FlareFor(garments);
        var stepTag = GarmentSteps.Tag(garments, steps);
        // The light level is cast to its number, so body "A", garments x and y, flare f, level 2
        // and tag t give "A|x+y|f|L2|t".
        var memoryKey = $"{bodyId}|{string.Join("+", garments)}|{flare}|L{(int)lightLevel}|{stepTag}";

        // 同じ体型・同じ服・同じ手続きなら、できている準備をそのまま使う
        if (_lastLivePlan is { } saved && _scene.Pattern?.BodyId == bodyId &&
            ((IEnumerable<string>)garments).SequenceEqual(_garments.Where(g => !string.IsNullOrWhiteSpace(g))) &&
            stepTag == GarmentSteps.Tag(_garments, _garmentSteps))
            return (saved, _lastClothHidden ?? _lastHiddenBody, "1 人目の準備を共有");

        // Unlike the check above, which compares against the current scene's body, garments and
        // steps, this lookup uses only the built key.
        if (_planCache.TryGetValue(memoryKey, out var warm))
            return (warm.Item1, warm.Item2, "同じ体型・衣服の準備を共有");

        var sw = Stopwatch.StartNew();
        var leadIn = PoseLeadInFrames;

        // 作るスレッドの数（EVSALIA_BAKE_THREADS で変えられる）
        var threads = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_BAKE_THREADS"), out var n)
            ? n : Math.Min(8, Environment.ProcessorCount);

        // 場面・服・見え方の準備・動かす長さ・明るさ・手続きが変わったら控えは捨てる
        var bakerVersion = "bake-2026-10-07j";
        // Scene JSON, lead-in frames, flare, plan tag, light level and step tag all go into the
        // key; "|steps:" is added only when the tag is non-empty, so a change to any of them gives
        // a new key and directory.
        var cacheKey = BakeStore.Key(sceneJson, bodyId, garments, leadIn,
            $"{flare}{GarmentBaker.PlanTag(garments)}|light-2026-10-23a|L{(int)lightLevel}{(stepTag.Length > 0 ? "|steps:" + stepTag : "")}");
        var sceneDir = BakeStore.Dir(bodyId, sceneId, garments, cacheKey, $"light-L{(int)lightLevel}");

        var baker = Stoppable(new GarmentBaker(bodyId, bodySkin, threads) { Log = Log, CacheDir = BakeStore.CacheDir });

        var set = GarmentAssets.SetName(garments, lightLevel, stepTag);
        string? liveKey = null;
        string? cacheLiveKey = null;
        string[]? stepNames = null;
        // Assets are read only when enabled and not being built; otherwise liveKey stays null,
        // which also turns off the per-scene cache below.
        if (GarmentAssets.Enabled && !GarmentAssets.Building)
        {
            (liveKey, stepNames) = await GarmentAssets.KeyAsync(bodyId, baker.BodyKey, garments, lightLevel,
                n => OverridesFor(n, garments, steps));
            if (!GarmentLiveCache.SkipAssets)   // EVSALIA_GARMENT_ASSETS=skip ならこの箱を開けない
            {
                // On a hit the plan is stored under memoryKey before returning, so the next call
                // stops at the dictionary lookup.
                var l = await GarmentAssets.TryLoadAsync(bodyId, garments, lightLevel, liveKey, Log, stepTag);
                if (l is not null)
                {
                    _planCache[memoryKey] = (l.Plan, l.Hidden);
                    return (l.Plan, l.Hidden, $"前もって作った衣服を読んだ {l.ReadMs:0}ms（{l.Source}・1 フレーム {l.Plan.MsPerFrame:0.00}ms）");
                }
            }
            Log($"[Assets] {bodyId}/{set}：前もって作った衣服が無い（鍵 {liveKey}{(GarmentLiveCache.SkipAssets ? "、EVSALIA_GARMENT_ASSETS=skip で読まない" : "")}）");
        }

        // 場面ごとの控え。古いものを捨ててから読む
        if (liveKey is not null && GarmentLiveCache.Enabled)
        {
            // Stale entries are purged before the load, and both steps run on the thread pool.
            await Task.Run(() => GarmentLiveCache.PurgeStale(Log));
            cacheLiveKey = GarmentLiveCache.Key(liveKey, cacheKey);
            if (await Task.Run(() => GarmentLiveCache.TryLoad(bodyId, set, cacheLiveKey, Log)) is { } l)
            {
                _planCache[memoryKey] = (l.Plan, l.Hidden);
                return (l.Plan, l.Hidden, $"場面ごとの控えを読んだ {l.ReadMs:0}ms（場面 {l.Meta.Scene}・{l.Meta.BuiltOn} で {l.Meta.Created:yyyy-MM-dd HH:mm} に作った・検査なし・1 フレーム {l.Plan.MsPerFrame:0.00}ms）");
            }
            Log($"[Assets] {bodyId}/{set}：場面ごとの控えも無い（場面 {sceneId}・鍵 {cacheLiveKey}）。端末で作る");
        }
        else if (liveKey is not null) Log($"[Assets] {bodyId}/{set}：端末で作る（場面ごとの控えは使わない）");

        // 端末で作る
        var list = new List<GarmentBaker.Garment>();
        // Garments are prepared one after another in input order, each with its own overrides.
        foreach (var name in garments)
            list.Add(await baker.PrepareAsync(name, OverridesFor(name, garments, steps)));
        // The stopwatch started before the lookups, so this time includes them as well as
        // preparation.
        var prepareSeconds = sw.Elapsed.TotalSeconds;

        // Poses are recorded over the lead-in and the sampled frames, then the body is put back at
        // rest before the plan is built.
        var poses = RecordPoses(leadIn, HideSampleFrames(player, EdgeWatchFrames), sc, animator, player);
        PutBodyAtRest(sc);
        // Without a rig definition, axes is null and the plan is built without bone axes.
        var axes = _rigdef is { } rdef ? RigLandmarks.BoneAxes(rdef, RigLandmarks.Evaluate(bodySkin, rdef)) : null;
        var plan = await LightGarments.BuildPlanAsync(list, lightLevel,
            [.. bodySkin.Bones.Select(b => b.Name)], baker.Body, poses, Log, axes);

        // 服の下に隠れる体の面を割り出す（EVSALIA_GARMENT_FIX=0 で切る）
        bool[]? hidden = null;
        // Any value other than "0", including an unset variable, turns the mask on.
        if (Environment.GetEnvironmentVariable("EVSALIA_GARMENT_FIX") != "0")
        {
            // A mask already saved for this scene directory is reused; otherwise it is worked out
            // from layers baked in the A pose.
            hidden = BakeStore.TryLoadHiddenBody(sceneDir);
            if (hidden is null)
            {
                var layers = BakeLayers(garments, plan.APoseBakes(), plan);
                var (keep, line) = await Task.Run(() => BakeCheck.HiddenBody(bodySkin, layers));
                Log("[Actors] " + bodyId + "：" + line);
                BakeStore.SaveMeta(sceneDir, new
                {
                    key = cacheKey, version = bakerVersion, mode = $"light-L{(int)lightLevel}", live = true,
                    scene = sceneId, body = bodyId, garments, leadIn, flare, created = DateTime.UtcNow,
                    seconds = sw.Elapsed.TotalSeconds, threads, extra = true,
                });
                // Meta is written before the mask, and the mask is also kept for this call's
                // result.
                BakeStore.SaveHiddenBody(sceneDir, keep);
                hidden = keep;
            }
        }

        // The plan is cached even when hidden is null.
        _planCache[memoryKey] = (plan, hidden);

        // 作ったものを場面ごとの控えへ残す
        if (cacheLiveKey is not null && hidden is not null)
        {
            // Reached only when the per-scene cache key exists and a mask is available, so turning
            // the mask off means nothing is saved.
            var meta = new GarmentAssets.Meta(cacheLiveKey, bodyId, garments.ToArray(), set, (int)lightLevel,
                "bake-2026-10-07j", "light-2026-10-23a", "garment-assets-2026-10-23a", "", baker.BodyKey,
                stepNames ?? Array.Empty<string>(), sceneId, DateTime.UtcNow,
                $"{DeviceInfo.Current.Model} {DeviceInfo.Current.Platform} {(IsReleaseBuild ? "Release" : "Debug")}",
                plan.BuildSeconds, plan.MsPerFrame, plan.Garments.Select(g => g.Verts).ToArray(), 0L, "",
                "端末で作った控え（検査なし）", plan.Note, null, null);
            var keepBody = hidden;
            await Task.Run(() => GarmentLiveCache.Save(bodyId, set, cacheLiveKey, plan, keepBody, meta, Log));
        }

        // Invariant culture keeps a dot as the decimal point; the total, preparation and plan
        // build seconds are reported separately.
        return (plan, hidden, string.Format(CultureInfo.InvariantCulture,
            "準備 {0:0.0} 秒（型紙と収束 {1:0.0}・毎フレームの準備 {2:0.0}、1 フレーム {3:0.00}ms）",
            sw.Elapsed.TotalSeconds, prepareSeconds, plan.BuildSeconds, plan.MsPerFrame));
    }
}
#pragma warning restore CA1416
