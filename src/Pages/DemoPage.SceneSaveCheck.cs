/*
 * Records a scene's state as JSON, saves the scene, reopens it and reports how far the records
 * differ. The default phase opens the default scene, applies any view, lighting and photo-wall
 * overrides from environment variables, and records the state. It then saves, records again,
 * reopens the saved id and records once more, comparing each record with the first. It also writes
 * stills, the first record and the saved id into one folder. The "load" phase of a later run
 * reopens a scene and compares it against that stored record. The recording step changes shared
 * camera fields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Ui;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>保存の確かめに使う、場面の状態（セット・カメラ・照明・置き場所）の記録を作る。</summary>
    async Task<JsonObject> ShootingSnapshotAsync()
    {
        var o = new JsonObject();
        var set = _scene!.StageSet;
        o["scene"] = _openSceneId;
        // With no stage set the value is null, and without photo stats the three photo values are
        // null, so both records still have the same keys.
        o["set"] = set is null ? null : new JsonObject
        {
            ["id"] = set.Set.Id, ["version"] = set.Set.Version, ["kind"] = set.Set.Background.Kind,
            ["photo"] = set.Set.Background.Photo,
            ["horizon"] = set.PhotoStats is null ? null : set.Horizon,
            ["brightness"] = set.PhotoStats is null ? null : set.Brightness,
            ["wall_distance_m"] = set.PhotoStats is null ? null : set.WallDistanceM,
        };
        // Views become "id=name" strings, so a renamed view shows up as a text mismatch rather
        // than a number difference.
        o["views"] = new JsonArray(_views.Select(v => (JsonNode)(v.Id + "=" + v.DisplayName)).ToArray());
        // Cut times are written as text with at most three decimals, so a cut at 1.23456 with
        // label A becomes "1.235 A", and smaller drift only counts when it changes that text.
        o["camera_cuts"] = new JsonArray(_player.Source.Camera.Select(c => (JsonNode)$"{c.At:0.###} {c.Label}").ToArray());
        var (preset, br, warmth, lightSource) = EffectiveLighting(LightCueAt(0));
        o["lights"] = new JsonObject { ["preset"] = preset, ["brightness"] = br, ["warmth"] = warmth };
        var place = _scene!.ActorPlace;
        o["place"] = new JsonArray { place.XM, place.ZM, place.YawDeg };
        // The key is written only when both native reads return 0; if either fails, body_node is
        // missing from the record.
        if (RbfxBridge.NodeGetWorldPosition(_scene!.BodyNode, out var bodyPos) == 0
            && RbfxBridge.NodeGetWorldRotation(_scene!.BodyNode, out var bodyRot) == 0)
            o["body_node"] = new JsonArray { bodyPos.X, bodyPos.Y, bodyPos.Z, bodyRot.W, bodyRot.X, bodyRot.Y, bodyRot.Z };
        // Measures at a fixed 16:9 frame; the override is cleared again just before returning.
        _frameAspectOverride = 16f / 9f;
        // Dropping the UI view and the remembered cut and pose makes the camera follow the scene
        // again before measuring.
        _uiView = null;                                // 初期状態（場面のカメラ）で測る
        _cameraFollowsScene = true;
        _lastCut = null;
        _lastScenePose = null;
        // 口は止める（口パクの先読みを 0 にする）。時刻 0 の状態を当てて、少し待ってからもう一度当てて測る。
        var snapSource = new ExportFrameSource(this) { LipsyncLeadSeconds = 0 };
        snapSource.Apply(0);
        await Task.Delay(60);
        // The second apply, 60 ms later, gives the pose that camera_t0 reads.
        snapSource.Apply(0);
        var poseNow = CurrentPose();
        o["camera_t0"] = new JsonArray { poseNow.Position.X, poseNow.Position.Y, poseNow.Position.Z, poseNow.Look.X, poseNow.Look.Y, poseNow.Look.Z };
        // 時刻の写像（t=0/5/15/25 秒のカメラの値）
        var shotCalc = new JsonArray();
        var camAnchors = _camAnchors;
        // Without anchors camera_calc stays an empty array instead of null.
        if (camAnchors is not null)
        {
            foreach (var tSec in new[] { 0d, 5d, 15d, 25d })
            {
                var p = _player.CameraAt(tSec, camAnchors, _views, 16f / 9f, CurrentBackdrop());
                // Times whose pose comes back null are left out, so the array can hold fewer than
                // four rows.
                if (p is { } pose)
                    shotCalc.Add(new JsonArray { tSec, pose.Position.X, pose.Position.Y, pose.Position.Z, pose.Look.X, pose.Look.Y, pose.Look.Z });
            }
        }
        o["camera_calc"] = shotCalc;
        var lights = new JsonArray();
        if (_scene!.Lights is not null)
            foreach (var n in _scene.Lights.Nodes)
                if (RbfxSceneUtilities.IsHandleValid(n) && RbfxBridge.NodeGetWorldPosition(n, out var lp) == 0)
                    lights.Add(new JsonArray { lp.X, lp.Y, lp.Z });
        o["light_nodes"] = lights;
        o["ambient"] = _scene!.AmbientNow is { } amb ? new JsonArray { amb.X, amb.Y, amb.Z } : null;
        _frameAspectOverride = null;
        return o;
    }

    // 2 つの記録を比べ、数の差の最大と文字の食い違いを返す
    static (double worst, List<string> mism) CompareSnapshots(JsonNode? a, JsonNode? b, string path = "")
    {
        // The worst difference starts at 0 and the mismatch list starts empty; Walk fills both
        // through the ref argument and the list.
        double worst = 0; var mism = new List<string>();
        Walk(a, b, path, ref worst, mism);
        return (worst, mism);

        // 数は差の最大へ、それ以外（文字・真偽・形・数の有る無し）は食い違いへ
        static void Walk(JsonNode? x, JsonNode? y, string at, ref double most, List<string> bad)
        {
            switch (x, y)
            {
                case (null, null):
                    return;
                case (JsonObject ox, JsonObject oy):
                    foreach (var key in ox.Select(kv => kv.Key).Union(oy.Select(kv => kv.Key)))
                        Walk(ox[key], oy[key], at + "/" + key, ref most, bad);
                    return;
                case (JsonArray ax, JsonArray ay):
                    if (ax.Count != ay.Count) bad.Add($"{at}：数 {ax.Count} ≠ {ay.Count}");
                    for (int i = 0; i < Math.Min(ax.Count, ay.Count); i++)
                        Walk(ax[i], ay[i], at + "/" + i, ref most, bad);
                    return;
                case (JsonValue vx, JsonValue vy) when vx.TryGetValue(out double dx) && vy.TryGetValue(out double dy):
                    most = Math.Max(most, Math.Abs(dx - dy));
                    return;
                default:
                    if (x?.ToJsonString() != y?.ToJsonString()) bad.Add($"{at}：{x?.ToJsonString() ?? "null"} ≠ {y?.ToJsonString() ?? "null"}");
                    return;
            }
        }
    }

    static string SaveCheckDir => Path.Combine(ShotRoot, "atoi_demo_set_save");

    async Task SceneSaveCheckAsync(string phase)
    {
        Directory.CreateDirectory(SaveCheckDir);
        string recordPath = Path.Combine(SaveCheckDir, "saved_snapshot.json");
        // Any phase other than "load" runs the save, reopen and compare sequence below.
        if (phase == "load")
        {
            // 保存を再起動の後に読む：同じ場面が場面のとおりに戻るか、保存したときの記録と比べる（場所ごとの近い差・食い違い）
            if (!await OpenSceneAsync())
            {
                Log("[SaveCheck] NG 場面を開けなかった：" + StatusLabel.Text);
                return;
            }
            var nowLoaded = await ShootingSnapshotAsync();
            // The still always shows the scene camera at time 0, matching what the record
            // measured.
            await SaveAspectStillAsync(SaveCheckDir, "after_restart", 1280, 720, () =>
            {
                _cameraFollowsScene = true;
                _lastCut = null;
                UpdateSceneCamera(_player.Evaluate(0, 0, null, 0, 1, 0));
            });
            // The still has already been written even when there is no earlier record to compare.
            if (!File.Exists(recordPath))
            {
                Log("[SaveCheck] NG 保存したときの記録が無い");
                return;
            }
            var savedRecord = JsonNode.Parse(await File.ReadAllTextAsync(recordPath));
            var loadCompare = CompareSnapshots(savedRecord, nowLoaded);
            Log($"[SaveCheck] 再起動の後に「{_openSceneId}」を開いた：保存したときとの数の差の最大 {loadCompare.worst:0.######}・文字の食い違い {loadCompare.mism.Count} 件{(loadCompare.mism.Count > 0 ? "\n  " + string.Join("\n  ", loadCompare.mism) : "")}\n{nowLoaded.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })}");
            return;
        }
        // 保存の静止画と、保存したファイルを残す
        string sourceId = DefaultSceneId;
        string sourcePath = SceneFilePath(sourceId);
        // The source file's hash before and after the round trip shows whether saving under a new
        // id touched it.
        string hashBefore = Sha(sourcePath);
        if (!await OpenSceneAsync())
        {
            Log("[SaveCheck] NG 場面を開けなかった：" + StatusLabel.Text);
            return;
        }
        // 見る場所ボタンで向きをそろえる（ATOI_SET_VIEW_UI）
        if (Environment.GetEnvironmentVariable("ATOI_SET_VIEW_UI") is { Length: > 0 } saveView)
        {
            _uiView = saveView;
            ApplyUiView();
        }
        // 照明をそろえる（ATOI_SET_LIGHTS_UI＝型:明るさ:暖かさ）
        if (Environment.GetEnvironmentVariable("ATOI_SET_LIGHTS_UI") is { Length: > 0 } lightsUi)
        {
            var ls = lightsUi.Split(':');
            // Parts are read with the invariant culture: "soft:0.8" sets brightness 0.8 and leaves
            // warmth null, while a part that is not a number throws.
            SetUiLighting(ls[0], ls.Length > 1 ? double.Parse(ls[1], Inv) : null, ls.Length > 2 ? double.Parse(ls[2], Inv) : null);
        }
        // 写真の壁の地平線・明るさを直す（ATOI_SET_ADJUST_UI）
        if (Environment.GetEnvironmentVariable("ATOI_SET_ADJUST_UI") is { Length: > 0 } adjustUi
            && _scene!.StageSet is { PhotoStats: not null } aset)
        {
            // Takes the first two colon-separated numbers in order; it only runs when the stage
            // set has photo stats.
            var aw = adjustUi.Split(':');
            _scene.AdjustStageSetPhoto(float.Parse(aw[0], Inv), float.Parse(aw[1], Inv));
        }
        string uiState = $"セット {StageSetLabel}・{ViewLabel}・照明 {LightsLabel}・{PlaceLabel}・写真の壁 "
            + (_scene!.StageSet is { PhotoStats: not null } ssel ? $"地平線 {ssel.Horizon:0.000}・明るさ {ssel.Brightness:0.000}" : "—");
        // The UI view is kept so the before-save still is shot from the same view as the before
        // record.
        string? uiView = _uiView;
        var before = await ShootingSnapshotWithUiViewAsync(uiView);
        await SaveAspectStillAsync(SaveCheckDir, "before_save", 1280, 720, () => PlaceUiOrSceneCamera(uiView));
        if (!await SaveSceneAsync())
        {
            Log("[SaveCheck] NG 保存できなかった：" + StatusLabel.Text);
            return;
        }
        // After a successful save, _openSceneId holds the new id that is read back and reopened.
        string savedId = _openSceneId!;
        string savedJson = await File.ReadAllTextAsync(SceneFilePath(savedId));
        var atSave = await ShootingSnapshotAsync();
        // atSave is measured with the scene camera, so this compares the UI-set state against the
        // camera the scene itself drives.
        var okCompare = CompareSnapshots(before, atSave);
        if (!await OpenSceneAsync(savedId))
        {
            Log("[SaveCheck] NG 保存した場面を開けなかった：" + StatusLabel.Text);
            return;
        }
        var reopened = await ShootingSnapshotAsync();
        await SaveAspectStillAsync(SaveCheckDir, "after_reopen", 1280, 720, () => PlaceUiOrSceneCamera(null));
        // The reopened record is compared against the before record, not against atSave.
        var dif = CompareSnapshots(before, reopened);
        string hashAfter = Sha(sourcePath);
        // The record is written only after saving and reopening both succeed; a later "load" run
        // reads it.
        await File.WriteAllTextAsync(recordPath, before.ToJsonString());
        await File.WriteAllTextAsync(Path.Combine(SaveCheckDir, "saved_scene_id.txt"), savedId);
        var jopt = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        Log($"[SaveCheck] 画面の上書き：{uiState}");
        Log($"[SaveCheck] 保存した「{savedId}」（元「{sourceId}」の scene.json は {(hashBefore == hashAfter ? "書き換えていない" : "書き換わった！")} {hashBefore}→{hashAfter}）：\n{savedJson}");
        Log($"[SaveCheck] 保存の直後（場面のとおりに戻した）と保存の前の差：数の差の最大 {okCompare.worst:0.######}・文字の食い違い {okCompare.mism.Count} 件{(okCompare.mism.Count > 0 ? "\n  " + string.Join("\n  ", okCompare.mism) : "")}");
        Log($"[SaveCheck] 開き直した後と保存の前の差：数の差の最大 {dif.worst:0.######}・文字の食い違い {dif.mism.Count} 件{(dif.mism.Count > 0 ? "\n  " + string.Join("\n  ", dif.mism) : "")}");
        Log("[SaveCheck] 保存の前の記録：\n" + before.ToJsonString(jopt));
    }

    /// <summary>
    /// A null view returns the camera to the scene at the current clock time, while the load branch
    /// uses time 0.
    /// </summary>
    void PlaceUiOrSceneCamera(string? uiView)
    {
        if (uiView is not null) { _uiView = uiView; ApplyUiView(); }
        else { _uiView = null; _cameraFollowsScene = true; _lastCut = null; _lastScenePose = null; UpdateSceneCamera(_player.Evaluate(_clock, 0, null, 0, 1, 0)); }
    }

    // ===== 間取り図（確かめ用に今の編集の状態を見せる）==========================
    internal IReadOnlySet<string> PlanMultiForCheck => _planMulti;

    /// <summary>
    /// Number of floor-plan undo steps currently held.
    /// </summary>
    internal int PlanUndoCountForCheck => _planUndo.Count;

    internal string? PlanAddItemForCheck => _planAddItem;

    internal CardRow? PlanAddCardsForCheck => _planAddCards;

    /// <summary>
    /// Returns a new empty list when no plan is open, so checks never receive null.
    /// </summary>
    internal IReadOnlyList<FloorPlan.Prop> PlanPropsForCheck => _plan?.Props ?? new List<FloorPlan.Prop>();

    internal JsonObject? PlanOverridesForCheck => _planOverrides;
}
