/*
 * Saves stage sets as user sets ("my sets") and renames them, and seats a scene's main actor on a
 * chair. Saving runs through WriteMySetAsync, which either overwrites an existing user set or
 * creates a new one, writes its header, records the store generation and reapplies the set to the
 * stage. Seating is split into two steps: BeginSit resolves a SitPlan from the scene, and
 * FinishSit must run later, once the body skin exists. FinishSit measures the posed body with
 * MeasureSit, shifts the standing place and seat boxes, and logs the fit. The shared fields _sit,
 * _sitPlace and _sitBoxes carry the seating state between those steps.
 */
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Pattern;
using NorroRia.Presentation;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using CommunityToolkit.Maui.Alerts;
using RbfxMauiHost.Native;
using System.Numerics;
using System.Text.Json.Nodes;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>組み立て中のマイセットを新しい名前で別に保存する。保存できなかったとき null</summary>
    internal async Task<string?> SaveSetBuildAsNewAsync()
    {
        // Only a build that was already saved can be saved as new; a build with no id returns null
        // without changing anything.
        var b = _setBuild; if (b is null or { MineId: null }) return null;
        var keep = b.MineId; var keepName = b.Name;
        b.MineId = null;
        b.Name = Str.MySet_NewName(keepName);
        var id = await SaveSetBuildAsync();
        // The id and name are restored so that, after a failed save, the build still points at the
        // set it had before.
        if (id == null) { b.MineId = keep; b.Name = keepName; }   // 出来なかったら元に戻す
        return id;
    }

    /// <summary>開いている作品の舞台セットをマイセットとして保存し、作品も保存する。名前を決めなかったとき null</summary>
    internal async Task<string?> SaveMySetFromWorkAsync()
    {
        if (_player is null || _scene.StageSet is null) { SetStatus(Str.Save_OpenSceneFirst, false); return null; }
        // Refuses while a pick or other operations are still running, so the set cannot change in
        // the middle of the save.
        if (_pickBusy || _opsInFlight > 0) { StatusLabel.Text = Str.Common_BusySwitching; return null; }
        var baseId = _scene.StageSet.Set.Id;
        var name = await AskMySetNameAsync(Str.MySet_NewName(SetShownName(baseId)));
        if (name is null) return null;
        // The plan-view flag is read before the thumbnail is captured and the set is written, and
        // the plan is shown again afterwards if it was on.
        var wasPlan = _planShown;
        var thumb = await CaptureMySetThumbAsync();
        // Passing a null mineId always creates a new user set, recorded as based on the work's
        // current set.
        var id = await WriteMySetAsync(name, null, baseId, thumb);
        if (id == null) return null;
        // The work is saved only when a scene is open and it is not a received pack; because of
        // the short-circuit, SaveSceneAsync is not called otherwise, and the status then adds the
        // not-saved note.
        var saved = _openSceneId != null && !PresPack.IsReceived(_openSceneId) && await SaveSceneAsync();
        // 平面図を出していたら出し直す
        if (wasPlan) await SetPlanModeAsync(true);
        SetStatus(Str.MySet_SavedFromWork(name) + (saved ? "" : "／" + Str.MySet_WorkNotSaved), true);
        Log($"[MySet] 作品「{_openSceneId}」の平面図からマイセット {id}「{name}」・作品を保存 {saved}");
        return id;
    }

    // ここでは名前を聞かず／保存したマイセットのId（失敗時 null）
    async Task<string?> WriteMySetAsync(string name, string? mineId, string basedOn, byte[]? thumb)
    {
        var resolved = MySetRaw(name);
        if (resolved == null) { SetStatus(Str.MySet_SaveFailed(Str.Set_NoSet), false); return null; }
        var (raw, set) = resolved.Value;
        try
        {
            string id;
            // Overwrites only when mineId names a user set in the catalog; a null id or one that
            // is not a user set creates a new set instead.
            if (mineId != null && _setCatalog.IsUserSet(mineId))
            {
                await _setCatalog.OverwriteUserSetAsync(mineId, raw);
                id = mineId;
            }
            else
            {
                var files = new Dictionary<string, string?>(StringComparer.Ordinal);
                foreach (var f in set.FileNames)
                    if (f is { Length: > 0 } && await StageSetCatalog.MaterializeAsync(set, f) is { } p) files[f] = p;
                id = await _setCatalog.SaveUserSetAsync(raw, files, set.Directory);
            }
            // A new save records basedOn; an overwrite keeps whatever BasedOn the store already
            // holds for this id.
            await MySetStore.WriteHeaderAsync(id, name, id != mineId ? basedOn : MySetStore.Find(id)?.BasedOn, thumb);
            _mySetGen = MySetStore.Generation;                 // 自分で書いた分は見ている名簿の新しさに入れる
            _uiSet = id;
            _uiLights = null;
            // Plan overrides and edit state are cleared because the set is reapplied from the
            // saved id just below.
            _planOverrides = new(); ResetPlanEditState(); _planSetDirty = false;
            var miss = await ApplyStageSetAsync(_player?.Source);
            UpdateButtons();
            // The status counts as success only when the reapply reported no missing items.
            SetStatusWithDev(Str.MySet_Saved(name), "マイセット：" + _scene.StageSetNote + "／" + NotesText(miss), miss.Count == 0);
            Log($"[MySet] OK {(mineId == null ? "新しく" : "上書き")} {id}「{name}」（もと {basedOn}）物 {set.Props.Count} 個 → {_setCatalog.UserDirOf(id)}");
            return id;
        }
        catch (Exception ex)
        {
            // Any exception from the catalog or the store ends here as a status message and a null
            // result; changes made before the throw are not undone.
            SetStatus(Str.MySet_SaveFailed(ex.Message), false);
            Log($"[MySet] NG 保存できない：{ex}");
            return null;
        }
    }

    // 組み立て中のマイセットの名前を変える（保存済みなら中身と見出しも）
    async Task RenameSetBuildAsync()
    {
        var b = _setBuild; if (b == null) return;
        var n = await Dialogs.PromptAsync(this, Str.Tailor_RenameTitle, null, Str.Tailor_Ok, Str.Tailor_Cancel,
            initialValue: b.Name, maxLength: 24);
        // A blank entry, or a name that is unchanged after trimming, does nothing; the prompt
        // limits input to 24 characters.
        if (string.IsNullOrWhiteSpace(n) || n.Trim() == b.Name) return;
        b.Name = n.Trim();
        if (b.MineId != null)
        {
            // The same name is written as both the ja and en display text of the saved set.
            await _setCatalog.UpdateUserSetAsync(b.MineId, raw => raw["display"] = new JsonObject { ["ja"] = b.Name, ["en"] = b.Name });
            await MySetStore.WriteHeaderAsync(b.MineId, b.Name, MySetStore.Find(b.MineId)?.BasedOn, null);
            _mySetGen = MySetStore.Generation;
        }
        else b.Dirty = true;            // まだ保存していないマイセット
        UpdateSetBuildTop();
    }

    // 座りの測りを見分ける鍵（椅子・段・箱が変われば変わる）
    string? SitBakeKey => _blkBoxes != null ? BlockingBakeKey()
        : _sit is { } s ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{s.Item.Id}.v{s.Item.Version}.{s.Placement.Size}:")
          + string.Join(";", _sitBoxes.Select(b => string.Create(System.Globalization.CultureInfo.InvariantCulture,
              $"{b.Name}={b.CenterCm.X:0.##},{b.CenterCm.Y:0.##},{b.CenterCm.Z:0.##},{b.SizeCm.X:0.##},{b.SizeCm.Y:0.##},{b.SizeCm.Z:0.##}")))
        : null;

    // 作品の座り方を決める（測るのは FinishSit）
    List<string> BeginSit(ScenePlayer.Scene scene)
    {
        var notes = new List<string>();
        // Clears the previous scene's seating so that a scene without a sitter leaves no chair
        // place, boxes or lift behind.
        _sit = null; _sitPlace = null; _sitBoxes.Clear(); _scene.SitLiftCm = null;
        var main = scene.Actors.FirstOrDefault();
        _sceneSits = scene.Actors.Any(a => a.Sit != null);
        _crowdSitPlans.Clear(); _crowdSits.Clear();
        // Seating counts as held when more than one actor sits, when ATOI_SIT_HELD is "1", or when
        // the viewed asset carries the "sit" tag.
        _heldSit = scene.Actors.Count(a => a.Sit != null) > 1 || Environment.GetEnvironmentVariable("ATOI_SIT_HELD") == "1"
            || _assetView?.Tags.Contains("sit") == true;
        if (_blockingScene) { _sceneSits = false; _heldSit = false; return notes; }    // Blockingは「座る」の素材を使わない（角を置いた世界）
        BeginCrowdSits(scene, notes);
        var sitStage = main?.Sit;
        // Only the first actor's Sit decides the chair; the other actors are handled in
        // BeginCrowdSits.
        if (sitStage == null) return notes;
        if (_uiGarmentMode == "light" || EnvGarmentMode == "light" || _sceneGarmentMode == "light")
            notes.Add(Str.Sit_LightBreaks);
        var setRef = EffectiveSetRef(scene);
        var (set, _) = _setCatalog.Resolve(setRef);
        var bodyId = BodyMeshLoader.Patterns[_bodyIndex].BodyId;
        // When the plan is null, miss carries the reason, which the next line shows to the user.
        var (plan, miss) = SitPlan.Resolve(sitStage, set, _propCatalog, bodyId);
        if (plan == null) { notes.Add(Str.Sit_NoChair(miss!)); Log("[Sit] 注: " + miss); return notes; }
        _sit = plan;
        // The first place is the seat point itself; FinishSit later moves it back by the hip
        // offset.
        _sitPlace = new ScenePlayer.Place(plan.SeatWorldM.X, plan.SeatWorldM.Z, plan.YawDeg);
        Log(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"[Sit] {bodyId} が {sitStage} に座る：椅子 {plan.Item.Id}・段 {plan.Placement.Size}{(plan.Placement.SizeWritten ? "（書いてあるとおり）" : "（身長で選んだ）")}・目印の世界の位置 ({plan.SeatWorldM.X:0.000},{plan.SeatWorldM.Y:0.000},{plan.SeatWorldM.Z:0.000})m・向き {plan.YawDeg:0.#}°"));
        return notes;
    }

    // 体を測って座りを仕上げる
    void FinishSit()
    {
        // Needs BeginSit to have set _sit first; with no plan or no player it returns quietly.
        var plan = _sit; if (plan == null || _player == null) return;
        var fit = MeasureSit(plan, _scene, _animator, _player);
        // MeasureSit returns null when the body skin or pose is missing, and so does the skin
        // check here.
        if (fit == null || _scene.BodySkin is not { } skin) { Log("[Sit] 注: 体のスキニングが無いので測れない"); return; }
        _scene.SitLiftCm = fit.LiftCm;
        _sitPlace = fit.Place; _scene.ActorPlace = EffectivePlace;
        _sitBoxes.Clear(); _sitBoxes.AddRange(fit.Boxes);
        LogSitFit(fit, null);
        LogSitTable(plan, fit.SoleSit, fit.Under, fit.Rear, fit.HipZ, fit.KneeFront);
        LogSitHandOnDesk(skin, fit.Posed, fit.SoleSit);
        // Once the new place and lift are set, re-evaluates time 0 and applies the body pose so
        // that the body shows them.
        _animator.Apply(_player.Evaluate(0, 0));
        _scene.ApplyBodyPoseNow();
    }

    // 頂点ごとに一番効いている骨で、足・腰まわり・脚を分ける
    static (bool[] Leg, bool[] Hip, bool[] Knee) SitParts(BodySeedSkin.Result skin)
    {
        // Each vertex has four bone slots; the slot with the largest weight wins, and on a tie the
        // lower slot is kept.
        var n = skin.VertexCount;
        var leg = new bool[n]; var hip = new bool[n]; var knee = new bool[n];
        for (var v = 0; v < n; v++)
        {
            var best = 0;
            // Example: weights 0.2, 0.5, 0.3, 0 give best = 1, so that slot's bone names the
            // vertex.
            for (var k = 1; k < 4; k++) if (skin.BoneWeights[v * 4 + k] > skin.BoneWeights[v * 4 + best]) best = k;
            var bone = skin.Bones[skin.BoneIndices[v * 4 + best]].Name;
            leg[v] = bone.Contains("Foot", StringComparison.OrdinalIgnoreCase) || bone.Contains("Toe", StringComparison.OrdinalIgnoreCase);
            hip[v] = bone.StartsWith("Thigh", StringComparison.OrdinalIgnoreCase) || bone.StartsWith("Pelvis", StringComparison.OrdinalIgnoreCase)
                || bone is "Root" or "Spine2";   // 体幹もここに入れる
            // Thigh vertices count as both hip and knee, so they affect the thigh underside and
            // the knee front.
            knee[v] = bone.StartsWith("Thigh", StringComparison.OrdinalIgnoreCase) || bone.StartsWith("Shin", StringComparison.OrdinalIgnoreCase);
        }
        return (leg, hip, knee);
    }

    sealed record SitFit(SitPlan Plan, ScenePlayer.Place Place, double LiftCm,
        List<SitPlan.Box> Boxes, float SoleRest, float SoleSit, float Under,
        float Rear, float HipZ, float KneeFront, float SeatTop, float Lowered,
        Vector3[] Posed);

    static SitFit? MeasureSit(SitPlan plan, SceneAssembler sc, SceneAnimator animator, ScenePlayer player)
    {
        // The pose is evaluated at time 0, so the measurements follow the scene's first frame.
        sc.EnsureBodyPose();
        if (sc.BodySkin is not { } skin || sc.BodyPose is not { } bpose) return null;
        animator.Apply(player.Evaluate(0, 0));
        sc.ApplyBodyPoseNow();
        var posed = bpose.Evaluate();
        var (leg, hip, knee) = SitParts(skin);
        // If a group has no vertices, its value stays at float.MaxValue or MinValue and flows into
        // the results unchanged.
        var soleRest = float.MaxValue; var soleSit = float.MaxValue; var under = float.MaxValue; var rear = float.MinValue; var kneeFront = float.MaxValue;
        for (var v = 0; v < posed.Length; v++)
        {
            // soleRest comes from the rest-pose vertices and soleSit from the posed ones, so their
            // difference is how far the sitting pose drops the feet.
            if (leg[v]) { soleRest = Math.Min(soleRest, (float)skin.Vertices[v].Y); soleSit = Math.Min(soleSit, posed[v].Y); }
            if (hip[v]) { under = Math.Min(under, posed[v].Y); rear = Math.Max(rear, posed[v].Z); }
            if (knee[v]) kneeFront = Math.Min(kneeFront, posed[v].Z);
        }
        // 腰の骨：左の骨盤から尾骨へ 45% の所
        var pL = skin.EmptyInAppSpace("Pelvis_L"); var coc = skin.EmptyInAppSpace("Coccyx");
        // If either empty is missing, hipZ is 0. Example: Pelvis_L Z 2 and Coccyx Z -8 give 2 +
        // (-10 × 0.45) = -2.5.
        var hipZ = pL is not { } pl || coc is not { } cx ? 0f : (float)(pl.Z + (cx.Z - pl.Z) * 0.45);
        // Example: rest sole 0 and sitting sole -40 give a lift of 40.
        double lift = soleRest - soleSit;
        var yaw = plan.YawDeg * MathF.PI / 180f;
        var back = hipZ / Cm;
        // Moves the seat point back by hipZ / Cm along the yaw direction; at yaw 0 only Z changes,
        // by -back.
        var place = new ScenePlayer.Place(plan.SeatWorldM.X - back * MathF.Sin(yaw), plan.SeatWorldM.Z - back * MathF.Cos(yaw), plan.YawDeg);
        var boxes = plan.Boxes(place, soleSit, null);
        // The seat height is taken in the same body frame as the posed vertices, offset by the
        // sitting sole.
        var seatTop = plan.SeatWorldM.Y * Cm + soleSit;
        var lowered = 0f;
        var anchorIdx = boxes.FindIndex(b => b.Name == plan.AnchorName);
        // Keeps a 1.2 margin. Example: seatTop 45 and thigh underside 44 give lowered = 45 - 42.8
        // = 2.2, and the anchor box drops by that amount; if there is no anchor box, nothing is
        // lowered.
        if (anchorIdx >= 0 && under - 1.2f < seatTop)
        {
            // 太ももの裏が座面より沈むときは座面の箱を下げる
            lowered = seatTop - (under - 1.2f);
            var box = boxes[anchorIdx];
            boxes[anchorIdx] = box with { CenterCm = box.CenterCm with { Y = box.CenterCm.Y - lowered }, LoweredCm = lowered };
        }
        return new SitFit(plan, place, lift, boxes, soleRest, soleSit, under, rear, hipZ, kneeFront, seatTop, lowered, posed);
    }

    void LogSitFit(SitFit fit, string? who)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // who prefixes each line, so separate actors' fits can be told apart in the log.
        var tag = who == null ? "" : who + " ";
        Log(string.Create(ci, $"[Sit] {tag}持ち上げ {fit.LiftCm:+0.00;-0.00}cm（足裏 立ち {fit.SoleRest:0.00}→座り {fit.SoleSit:0.00}）・太ももの裏と座面の差 {fit.Under - fit.SeatTop:+0.00;-0.00}cm（＋は隙間・−は沈む）・箱を下げた {fit.Lowered:0.00}cm・立ち位置 {fit.Place}"));
        foreach (var b in fit.Boxes)
            Log(string.Create(ci, $"[Sit] {tag}箱 {b.Name}：x {b.Min.X:0.0}〜{b.Max.X:0.0}・y {b.Min.Y:0.0}〜{b.Max.Y:0.0}・z {b.Min.Z:0.0}〜{b.Max.Z:0.0}cm（体のノードの座標）"));
    }

    // 体の寸法と、椅子の段ごとの座面・背もたれ・座面の先との差を記録する
    void LogSitTable(SitPlan plan, float soleSit, float under, float rear, float hipZ, float kneeFront)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var bodyId = BodyMeshLoader.Patterns[_bodyIndex].BodyId;
        var soleToThigh = under - soleSit;   // 足裏から太ももの裏
        float? elbow = null;                 // 足裏から肘
        // The elbow height is measured only if the body node's world position can be read; an arm
        // bone that is missing or cannot be read is skipped.
        if (RbfxBridge.NodeGetWorldPosition(_scene.BodyNode, out var body) == 0)
        {
            var ys = new List<float>();
            foreach (var bone in new[] { "Lower_arm_L", "Lower_arm_R" })
                if (_scene.BoneNodes.TryGetValue(bone, out var bn) && RbfxBridge.NodeGetWorldPosition(bn, out var at) == 0)
                    ys.Add((at.Y - body.Y) / Cm * Cm);
            // Averages the arms that were found and subtracts the sitting sole height.
            if (ys.Count > 0) elbow = ys.Average() - soleSit;
        }
        var setRef = EffectiveSetRef(_player!.Source);
        var (setForDesk, _) = _setCatalog.Resolve(setRef);
        // The desk is the first prop in the resolved set that has a "top" anchor; with no set or
        // no such prop, the desk comparison is left out.
        var desk = setForDesk == null ? null : _propCatalog.Resolve(setForDesk).Item1
            .FirstOrDefault(p => p.Item.Anchors.ContainsKey("top"));
        float? deskTop = desk == null ? null : StageSetBuilder.AnchorWorldM(desk.Placement, desk.Item, desk.Item.Anchors["top"]).Y * Cm;
        var sb = new System.Text.StringBuilder();
        sb.Append(ci, $"[Sit] R4 {bodyId}：足裏から 太ももの裏 {soleToThigh:0.0}cm・腰の骨から尻の後ろ {rear - hipZ:0.0}cm・腰の骨から膝の前 {hipZ - kneeFront:0.0}cm");
        if (elbow is { } e) sb.Append(ci, $"・足裏から肘 {e:0.0}cm");
        if (elbow is { } el && deskTop is { } top) sb.Append(ci, $"・天板 {top:0.0}cm（天板−肘 {top - el:+0.0;-0.0}cm）");
        Log(sb.ToString());
        foreach (var size in PropItem.SizeNames)
        {
            var seat = plan.AnchorAt(plan.AnchorName, size).Y * Cm;
            // Foot float is the seat height minus the sole-to-thigh length; a positive value means
            // the feet hang.
            sb.Clear().Append(ci, $"[Sit] R4 {bodyId} × {size}{(size == plan.Placement.Size ? "（既定）" : "")}：座面 {seat:0.0}cm・足の浮き {seat - soleToThigh:+0.0;-0.0}cm");
            // The seat anchor for this size is taken into body centimetres with the place at the
            // origin, so the box edges can be compared directly.
            var poseC = SitPlan.WorldToBodyCm(plan.AnchorAt(plan.AnchorName, size), new(0, 0, plan.YawDeg), 0f);
            foreach (var b in plan.Boxes(new ScenePlayer.Place(0, 0, plan.YawDeg), 0f, size))
            {
                if (b.Name == "back")
                    sb.Append(ci, $"・背もたれとの隙間 {b.Min.Z - poseC.Z - (rear - hipZ):+0.0;-0.0}cm");
                else if (b.Name == plan.AnchorName)
                    sb.Append(ci, $"・膝の前は座面の先から {hipZ - kneeFront - (poseC.Z - b.Min.Z):+0.0;-0.0}cm");
            }
            Log(sb.ToString());
        }
    }
}
