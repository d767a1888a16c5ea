/*
 * Builds every scene actor after the first into its own hidden SceneAssembler and adds the ones
 * that succeed to the crowd; failures come back as localized notes. For each actor, the appearance
 * is resolved and dressed first. Then the body, the per-actor ScenePlayer, the wig, the motion,
 * the garments or shells and cards are loaded in that order, and finally the actor is placed at
 * frame zero. Shared fields (_loadBuilding, _loadExpect, _loadStage, _garmentsWorn, _crowd) record
 * progress. The generation captured at the start lets the loop stop and abandon work once the user
 * has left.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using NorroRia.Appearance;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Utilities;
using LivePlan = NorroRia.Bake.LightGarments.LivePlan;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>場面の 2 人目から後の人物を組み、外見・服・動きを載せて立ち位置へ置く。組めなかった人物は注として返す。</summary>
    private async Task<List<string>> ActorsPassAsync(
        ScenePlayer.Scene scene, string sceneId, string sceneJson,
        IReadOnlyDictionary<string, AudioEnvelope>? envelopes,
        IReadOnlyDictionary<string, int>? groupPriority, bool keepPlans)
    {
        List<string> notes = new();
        // The arguments are stored before any early return, so a later rebuild can replay this
        // pass even when the scene has only one actor.
        _actorsArgs = (scene, sceneId, sceneJson, envelopes, groupPriority);
        ClearCrowd();
        // With keepPlans false, cached plans are dropped before any actor is built.
        if (!keepPlans) _planCache.Clear();
        // Index 0 is never built here, so a scene of zero or one actor returns an empty list after
        // the crowd has been cleared.
        if (scene.Actors.Count <= 1) return notes;
        int count = scene.Actors.Count;
        // The cap counts the first actor too. For example, ATOI_ACTORS_MAX=3 with 5 actors gives
        // count 3, so the loop builds only indices 1 and 2. Values below 1, unparsable values or
        // values of at least count are ignored.
        if (int.TryParse(Environment.GetEnvironmentVariable("ATOI_ACTORS_MAX"), out int cap)
            && cap >= 1 && cap < count)
        {
            notes.Add(Str.Actor_MaxActors(cap, count, cap));
            count = cap;
        }
        // The reference hip height comes from the first motion and is 0 when there are no motions.
        // It is passed to every LoadBodyAsync call.
        float refH = _motions.FirstOrDefault()?.ReferenceHipHeightCm ?? 0f;
        var stopwatch = Stopwatch.StartNew();
        // The generation is captured once. Every Stale(gen) check below compares against this
        // value, so all actors in this pass share one leave signal.
        int gen = _engineGen;
        for (int ai = 1; ai < count; ai++)
        {
            // Checked before each actor, so leaving stops the loop between actors without creating
            // an assembler.
            if (LeaveBakeStopOn && Stale(gen))
            {
                Log($"[Leave] 作品を離れたので {ai + 1} 人目から後は組まない"); return notes;
            }
            ScenePlayer.Actor actor = scene.Actors[ai];
            var watch = Stopwatch.StartNew();
            // The span is disposed at the end of each loop iteration, so it covers the whole build
            // of one actor, including the failure teardown.
            using var _span = OpSpans.Measure($"{actor.Id} を組む");
            var solveSpan = OpSpans.Measure("外見を解く");
            ResolvedAppearance look = ResolveAppearance(actor.Appearance, actor.Id);
            // A crowd override replaces only the wig path and the makeup. Body, face, garments and
            // colors still come from the resolved appearance.
            if (_crowdLook.TryGetValue(actor.Id, out CrowdLook override0))
            {
                look = look with
                {
                    WigPath = override0.Wig, Makeup = override0.Makeup,
                };
            }
            {
                string bodyId0 = look.Pattern.BodyId;
                Task<IReadOnlyList<string>> dressTask = DressedGarmentsAsync(
                    bodyId0, look.Garments, look.Items, actor.Id);
                IReadOnlyList<string> dressedSafe = await dressTask;
                // The comparison is by reference, so any new list instance replaces the garments
                // and clears Steps, even when its contents are equal.
                if (!ReferenceEquals(dressedSafe, look.Garments))
                {
                    look = look with { Garments = dressedSafe, Steps = null };
                }
            }
            solveSpan?.Dispose();
            foreach (string n in look.Notes) notes.Add(Str.Actor_Labeled(actor.Id, n));
            string? garmentMode0 = actor.GarmentMotion.Mode;
            // Null and "light" pass silently. Any other mode only adds a note, and the actor is
            // still built with the light path.
            if (garmentMode0 is not null && garmentMode0 != "light")
                notes.Add(Str.Actor_GarmentModeNotYet(actor.Id, garmentMode0));
            var sc = new SceneAssembler($"Actor{ai + 1}", Log)
            {
                BuildHidden = true,
            };
            _loadBuilding = (actor.Id, sc);
            _loadExpect[actor.Id] = look.Garments.Count;
            _loadStage = actor.Id + "_組み始め";
            sc.HairColor = look.HairColor;
            sc.WigPitchDeg = look.WigPitchDeg;
            // A missing offset tuple gives 0 cm up, 0 cm forward and scale 1, leaving the wig
            // unshifted.
            sc.WigUpCm = look.WigOffset?.Item1 ?? 0f;
            sc.WigFwdCm = look.WigOffset?.Item2 ?? 0f;
            sc.WigScale = look.WigOffset?.Item3 ?? 1f;
            string? loadFail = null;
            try
            {
                var spanBody0 = OpSpans.Measure("体・顔を読む（LoadBodyAsync）");
                (bool ok, string message) = await sc.LoadBodyAsync(look.Pattern, look.Face, look.Makeup, refH);
                spanBody0?.Dispose();
                if (!ok) loadFail = Str.Actor_CantLoadBody(message);
                else
                {
                    // Rest points are captured straight after the body loads, before
                    // EnsureBodyPose or any animation changes the pose.
                    CaptureRestPoints(sc, look.Pattern.BodyId);
                    await LoadShotAsync(actor.Id + "_体", actor.Id, sc);
                    var spanSceneRes = OpSpans.Measure("場面の解決（人ごと、姿勢の表を含む）");
                    // This needs the loaded body's morph names, so it must follow LoadBodyAsync.
                    // Passing ai picks this actor's part of the scene.
                    ScenePlayer actorPlayer = ScenePlayer.Resolve(scene, _motions, groupPriority,
                        sc.MorphNames, ai, envelopes,
                        await PoseTableForAsync(scene), VisemeMap.ForFaceDirectory(look.Face?.DirectoryPath));
                    spanSceneRes?.Dispose();
                    foreach (string note in actorPlayer.Notes) Log($"[Actors] {actor.Id} 注: {note}");
                    // Notes are only logged, while any problem fails the actor. The message
                    // carries the count and the first problem.
                    if (actorPlayer.Problems.Count > 0)
                    {
                        foreach (string problem in actorPlayer.Problems) Log($"[Actors] {actor.Id} 問題: {problem}");
                        loadFail = Str.Actor_SceneProblems(actorPlayer.Problems.Count, actorPlayer.Problems[0]);
                    }
                    else
                    {
                        var spanWig = OpSpans.Measure("カツラを付ける（AttachWig）");
                        (bool wigOk, string wigMessage) = look.WigPath is not null
                            ? sc.AttachWig(look.WigPath) : (true, "カツラなし");
                        spanWig?.Dispose();
                        if (!wigOk) notes.Add(Str.Actor_IdNg(actor.Id, wigMessage));
                        using (OpSpans.Measure("体の静止姿勢（EnsureBodyPose）"))
                            sc.EnsureBodyPose();
                        await LoadShotAsync(actor.Id + "_カツラ", actor.Id, sc);
                        var animator = new SceneAnimator(sc, Log);
                        // The first actor's clips lie in the same folder: each further actor adds its own and clears none.
                        using (var spanPrep = OpSpans.Measure("動きの用意（人ごと）"))
                            await animator.PrepareAsync(actorPlayer, _motions, clearOld: false);
                        // The sit fit needs the prepared animator, so PrepareAsync must finish
                        // first. A non-null fit later supplies the place and enables the
                        // held-garment branch.
                        SitFit? crowdFit = FinishCrowdSit(actor.Id, sc, animator, actorPlayer);
                        string sceneDressNote = "衣服なし";
                        HairHideVolume? actorHair = null;
                        double actorLiftCm = 0;
                        var spanShell0 = OpSpans.Measure("品目の殻を作る（BuildShellsFor）");
                        _garmentsWorn.AddOrUpdate(sc, look.Garments);
                        await EnsureLowerCoverKnownAsync(look.Garments);
                        // Shells need body skinning. An empty result is turned into null, so a
                        // non-null actorShells below always means at least one shell.
                        List<(AppearanceItem, BodyShellBuilder.Shell)>? actorShells = sc.BodySkin is not { } shellBuildSkin
                            ? null
                            : BuildShellsFor(sc, look.Items ?? Array.Empty<JsonNode>(),
                                shellBuildSkin, out actorHair, out actorLiftCm);
                        if (actorShells is not null && actorShells.Count == 0) actorShells = null;
                        bool[]? actorHid0 = actorShells is null || sc.BodySkin is null
                            ? null
                            : HiddenByShells(actorShells, sc.BodySkin.Indices.Length / 3);
                        bool[]? actorHid = actorHid0;
                        if (Environment.GetEnvironmentVariable("ATOI_GARMENT_FIX") == "0")
                            actorHid = null;
                        spanShell0?.Dispose();
                        // Without garments the shell mask is applied directly. With garments it is
                        // merged into one of the garment branches instead.
                        if (look.Garments.Count == 0 && actorHid is not null
                            && actorHid.Any(h => h))
                        {
                            (bool hidOk, string hidMessage) = sc.SetHiddenBodyTriangles(actorHid);
                            Log($"[Actors] {actor.Id} {hidMessage}");
                            if (!hidOk) loadFail = Str.Actor_CantHideSkinUnderShells(hidMessage);
                        }
                        // Exactly one garment branch runs: sitting (held) garments, a failure for
                        // a missing pattern or skinning, or the live plan. The held branch needs
                        // no pattern check.
                        if (look.Garments.Count > 0 && crowdFit is not null && _heldSit
                            && sc.BodySkin is { } heldSkin)
                        {
                            using var spanHeld = OpSpans.Measure("座った形の衣服（PrepareHeldAsync）");
                            (string HeldNote, string? Fail) heldCrowd = await HeldGarmentsCrowdAsync(
                                actor.Id, sc, animator, actorPlayer, look.Pattern.BodyId, heldSkin,
                                look.Garments, crowdFit, sceneId!, look.Steps, actorHid, look.Colors, actorLiftCm);
                            sceneDressNote = heldCrowd.HeldNote;
                            // A held failure is kept only if nothing has failed earlier.
                            if (loadFail is null) loadFail = heldCrowd.Fail;
                        }
                        else if (look.Garments.Count > 0 && !(sc.Pattern is not null && sc.BodySkin is not null))
                        {
                            // The pattern is checked first, so with both missing the reason names
                            // the pattern.
                            string why = sc.Pattern is null ? "型紙が無い" : "体のスキニングが無い";
                            loadFail = Str.Main_GarmentBakeFailed(why);
                        }
                        else if (look.Garments.Count > 0 && sc.Pattern is { } patIn && sc.BodySkin is { } skinIn)
                        {
                            await LoadShotAsync(actor.Id + "_服の前", actor.Id, sc);
                            var spanDress = OpSpans.Measure("衣服の準備（WarmFirstGarmentAsync）");
                            (LivePlan? generatedPlan, bool[]? garmentHidden, string failureReason) =
                                await WarmFirstGarmentAsync(sceneJson, sceneId!, actorPlayer, sc, animator,
                                    patIn.BodyId, skinIn, look.Garments, look.Steps);
                            LivePlan? plan = generatedPlan;
                            // If the plan fails, one fallback outfit is tried with null Steps.
                            // Failure of both leaves plan null and fails the actor below.
                            if (plan is null)
                            {
                                IReadOnlyList<string>? fallback =
                                    await FallbackOutfitAsync(patIn.BodyId, look.Garments);
                                if (fallback is not null)
                                {
                                    Log($"[Dress] {actor.Id} 衣服 {string.Join("+", look.Garments)} を作れない（{failureReason}）→ {string.Join("+", fallback)} で着せる");
                                    (plan, garmentHidden, failureReason)
                                        = await WarmFirstGarmentAsync(sceneJson, sceneId!, actorPlayer, sc, animator,
                                            patIn.BodyId, skinIn, fallback, null);
                                    if (plan is not null)
                                    {
                                        failureReason = $"{string.Join("+", fallback)} に替えた・{failureReason}";
                                        _garmentsWorn.AddOrUpdate(sc, fallback);
                                    }
                                }
                            }
                            spanDress?.Dispose();
                            // The garment mask and the shell mask are combined so that one
                            // SetHiddenBodyTriangles call covers both.
                            bool[]? garmentHide = OrHidden(garmentHidden, actorHid);
                            if (plan is null)
                            {
                                sceneDressNote = $"NG 衣服を作れない（{failureReason}）";
                                loadFail = Str.Main_GarmentBakeFailed(failureReason);
                            }
                            else
                            {
                                if (garmentHide is not null && garmentHide.Any(h => h))
                                {
                                    (bool hideRegionOk, string hideRegionMessage)
                                        = sc.SetHiddenBodyTriangles(garmentHide);
                                    Log($"[Actors] {actor.Id} {hideRegionMessage}");
                                    if (!hideRegionOk)
                                        loadFail = Str.Actor_CantHideSkinUnderClothes(hideRegionMessage);
                                }
                                // Fabric work and adding garments run only if hiding the skin did
                                // not fail.
                                if (loadFail is null)
                                {
                                    IReadOnlyDictionary<string, (float, float, float)>? actorColors = look.Colors;
                                    IReadOnlyDictionary<string, NorroRia.Pattern.Fabric.FabricChoice>? actorFabrics = look.Fabrics;
                                    await LoadShotAsync(actor.Id + "_柄の前", actor.Id, sc);
                                    using (var spanFabric0 = OpSpans.Measure("柄の用意（裏で待つ）"))
                                    {
                                        // Task.Run with an async lambda returns the inner task, so
                                        // this await waits for the texture work to finish, not
                                        // just to start.
                                        await Task.Run(() => NorroRia.Rbfx.SceneAssembler.PrepareLiveTexturesAsync(plan, true));
                                        await PrepareFabricTilesAsync(actorFabrics);
                                    }
                                    var spanLiveAdd = OpSpans.Measure("衣服を場面に作る（AddLiveGarments）");
                                    (bool liveOk, string liveMessage) = sc.AddLiveGarments(
                                        plan, id => ColorFor(id, actorColors), id => FabricFor(id, actorFabrics));
                                    spanLiveAdd?.Dispose();
                                    // For example, a failed add with message M and reason R gives
                                    // "NG M（R）".
                                    sceneDressNote = (liveOk ? "" : "NG ") + liveMessage
                                        + "（" + failureReason + "）";
                                    if (!liveOk) loadFail = Str.Main_GarmentBakeFailed(liveMessage);
                                }
                            }
                        }
                        // This throw is caught by the leave filter below, so the actor is
                        // abandoned rather than reported as a failure.
                        if (LeaveBakeStopOn && Stale(gen))
                            throw new OperationCanceledException("作品を離れた");
                        var spanAttach = OpSpans.Measure("殻・カードを付ける・持ち上げ");
                        // Shells are attached from the rest pose, and only then is the lift
                        // applied. The hair-hide message is appended only when it succeeds.
                        if (loadFail is null && actorShells is not null && sc.BodySkin is { } shellSkin)
                        {
                            sc.EnsureBodyPose();
                            List<string> shellParts = actorShells.Select(x => AddShellPart(sc, x.Item1, x.Item2))
                                .Select(r => (r.Item1 ? "" : "NG ") + r.Item2).ToList();
                            ApplyActorLift(sc, shellSkin, actorLiftCm);
                            (bool hairHideOk, string hairHideMessage) = sc.SetHairHide(actorHair);
                            sceneDressNote = $"{sceneDressNote}／品目 {string.Join("＋", actorShells.Select(x => x.Item1.Id).Distinct())}：{string.Join("／", shellParts)}" + (sc.ActorLiftCm > 0 ? $"・持ち上げ {sc.ActorLiftCm:F2}cm" : "")
                                + (hairHideOk ? $"・{hairHideMessage}" : "");
                        }
                        // Cards are built from the raw items and attached after shells. Each
                        // failed card is marked "NG" in the note without failing the actor.
                        if (loadFail is null && look.Items is { Count: > 0 } cardItems)
                        {
                            sc.EnsureBodyPose();
                            List<string> cardParts = BuildCards(cardItems)
                                .Select(x => AddCardsPart(sc, x.Item1, x.Item2))
                                .Select(r => (r.Item1 ? "" : "NG ") + r.Item2).ToList();
                            if (cardParts.Count > 0) sceneDressNote += "／" + string.Join("／", cardParts);
                        }
                        spanAttach?.Dispose();
                        if (loadFail is null)
                            using (OpSpans.Measure("立ち位置へ置いて最初の姿勢"))
                            {
                                sc.EnsureBodyPose();
                                // The place comes from the sit fit, then from the actor's own
                                // place, and otherwise from the origin.
                                sc.ActorPlace = crowdFit?.Place ?? actor.Place ?? ScenePlayer.Place.Origin;
                                var sceneBox = _scene.StageSet;
                                if (sceneBox?.HasGroundShadow == true)
                                {
                                    // The shadow slot is indexed by ai. If it cannot be added,
                                    // that is only logged and the actor is still placed.
                                    if (sceneBox.EnsureShadowSlot(ai, out string shadowFail))
                                        sc.ShareStageSet(sceneBox, ai);
                                    else Log($"[Actors] {actor.Id}：接地影の板を足せない（{shadowFail}）");
                                }
                                // The player is evaluated at its start, and body, garment and
                                // shadow are each updated once, so the actor first appears in a
                                // consistent pose.
                                animator.Apply(actorPlayer.Evaluate(0, 0, null, 0, 1, 0));
                                sc.ApplyBodyPoseNow();
                                sc.UpdateGarment(0);
                                sc.UpdateGroundShadow();
                                sc.LiveDeferred = true;
                                _scene.LiveDeferred = true;
                                sc.BuildHidden = false;
                                // The label joins body, face, wig file name and makeup, using
                                // defaults where one is missing. The last flag is true only if
                                // some body triangle is hidden.
                                _crowd.Add(new ExtraActor(actor.Id, sc, animator, actorPlayer, look.Pattern.BodyId,
                                    $"{look.Pattern.BodyId}・{look.Face?.DisplayName ?? "顔なし"}・{(look.WigPath is null ? "カツラなし" : Path.GetFileNameWithoutExtension(look.WigPath))}・{look.Makeup?.Name ?? "メイクなし"}",
                                    actor.Appearance.Items, actorHid is not null && actorHid.Any(h => h)));
                                _crowdInit = RbfxInitCount;
                                await LoadShotAsync(actor.Id + "_組んだ", null, null);
                                Log($"[Actors] {actor.Id}（{ai + 1} 人目）を組んだ {watch.Elapsed.TotalSeconds:0.0} 秒：{_crowd[^1].Label}／立ち位置 {sc.ActorPlace}／{sceneDressNote}／{sc.FaceNote}");
                            }
                    }
                }
            }
            catch (Exception expBuild) when (LeaveBakeStopOn && Stale(gen))
            {
                sc.Abandon();
                _loadBuilding = null;
                Log($"[Leave] 作品を離れたので {actor.Id} を組むのをやめた（{expBuild.GetType().Name}）");
                return notes;
            }
            catch (Exception expBuild)
            {
                // Any other exception becomes an ordinary failure. The full exception goes to the
                // log, and only its message goes into the note.
                loadFail = Str.Actor_Exception(expBuild.Message);
                Log($"[Actors] {actor.Id} 例外: {expBuild}");
            }
            // A failure found while leaving is discarded silently rather than reported.
            if (loadFail is not null && LeaveBakeStopOn && Stale(gen))
            {
                sc.Abandon();
                _loadBuilding = null;
                Log($"[Leave] 作品を離れたので {actor.Id} を捨てた（{loadFail}）");
                return notes;
            }
            if (loadFail is not null)
            {
                notes.Add(Str.Actor_IdNg(actor.Id, loadFail));
                Log($"[Actors] NG {actor.Id}（{ai + 1} 人目）：{loadFail}");
                // Teardown removes garments, then the wig, then the body. Its exceptions are
                // swallowed, so one broken actor cannot stop the loop.
                try
                {
                    sc.RemoveGarment();
                    sc.RemoveWig();
                    sc.DestroyBody();
                }
                catch
                {
                }
            }
            _loadBuilding = null;
        }
        if (_crowd.Count > 0)
        {
            // The summary runs only if at least one actor was built. The +1 counts the first
            // actor, which is not built here.
            Log($"[Actors] 場面の人物 {scene.Actors.Count} 人のうち {_crowd.Count + 1} 人を組んだ（{stopwatch.Elapsed.TotalSeconds:0.0} 秒）：{ProcessMemory.Describe()}");
        }
        return notes;
    }

    // 2 人目からの人の座りを、その人の体で測って仕上げる（座らない人は null）
    private SitFit? FinishCrowdSit(string id, SceneAssembler sc, SceneAnimator animator, ScenePlayer player)
    {
        if (!_crowdSitPlans.TryGetValue(id, out var plan)) return null;
        var fit = MeasureSit(plan, sc, animator, player);
        if (fit == null) { Log($"[Sit] 注: {id} の体のスキニングが無いので測れない"); return null; }
        sc.SitLiftCm = fit.LiftCm;
        LogSitFit(fit, id);
        return fit;
    }
}
