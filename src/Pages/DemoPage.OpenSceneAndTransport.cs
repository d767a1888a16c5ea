/*
 * Opens a scene in a fixed series of stages: it re-checks a received package's signature, fills
 * and loads speech, aligns dialogue to the audio, and picks the appearance and garments. It then
 * plans blocking, resolves and prepares motion, adds the stage set and slides, dresses the first
 * actor from baked garments, then adds further actors, the camera and lighting. An open-sequence
 * number and the captured engine generation let each await point notice that a newer open or an
 * engine change has overtaken this one, and bail out with false. The body stays hidden through
 * `_scene.BuildHidden` until the first actor is dressed. Baked garments are located by a key built
 * in BakeStoreFor, and the play, pause, stop and rewind handlers share `_running`, `_clock` and
 * `_lastCut`.
 */
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Presentation;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Utilities;

namespace NorroRia.Pages;

/// <summary>
/// 場面を開いて体と服を着せる・焼いた服の置き場・再生の操作。
/// </summary>
public partial class DemoPage
{
    /// <summary>場面を開き、体と服を着せて再生できるようにする。開けたら true。</summary>
    private async Task<bool> OpenSceneAsync(string? sceneId = null)
    {

        // A null id falls back to DefaultSceneId, so every later step works with a concrete id.
        sceneId ??= DefaultSceneId;
        // 作品の一覧を読み込んでおく。
        await StudioCatalog.LoadAsync();
        // 届いた作品は、署名を確かめ直す。
        if (PresPack.IsReceived(sceneId))
            await PresSignCurrent.RefreshInstalledAsync(PresPack.KeyOfScene(sceneId));
        // 開く前に署名を確かめ、要求モードで通らなければ開かない。
        if (PresPack.IsReceived(sceneId))
        {
            // A null result means there is nothing to report. A refusal is only logged unless the
            // mode is Require, in which case opening stops before any page state is changed.
            var pre = PresSign.CheckInstalled(PresPack.KeyOfScene(sceneId));
            if (pre is not null)
            {
                PackLog(pre.Refused is { } rej ? $"開く前の署名：通らない {rej.Code}・{rej.Message}（{PresSign.CurrentMode}）"
                                               : "開く前の署名：" + pre.Info.Text);
                if (pre.Refused is { } r && PresSign.CurrentMode == PresSign.Mode.Require)
                {
                    SetStatus(Str.Pres_Refused(PresSign.UserMessage(r)), false);
                    return false;
                }
            }
        }
        // The issuer is worked out now but shown only after a successful open, because OpenIssuer
        // is cleared just below and set again near the end, so a failed open shows no issuer.
        var issuer = PresPack.IsReceived(sceneId) ? PresSign.IssuerOf(PresPack.KeyOfScene(sceneId)) : null;

        // 発行元は開けてから見せる。
        OpenIssuer = null;
        _requestedSceneId = sceneId;
        // Each call takes a new number. The finally block compares it with `_openSeq` to decide
        // whether this call is still the latest and may touch the hidden flag and the open button.
        var openSeq = ++_openSeq;
        _editHistory = null; _editHistorySceneId = null;
        _pierceMarks.Clear();
        // Crowd looks and the picked actor are reset only when `_keepLook` is null; otherwise they
        // carry over to the new scene.
        if (_keepLook is null)
        {
            _crowdLook.Clear();
            _pickActor = 0;
        }
        if (_editForcedLight) { _editForcedLight = false; _uiGarmentMode = null; }
        // This return comes before `_opsInFlight` is raised and before the try, so nothing in
        // finally runs for it.
        if (_leaving && LeaveGateOn)
        {
            Log("[Leave] 頁を移る途中なので場面「" + sceneId + "」を開かない");
            return false;
        }
        // The generation is captured once; Stale(gen) after later awaits drops the open if the
        // engine changed meanwhile.
        var gen = _engineGen;
        // Raised here and lowered in finally, so every exit from the try block keeps the count
        // balanced.
        _opsInFlight++;
        OpenSceneButton.IsEnabled = false;
        LoadFramesBegin(sceneId);
        // 開け方の計測（EVSALIA_OPEN_SPANS=1）。
        var openSpans = Environment.GetEnvironmentVariable("EVSALIA_OPEN_SPANS") == "1" && !OpSpans.On;
        if (openSpans) OpSpans.Start();
        bool gaveUp = false;
        ScenePlayer? ours = null;
        // True once another open has begun or the engine changed: this open then gives up and
        // leaves the body hidden for the open that took over.
        bool ReturnHiddenIfDone()
        {
            if (openSeq == _openSeq && !Stale(gen)) return false;
            gaveUp = true;
            Log("[Scene] 場面「" + sceneId + "」を開く途中で別の場面を開き始めたのでやめた");
            return true;
        }
        try
        {
            await ReloadDownloadsIfChangedAsync();
            await PresActivateAsync(sceneId);
            // Starter assets are reinstalled when not yet done or not up to date, and appearances
            // are rescanned so the new files are picked up.
            if (!StarterAssets.Done || !await StarterAssets.UpToDateAsync())
            {
                await StarterAssets.EnsureInstalledAsync(m => Log(m));
                RescanAppearances();
            }

            var span = OpSpans.Measure("場面のファイル・録音・外見を選ぶ");
            var path = await EnsureSceneFileAsync(sceneId);
            var sceneJson = await File.ReadAllTextAsync(path);
            // The untransformed text is kept apart: it is stored as the raw scene and handed to
            // StudioSceneOpened, while later rewrites go into `sceneJson`.
            var rawJson = sceneJson; // 畳み込みの前の原本。
            sceneJson = ApplyFaceVisit(sceneId, sceneJson);
            _blockingScene = WantsBlocking(sceneJson);
            ResetBlocking();

            // The predicate turns true once another open has begun. A null result means speech
            // filling stopped, so this open ends.
            var speech = await FillSpeechAsync(sceneJson, Path.GetDirectoryName(SceneFilePath(sceneId))!, () => _openSeq != openSeq);
            if (speech is null) return false;
            SpeechCreditForCheck = string.Join("・", speech.Applied.Select(sp => sp.Credit));
            foreach (var sp in speech.Applied)
                Log($"[Speech] 録音「{sp.AudioId}」：{sp.Lines} 文・{sp.DurationSeconds:0.00}秒 {sp.Wav}・{sp.Visemes}（{sp.EngineVersion}）。クレジット：{sp.Credit}");
            // Any speech problem clears `_player` and aborts, reporting the count and the first
            // problem.
            if (speech.Problems.Count > 0)
            {
                foreach (var p in speech.Problems) Log("[Scene] 問題: " + p);
                SetStatus(Str.Main_SceneProblems(speech.Problems.Count, speech.Problems[0]), false);
                _player = null;
                return false;
            }
            if (speech.Json is not null) sceneJson = speech.Json;
            var scene = ScenePlayer.Parse(sceneJson);
            // Envelopes are keyed by audio id and are reused by the aligner, by Resolve, by the
            // sounds and by the blocking reload below.
            var (envelopes, audioNotes) = await LoadAudioAsync(sceneId, scene);
            if (Stale(gen)) return false;
            await RefreshVoiceCreditsAsync(sceneId, scene, speech.Applied.Select(sp => sp.Credit));
            if (Stale(gen)) return false;

            // 声の長さから、台詞の区切りを測って場面に足す。
            var (filled, alignments) = ScriptAligner.FillSceneJson(sceneJson, id => envelopes.TryGetValue(id, out var e) ? e.RmsDb : null);
            _lastAlignments = alignments;
            if (filled is not null)
            {
                foreach (var (clipId, al) in alignments)
                    Log($"[Align] 録音「{clipId}」の文の区切り：{ScriptAligner.Describe(al)}（縁 {al.EdgeDb:0.0}dBFS）");
                sceneJson = filled;
                scene = ScenePlayer.Parse(sceneJson);
                // Each alignment note is tagged with its clip id before joining the other notes.
                audioNotes.AddRange(alignments.SelectMany(a => a.Item2.Notes.Select(n => Str.Main_AlignNote(a.Item1, n))));
            }

            var (visScene, visTables) = await WithOwnVisemesAsync(sceneId, scene);
            scene = visScene;
            audioNotes.AddRange(visTables);
            audioNotes.AddRange(await EnsureChainsAsync(scene));
            // With no actors, a blank Appearance still lets SelectAppearance run.
            var appearance = scene.Actors.FirstOrDefault()?.Appearance
                             ?? new ScenePlayer.Appearance(null, null, null, null, [], [], null, null, 0, null, null, null);
            var appearanceNotes = SelectAppearance(appearance, scene.Actors.FirstOrDefault()?.Id);
            // When DressedGarmentsAsync returns a different list, `_garmentSteps` is cleared,
            // because BakeStoreFor tags the bake key with those steps against the current garment
            // list.
            if (scene.Actors.Count > 0 && _overrideGarments is null)
            {
                var pattern = BodyMeshLoader.Patterns[_bodyIndex];
                var primaryGarments = await DressedGarmentsAsync(pattern.BodyId, _garments, _items, "1 人目");
                if (!ReferenceEquals(primaryGarments, _garments))
                {
                    _garments = primaryGarments;
                    _garmentSteps = null;
                }
            }

            var gm = scene.Actors.FirstOrDefault()?.GarmentMotion;
            _sceneGarmentMode = gm?.Mode;
            if (gm?.HasSegments == true)
                appearanceNotes.Add(Str.Main_GarmentSegmentsIgnored(GarmentModeName(GarmentMode)));
            // No scene counts as open from here until success, so the buttons updated next, and
            // any failure, see none.
            _openSceneId = null; // 前に開いていた場面の印を消す。
            _openSceneJson = null;
            UpdateButtons();
            appearanceNotes.AddRange(audioNotes);
            _scenePlace = scene.Actors.FirstOrDefault()?.Place;
            ResetFloorPlanEdits();
            appearanceNotes.AddRange(BeginSit(scene));
            _scene.ActorPlace = EffectivePlace;
            UpdatePlaceControls();
            span?.Dispose(); // 場面を読んで外見を選ぶ 工程

            // It stays hidden until dressing ends; the finally block reveals it only if the first
            // actor was dressed or there is no body.
            _scene.BuildHidden = true; // 服を着せ終えるまでは見せない。
            _primaryDressed = false;
            _hiddenUndressed = false;
            _skinFellBack = false;
            using (OpSpans.Measure("1 人目の体・顔・カツラ（AssembleAsync）"))
            {
                // A failed assembly still calls ReturnHiddenIfDone. Its true result here and at
                // later checks ends the open with false.
                if (!await AssembleAsync()) { ReturnHiddenIfDone(); return false; }
            }
            if (ReturnHiddenIfDone()) return false;

            await LoadShotAsync("a1_体とカツラ");

            if (_blockingScene)
            {
                var (blockedJson, blockNotes) = await PlanBlockingAsync(sceneJson, scene);
                appearanceNotes.AddRange(blockNotes);
                // When blocking rewrote the scene, it is parsed again and visemes are reloaded.
                // Only clips that have a file but no envelope yet are loaded, with the existing
                // envelopes passed in.
                if (!ReferenceEquals(blockedJson, sceneJson))
                {
                    sceneJson = blockedJson;
                    scene = ScenePlayer.Parse(sceneJson);
                    (visScene, visTables) = await WithOwnVisemesAsync(sceneId, scene);
                    scene = visScene;
                    if (scene.Audio.Any(a => a.File.Length > 0 && !envelopes.ContainsKey(a.Id)))
                        appearanceNotes.AddRange((await LoadAudioAsync(sceneId, scene, envelopes)).Item2);
                    _scenePlace = scene.Actors.FirstOrDefault()?.Place;
                    _scene.ActorPlace = EffectivePlace;
                }
            }

            var span2 = OpSpans.Measure("場面の解決（1 人目、姿勢の表を含む）");
            var groupPriority = await LoadGroupPriorityAsync();
            // Resolution combines the motions, group priority, the body's morph names, the
            // envelopes, the pose table and the viseme map of the current face.
            var player = ScenePlayer.Resolve(scene, _motions, groupPriority, _scene.MorphNames, 0, envelopes, await PoseTableForAsync(scene), VisemeMapForFace(_faceId));
            span2?.Dispose();
            Log("[Scene] " + path + " を解決した：\n" + player.Describe());
            foreach (var note in player.Notes.Concat(appearanceNotes))
                Log("[Scene] 注: " + note);
            // Resolve problems abort just like speech problems, leaving no player.
            if (player.Problems.Count > 0)
            {
                foreach (var p in player.Problems) Log("[Scene] 問題: " + p);
                SetStatus(Str.Main_SceneProblems(player.Problems.Count, player.Problems[0]), false);
                _player = null;
                return false;
            }

            var span3 = OpSpans.Measure("動きの用意（1 人目）");
            var prepared = await _animator.PrepareAsync(player, _motions, includeNeck: true);
            span3?.Dispose(); // 準備する
            // If the engine changed during preparation, the result is dropped before it becomes
            // `_player`.
            if (Stale(gen)) return false;

            _player = ours = player;
            PrepareSounds(sceneId, player.Source, envelopes);
            // The clock and last cut are reset, and the slider spans the scene length.
            // `_camAnchors` is cleared so the camera step below rebuilds it.
            _clock = 0;
            _lastCut = null;
            SceneSlider.Maximum = player.LengthSeconds;
            _camAnchors = null;
            FinishSit();
            FinishBlocking();

            await LoadShotAsync("a1_場面を当てた");

            using (OpSpans.Measure("撮影セット"))
                appearanceNotes.AddRange(await ApplyStageSetAsync(scene));
            using (OpSpans.Measure("スライド"))
                appearanceNotes.AddRange(await LoadSlidesAsync(player.Source, sceneId, player.LengthSeconds, false));
            PreparePresenter(player.Source);
            if (Stale(gen)) return false;
            await LoadShotAsync("a1_セットの後");

            using (OpSpans.Measure("1 人目の衣服・品目（BakeGarmentsAsync）"))
            {
                // Dressing runs only with baked garments enabled. A failure that set `_bakeGaveUp`
                // marks this sequence as given up in finally.
                if (UseBakedGarments
                    && !await DressPrimaryAsync(sceneId, sceneJson, player, appearanceNotes))
                {
                    if (_bakeGaveUp) gaveUp = true;
                    return false;
                }
            }
            if (ReturnHiddenIfDone()) return false;
            await PresActorSwapWhileHiddenAsync();
            _primaryDressed = true;
            _scene.BuildHidden = false; // 服まで着せ終えてから出す。
            await LoadShotAsync("a1_服の後");
            // 複数人なら、2 人目以降の外見と動きも読んで揃えて動かす。
            if (scene.Actors.Count > 1)
            {
                using (OpSpans.Measure("2 人目以降（AddSceneActorsAsync）"))
                    appearanceNotes.AddRange(await ActorsPassAsync(scene, sceneId, sceneJson, envelopes, groupPriority, false));
                if (ReturnHiddenIfDone()) return false;
            }

            using (OpSpans.Measure("カメラの目印・構図"))
            {
                // The camera is prepared again when there are no anchors, when extra actors exist,
                // or when the actor lift has moved more than 0.01 cm from the lift the anchors
                // were made for.
                if (_camAnchors is null || _crowd.Count > 0 || Math.Abs(_scene.ActorLiftCm - _camAnchorsLiftCm) > 0.01)
                    appearanceNotes.AddRange(PrepareSceneCamera());
            }

            using (OpSpans.Measure("照明を置き直す"))
                ApplyLightingNow();

            using (OpSpans.Measure("演者の最初の描画（シェーダーの翻訳）")) await WaitForFirstDrawAsync(2);

            await LoadShotAsync("開いた");
            if (ReturnHiddenIfDone()) return false;
            // Clearing the flag after logging stops the finally block from stopping the
            // measurement a second time.
            if (openSpans) { openSpans = false; LogOpenSpans(sceneId, OpSpans.NowMs, OpSpans.Stop()); }
            _openSceneId = sceneId; // タップで服を作る対象になる場面を記録する。
            _openSceneJson = sceneJson;
            _openSceneRawJson = rawJson;
            RefreshTopName();
            StudioSceneOpened(sceneId, rawJson);
            TailorSceneOpened(sceneId);
            UpdateExportButtons();
            // Received packages can be opened but not edited.
            EditButton.IsEnabled = !PresPack.IsReceived(sceneId); // 届いた作品は編集させない。
            UpdatePicks();
            OpenIssuer = issuer;
            if (issuer is not null)
                PackLog("発行元を見せる：" + issuer.Text);
            var counts = OpenCountsText(player, prepared, appearanceNotes);
            // The issuer prefix is joined with " · " in English and "／" otherwise; with no issuer,
            // the prefix is empty.
            SetStatusWithDev((issuer is null ? "" : PresSign.IssuerText(issuer) + (Str.IsEnglish ? " · " : "／"))
                             + Str.Main_SceneOpened(ShownSceneName(sceneId), player.LengthSeconds),
                "作品「" + sceneId + "」" + counts, true);
            LogOpenedCaptionLanguage(sceneId, player);
            ours = null; // 開けたので、この場面の演者をそのまま残す。
            return true;
        }
        catch (Exception ex)
        {
            // When the leave gate is on and ReturnHiddenIfDone reports true, the exception is only
            // logged and no status is shown.
            if (LeaveBakeStopOn && ReturnHiddenIfDone())
            {
                Log($"[Leave] 離れた作品「{sceneId}」の例外は出さない：{ex.GetType().Name} {ex.Message}");
                return false;
            }
            SetStatus(Str.Main_SceneOpenFailed(ex.Message), false);
            Log($"[Demo] 場面を開けなかった（詳細）: {ex}");
            return false;
        }
        finally
        {
            // `_openGaveUpSeq` keeps the highest sequence that gave up; Math.Max stops an older
            // call that ends late from lowering it (with 6 recorded, a finishing call 5 leaves it
            // at 6).
            if (gaveUp || openSeq != _openSeq || Stale(gen))
                _openGaveUpSeq = Math.Max(_openGaveUpSeq, openSeq);
            if (openSpans) OpSpans.Stop(); /* 途中で抜けたら計測を閉じる */
            // Only the latest open may reveal the body or re-enable the button, so a superseded
            // call leaves the newer open's state alone.
            if (openSeq == _openSeq) /* 待つ間に別の場面を開き始めていたら触らない */
            {
                // Without a dressed first actor, a body stays hidden until a later open dresses
                // it.
                if (_primaryDressed || !_scene.HasBody) _scene.BuildHidden = false;
                else Log("[Dress] 開けなかった：1 人目は服を着せ終えていないので見せない（次に開いて着せた時に見せる）");

                OpenSceneButton.IsEnabled = true;
            }

            // 開けずに抜けた時は、この呼び出しが置いた演者を残さない。
            if (ours is not null && ReferenceEquals(_player, ours)) _player = null;
            // Closes the frame loading begun by LoadFramesBegin, on every path through the try.
            LoadFramesOpened();
            _opsInFlight--;
        }
    }

    /// <summary>
    /// The handler returns at once on a locked tier; otherwise it stores the save task in `_uiTask`
    /// before awaiting it.
    /// </summary>
    private async void OnSaveSceneClicked(object? sender, EventArgs e)
    {
        if (TierLocked(Feature.CreateScene)) return;
        await (_uiTask = SaveSceneAsync());
    }

    /// <summary>焼いた服の置き場（<see cref="BakeStoreFor"/> の置き場）。</summary>
    private string BakeDirFor(string bodyId, string sceneId, string sceneJson, IReadOnlyList<string> garments)
        => BakeStoreFor(bodyId, sceneId, sceneJson, garments).dir;

    /// <summary>裾の広がり角（度）：環境変数 EVSALIA_SKIRT_FLARE があればその値、
    /// 無ければスカートに他の服を重ねる時は 180、それ以外は 270。</summary>
    private static string FlareFor(IReadOnlyList<string> garments)
    {
        // A non-empty variable always wins. Otherwise ["skirt","blouse"] gives "180", while
        // ["skirt"] or ["blouse"] gives "270".
        var v = Environment.GetEnvironmentVariable("EVSALIA_SKIRT_FLARE");
        return !string.IsNullOrEmpty(v) ? v
            : garments.Contains("skirt") && garments.Count > 1 ? "180" : "270";
    }

    /// <summary>服 <paramref name="g"/> の上書き：工程の上書きに、スカートの広がり角（<see cref="FlareFor"/>）と
    /// 「g.」で始まる操作の上書きを足す。</summary>
    private Dictionary<string, JsonElement>? OverridesFor(string g, IReadOnlyList<string> garments,
        IReadOnlyDictionary<string, string>? steps)
    {
        var o = NorroRia.Bake.GarmentSteps.OverridesFor(g, garments, steps);
        // The skirt angle is set when the steps give none, or when the environment variable is
        // set, which then replaces any step value. The text is parsed as JSON and the element
        // cloned so it outlives its document.
        if (g == "skirt" && (o is null || !o.ContainsKey("skirt.flareAngle")
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("EVSALIA_SKIRT_FLARE"))))
            (o ??= new Dictionary<string, JsonElement>(StringComparer.Ordinal))["skirt.flareAngle"]
                = JsonDocument.Parse(FlareFor(garments)).RootElement.Clone();
        // Operation overrides apply by prefix (for "skirt", keys such as "skirt.x") and overwrite
        // the same keys coming from the steps.
        foreach (var (key, json) in _opsOverrides.Where(kv => kv.Key.StartsWith(g + ".", StringComparison.Ordinal)))
            (o ??= new Dictionary<string, JsonElement>())[key] = JsonDocument.Parse(json).RootElement.Clone();
        return o;
    }

    /// <summary>焼いた服の置き場・鍵・広がり角。</summary>
    private (string dir, string key, string flare) BakeStoreFor(string bodyId, string sceneId, string sceneJson, IReadOnlyList<string> garments)
    {
        // The key folds in everything that changes the bake result: scene text, body, garments,
        // lead-in frames, flare, plan tag, light mode and level or baked plan tag, steps, sitting
        // parts and the operation overrides. Changing any of them yields a new key, so a bake made
        // under other settings is not reused.
        var leadIn = PoseLeadInFrames;
        var flare = FlareFor(garments);
        var light = LightMode;
        var lv = LightLevel;
        var steps = NorroRia.Bake.GarmentSteps.Tag(garments, _garmentSteps); /* 工程を当てた出来上がりは、工程なしの焼きと鍵で分ける */
        var k = NorroRia.Bake.BakeStore.Key(sceneJson, bodyId, garments, leadIn,
            flare + NorroRia.Bake.GarmentBaker.PlanTag(garments) + (light ? $"|light-2026-10-23a|L{(int)lv}" : NorroRia.Bake.GarmentBaker.BakedPlanTag(garments)) + (steps.Length > 0 ? "|steps:" + steps : "")
            + (SitBakeKey is { } s ? "|sit:" + s + SitPullKey(garments, light) + (SeatDrapeBox(garments, light) == null ? "" : "|seatdrape2") : "")
            + (_opsOverrides.Count > 0 ? "|" + string.Join(",", _opsOverrides.OrderBy(o => o.Key, StringComparer.Ordinal).Select(o => o.Key + "=" + o.Value)) : ""));
        // The mode label becomes part of the folder only in light mode; otherwise an empty label
        // is passed.
        return (NorroRia.Bake.BakeStore.Dir(bodyId, sceneId, garments, k, light ? ModeLabel : ""), k, flare);
    }

    /// <summary>
    /// StopScene clears `_player`, so Play refuses until a scene is opened again. With keepCrowd,
    /// the extra actors' animators keep running.
    /// </summary>
    private void StopScene(bool keepCrowd = false)
    {
        _running = false;
        PauseAudio();
        _animator.StopAll();
        if (!keepCrowd) foreach (var extra in _crowd) extra.Animator.StopAll();
        _player = null;
        PlayButton.Text = Str.Common_Play;
    }

    // ==================== 再生 ====================

    private void OnPlayClicked(object? sender, EventArgs e)
    {
        // Play toggles between running and paused; pausing keeps `_clock`, so the next press
        // resumes from the same point.
        if (_player is null) { SetStatus(Str.Edit_OpenSceneFirst, false); return; }
        if (_running)
        {
            _running = false;
            PauseAudio();
            PlayButton.Text = Str.Common_Play;
        }
        else
        {
            // Within WaitLeadSeconds of the end, playback restarts at zero: with length 10 and a
            // lead of 0.5, a clock of 9.6 becomes 0.
            if (_clock >= _player.LengthSeconds - WaitLeadSeconds) _clock = 0; // 終わっていたら先頭から
            _cameraFollowsScene = true; // カメラは場面へ戻して流す。
            _lastCut = null;
            _running = true;
            PlayButton.Text = Str.Common_Pause;
        }
    }

    /// <summary>停止：進行役を戻し、再生と音を止める。</summary>
    private void OnStopClicked(object? sender, EventArgs e)
    {
        // Unlike StopScene, stop keeps `_player` and `_clock`, so Play resumes from the same
        // point.
        PresenterReset();
        _running = false;
        PauseAudio();
        PlayButton.Text = Str.Common_Play;
    }

    private void OnRewindClicked(object? sender, EventArgs e)
    {
        // Rewind pauses audio but leaves `_running` as it is, so a running scene carries on from
        // zero.
        PauseAudio();
        PresenterReset();
        _clock = 0;
        _lastCut = null;
    }
}
