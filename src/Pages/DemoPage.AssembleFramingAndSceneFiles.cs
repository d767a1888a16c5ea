/*
 * Assembles a figure, aims the camera at named shots, and keeps scene files in app storage in step
 * with the packaged ones. AssembleAsync loads body and face through the shared `_scene` and then
 * adds the wig. It dresses the figure in one bone-driven garment, or baked cloth, and removes the
 * garment again when dressing fails, before framing the camera. FrameCut and FrameCamera turn a
 * named shot into a perspective and an orbit target, using scene anchors when they exist and
 * otherwise node world positions. EnsureSceneFileAsync places each scene.json under the data root,
 * replacing it with the packaged copy when it is missing or an untouched older bundled copy, and
 * EnsureBundledExtrasAsync copies the files listed beside it.
 */
namespace NorroRia.Pages;

using Microsoft.Maui.ApplicationModel;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;
using NorroRia.Rbfx;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Storage;
using NorroRia.Utilities;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>体と顔を組み、カツラと衣服を付ける。<paramref name="hiddenBody"/> は服の下で外す肌。</summary>
    private async Task<bool> AssembleAsync(bool[] hiddenBody = null, bool keepCrowd = false)
    {
        if (!RbfxInitialized)
        {
            SetStatus(Str.Main_3DNotReady, false);
            return false;
        }
        // Refuses to start while the page is leaving, so no new native work begins on a scene that
        // is being torn down.
        if (_leaving && LeaveGateOn)
        {
            Log("[Leave] 頁を移る途中なので組み立てない");
            return false;
        }
        _requestedBody = true;
        // The engine generation is captured here and compared by Stale(gen) after every await; if
        // the 3D host was re-initialized meanwhile, the run stops instead of touching the new
        // engine's nodes.
        int gen = _engineGen;
        // This counter is decremented only in the finally block, so every path after this line
        // must go through the try.
        _opsInFlight++;
        if (!keepCrowd)
        {
            ClearCrowd();
        }
        BodyMeshLoader.BodyPattern pattern = BodyMeshLoader.Patterns[_bodyIndex];
        FaceDataStore.FaceData face = CurrentFace();
        AssembleButton.IsEnabled = false;
        ProcessMemory.Activity = hiddenBody == null ? "組み立て：体と顔" : "組み立て：服の下の肌を外して組み直す";
        // Any running scene is stopped and the cached camera anchors cleared, so a later FrameCut
        // cannot use anchors from the previous figure.
        StopScene(keepCrowd);
        _camAnchors = null;
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            // The garment fix is on unless the variable is exactly "0"; it gates both the base
            // garment and the hidden-skin mask passed below.
            bool fix = Environment.GetEnvironmentVariable("EVSALIA_GARMENT_FIX") != "0";
            bool noBaseGarment = Environment.GetEnvironmentVariable("EVSALIA_NO_BASE_GARMENT") == "1";
            using IDisposable bodySpan = OpSpans.Measure(hiddenBody == null ? "体と顔を読む" : "体と顔を読む（服の下の肌を外して）");
            await BodyAssetInstaller.EnsureInstalledAsync(pattern.BodyId);
            // The first garment goes to LoadBodyAsync only for bone-driven dressing (fix on, baked
            // mode off, base garment allowed). The hidden-skin mask goes only in baked mode with
            // fix on, so the two arguments are never both non-null.
            var (bodyOk, bodyMessage) = await _scene.LoadBodyAsync(
                pattern,
                face,
                SelectedMakeup,
                _motions.FirstOrDefault()?.ReferenceHipHeightCm ?? 0f,
                null,
                m => SetStatus(m, true),
                fix && !UseBakedGarments && !noBaseGarment ? _garments.FirstOrDefault() : null,
                UseBakedGarments && fix ? hiddenBody : null);
            if (Stale(gen))
            {
                Log("[Demo] 組み立ての途中で 3D を初期化し直したので、この組み立てはやめる");
                return false;
            }
            if (!bodyOk)
            {
                SetStatus(bodyMessage, false);
                return false;
            }
            // A body built on the running engine is drawn again.
            _oldEngineScene = false;
            // Rest points are captured right after a successful body load, before the wig or
            // garments change the scene.
            CaptureRestPoints(_scene, pattern.BodyId);
            bodySpan?.Dispose();
            long tBody = sw.ElapsedMilliseconds;
            List<string> notes = new List<string>();

            // EVSALIA_EXTRA_BAKES＝「名前:a,b,c;名前…」で焼いた布を足す。
            void AddExtraBakes()
            {
                string extra = Environment.GetEnvironmentVariable("EVSALIA_EXTRA_BAKES");
                if (string.IsNullOrEmpty(extra))
                {
                    return;
                }
                foreach (string entry in extra.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = entry.Split(':');
                    float[] weights = parts.Length > 1
                        ? parts[1].Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray()
                        : new[] { 0.5f, 0.5f, 0.6f };
                    notes.Add(_scene.AddBakedGarment(parts[0], weights[0], weights[1], weights[2]).Item2);
                }
            }

            // A wig failure does not stop assembly; it is only recorded as an "NG" note in the
            // developer status.
            string wig = SelectedWig;
            if (wig != null)
            {
                using (OpSpans.Measure("カツラを付ける"))
                {
                    var (wigOk, wigNote) = await _scene.AttachWigAsync(wig);
                    if (Stale(gen))
                    {
                        Log("[Demo] 組み立ての途中で 3D を初期化し直したので、この組み立てはやめる");
                        return false;
                    }
                    notes.Add(wigOk ? wigNote : "NG " + wigNote);
                }
            }
            // The timestamps taken after the body and after the wig split the total into the body,
            // hair and clothing times reported in the status line.
            long tWig = sw.ElapsedMilliseconds;
            // With the base garment disabled, extra bakes are added here directly; otherwise they
            // are added only after the garment below is worn.
            if (noBaseGarment)
            {
                AddExtraBakes();
            }
            bool tried = false;
            bool worn = false;
            // At most the first garment is tried as bone-driven clothing, and none at all in baked
            // mode or when the base garment is disabled.
            IEnumerable<string> toWear = !noBaseGarment && !UseBakedGarments ? _garments.Take(1) : Enumerable.Empty<string>();
            foreach (string garment in toWear)
            {
                var (wore, why) = _scene.WearGarment(garment, fix, GarmentDisplayMode);
                notes.Add(wore ? garment : "NG " + why);
                tried = true;
                worn |= wore;
                if (wore)
                {
                    string bake = Environment.GetEnvironmentVariable("EVSALIA_GARMENT_BAKE");
                    if (!string.IsNullOrEmpty(bake))
                    {
                        _scene.LoadGarmentBake(bake);
                        notes.Add(_scene.BakeNote);
                    }
                    AddExtraBakes();
                }
            }
            // The garment is taken off and the figure marked as fallen back when the one try
            // failed, or when more than one non-blank garment is selected. For example, with
            // garments ["a", "b"], "a" may be worn, yet it is still removed because only one can
            // be worn this way.
            if (tried && (!worn || _garments.Count(g => !string.IsNullOrWhiteSpace(g)) > 1))
            {
                _scene.RemoveGarment();
                _skinFellBack = true;
                notes.Add("骨で動かす衣服では着せられないので焼いた布へ");
                Log("[Dress] 骨で動かす衣服では着せきれない（" + string.Join("+", _garments) + "）→ 焼いた布で着せる");
            }
            // In baked mode the body pose is ensured before framing, so the camera is aimed at the
            // posed figure.
            if (UseBakedGarments)
            {
                _scene.EnsureBodyPose();
            }
            long total = sw.ElapsedMilliseconds;
            // The camera is re-aimed at azimuth and elevation 0 after every successful assembly.
            FrameCamera(0f, 0f);
            string status = Str.Main_Assembled(total / 1000d);
            SetStatusWithDev(status,
                $"組み立てた：{pattern.BodyId}／{_scene.FaceNote}／耳 {_scene.EarNodes.Count}{(notes.Count > 0 ? "／" + string.Join("／", notes) : "")}／合計 {total}ms（体と顔 {tBody}・ヘア {tWig - tBody}・衣服 {total - tWig}）",
                true);
            return true;
        }
        catch (Exception ex)
        {
            SetStatus(Str.Main_AssembleException(ex.Message), false);
            return false;
        }
        finally
        {
            // The button comes back and the in-flight count drops on every exit from the try,
            // including stale and failed returns.
            AssembleButton.IsEnabled = true;
            _opsInFlight--;
        }
    }

    /// <summary>
    /// Uses a 40-degree field of view with near and far planes scaled from the distance. For
    /// example, 90 gives near 0.9 and far 18000, which keeps depth precision proportional to how
    /// close the camera sits.
    /// </summary>
    private void SetCameraPerspective(float dist)
    {
        if (RbfxSceneUtilities.IsHandleValid(MainCameraNodeHandle))
        {
            RbfxBridge.CameraSetPerspective(MainCameraNodeHandle, 40f, dist * 0.01f, dist * 200f);
        }
    }

    /// <summary>頭（または体全体）に orbit を向ける。</summary>
    private void FrameCamera(float azimuthDeg = 0f, float elevationDeg = 0f)
    {
        if (!_scene.HasBody)
        {
            return;
        }
        // Head framing needs head mode, a valid head node and a successful position query; if any
        // of these is missing, the camera falls back to whole-body framing.
        if (!_orbitWhole && RbfxSceneUtilities.IsHandleValid(_scene.HeadNode)
            && RbfxBridge.NodeGetWorldPosition(_scene.HeadNode, out RbfxVector3 head) == RbfxApiResult.Ok)
        {
            float headDist = 90f;
            SetCameraPerspective(headDist);
            SetOrbitTarget(head, headDist, azimuthDeg, elevationDeg);
            return;
        }
        RbfxBridge.NodeGetWorldPosition(_scene.BodyNode, out RbfxVector3 body);
        float wholeDist = 260f;
        SetCameraPerspective(wholeDist);
        // The floor is taken as the body node's height minus the actor's lift, and the whole-body
        // target sits 85 above that floor.
        float floorY = body.Y - (float)_scene.ActorLiftCm * Cm / Cm;
        SetOrbitTarget(new RbfxVector3(body.X, floorY + 85f, body.Z), wholeDist, azimuthDeg, elevationDeg);
    }

    /// <summary>
    /// The orbit buttons pass an azimuth step in degrees, an elevation step, and a distance factor
    /// (1 keeps the distance).
    /// </summary>
    private void OnOrbitLeftClicked(object sender, EventArgs e)
    {
        TryMoveCamera(-20f, 0f, 1f);
    }

    private void OnOrbitRightClicked(object sender, EventArgs e)
    {
        TryMoveCamera(20f, 0f, 1f);
    }

    private void OnZoomInClicked(object sender, EventArgs e)
    {
        // Zoom in scales the distance by 0.85 and zoom out by 1.18, so one step of each leaves the
        // distance at about 1.003 of where it started.
        TryMoveCamera(0f, 0f, 0.85f);
    }

    private void OnZoomOutClicked(object sender, EventArgs e)
    {
        TryMoveCamera(0f, 0f, 1.18f);
    }

    private void OnOrbitResetClicked(object sender, EventArgs e)
    {
        FrameCamera(0f, 0f);
    }

    private void OnOrbitTargetClicked(object sender, EventArgs e)
    {
        // Toggling the mode re-frames at once, so the button text and the camera always match
        // _orbitWhole.
        _orbitWhole = !_orbitWhole;
        OrbitTargetButton.Text = _orbitWhole ? Str.Camera_FocusWholeBody : Str.Cycle_FocusHead;
        FrameCamera(0f, 0f);
    }

    /// <summary>兜を被せたアクターの場。居なければ主役の場。</summary>
    private SceneAssembler HatTarget()
    {
        // The hat actor's id is read once so the crowd lookup and the null check use the same
        // value.
        string id = _hatActorId;
        if (id != null && _crowd.FirstOrDefault(c => c.Id == id) is { } actor)
        {
            return actor.Scene;
        }
        return _scene;
    }

    /// <summary>名前の付いた構図（体全体・上半身・頭・顔・口・兜・足・脚・view:…）へカメラを向ける。</summary>
    private void FrameCut(string frame, float azimuthDeg = 0f, float elevationDeg = 0f)
    {
        // For "view:ID" shots, the ID is the text after the five-character prefix.
        bool isView = frame.StartsWith("view:", StringComparison.Ordinal);
        // Anchor-based framing is tried first for these shots. When AnchorsNow is null, control
        // falls through to the position-based cases below.
        if (frame is "full_body" or "upper_body" or "head" || isView)
        {
            SceneCamera.Anchors anchors = AnchorsNow;
            if (anchors != null)
            {
                // Only "head" leaves whole-body mode off; every other anchor-framed shot,
                // including view shots, switches to whole-body orbit.
                _orbitWhole = frame != "head";
                SceneCamera.View view = isView ? _views.FirstOrDefault(v => v.Id == frame.Substring(5)) : null;
                SceneCamera.Pose pose = view != null
                    ? SceneCamera.FitView(view, anchors, FrameAspect)
                    : SceneCamera.FramePose(frame, anchors, FrameAspect);
                ApplyPose(pose, azimuthDeg, elevationDeg);
                return;
            }
        }
        switch (frame)
        {
            case "head":
                _orbitWhole = false;
                FrameCamera(azimuthDeg, elevationDeg);
                return;
            case "face":
                // The face shot uses the main figure, while the mouth, portrait and hat shots
                // follow the hat actor through HatTarget().
                if (_scene.FaceCenterWorld() is { } faceCenter)
                {
                    float dist = 12f;
                    SetCameraPerspective(dist);
                    SetOrbitTarget(new RbfxVector3(faceCenter.X, faceCenter.Y, faceCenter.Z), dist, azimuthDeg, elevationDeg);
                    return;
                }
                break;
            case "mouth":
                if (HatTarget().MouthCenterWorld() is { } mouthCenter)
                {
                    float dist = 11f;
                    SetCameraPerspective(dist);
                    SetOrbitTarget(new RbfxVector3(mouthCenter.X, mouthCenter.Y, mouthCenter.Z), dist, azimuthDeg, elevationDeg);
                    return;
                }
                break;
            case "portrait":
                if (HatTarget() is { } portraitActor && RbfxSceneUtilities.IsHandleValid(portraitActor.HeadNode)
                    && RbfxBridge.NodeGetWorldPosition(portraitActor.HeadNode, out RbfxVector3 portraitHead) == RbfxApiResult.Ok)
                {
                    float dist = 40f;
                    SetCameraPerspective(dist);
                    // The portrait shot aims 1 unit above the head node and the hat shot 8 units
                    // above it, so the hat sits higher in frame.
                    SetOrbitTarget(new RbfxVector3(portraitHead.X, portraitHead.Y + 1f, portraitHead.Z), dist, azimuthDeg, elevationDeg);
                    return;
                }
                break;
            case "hat":
                if (HatTarget() is { } hatActor && RbfxSceneUtilities.IsHandleValid(hatActor.HeadNode)
                    && RbfxBridge.NodeGetWorldPosition(hatActor.HeadNode, out RbfxVector3 hatHead) == RbfxApiResult.Ok)
                {
                    float dist = 50f;
                    SetCameraPerspective(dist);
                    SetOrbitTarget(new RbfxVector3(hatHead.X, hatHead.Y + 8f, hatHead.Z), dist, azimuthDeg, elevationDeg);
                    return;
                }
                break;
            case "feet":
                // The feet shot aims 12 above the computed floor from 90 away; the legs shot below
                // uses 45 above the floor from 165 away.
                if (RbfxSceneUtilities.IsHandleValid(_scene.BodyNode)
                    && RbfxBridge.NodeGetWorldPosition(_scene.BodyNode, out RbfxVector3 feetBody) == RbfxApiResult.Ok)
                {
                    float dist = 90f;
                    SetCameraPerspective(dist);
                    float floorY = feetBody.Y - (float)_scene.ActorLiftCm * Cm / Cm;
                    SetOrbitTarget(new RbfxVector3(feetBody.X, floorY + 12f, feetBody.Z), dist, azimuthDeg, elevationDeg);
                    return;
                }
                break;
            default:
                // Matches "legs" and "legs:ID". LegsActor returns null when the chosen scene has
                // no valid body node, so the case falls through.
                if (frame.StartsWith("legs", StringComparison.Ordinal) && LegsActor(frame) is { } legs
                    && RbfxBridge.NodeGetWorldPosition(legs.BodyNode, out RbfxVector3 legsBody) == RbfxApiResult.Ok)
                {
                    float dist = 165f;
                    SetCameraPerspective(dist);
                    float floorY = legsBody.Y - (float)legs.ActorLiftCm * Cm / Cm;
                    SetOrbitTarget(new RbfxVector3(legsBody.X, floorY + 45f, legsBody.Z), dist, azimuthDeg, elevationDeg);
                    return;
                }
                // "upper_body" reaches this point only when no anchors were available; it then
                // aims 25 below the head from 150 away.
                if (frame == "upper_body" && RbfxSceneUtilities.IsHandleValid(_scene.HeadNode)
                    && RbfxBridge.NodeGetWorldPosition(_scene.HeadNode, out RbfxVector3 upperHead) == RbfxApiResult.Ok)
                {
                    float dist = 150f;
                    SetCameraPerspective(dist);
                    SetOrbitTarget(new RbfxVector3(upperHead.X, upperHead.Y - 25f, upperHead.Z), dist, azimuthDeg, elevationDeg);
                    return;
                }
                break;
        }
        // Any unknown shot, or one whose node lookup failed, ends in whole-body framing.
        _orbitWhole = true;
        FrameCamera(azimuthDeg, elevationDeg);
    }

    /// <summary>「legs:ID」の添え役（ID が無ければ主役）の場。体が無ければ <c>null</c>。</summary>
    private SceneAssembler LegsActor(string frame)
    {
        // An ID is taken only when the shot is longer than five characters and its fifth character
        // is a colon. For example, "legs:b2" gives "b2", while "legs" or "legs:" gives "", which
        // falls back to the main scene unless a crowd member has that id.
        string id = frame.Length > 5 && frame[4] == ':' ? frame.Substring(5) : "";
        SceneAssembler scene = _crowd.FirstOrDefault(c => c.Id == id)?.Scene ?? _scene;
        if (scene == null || !RbfxSceneUtilities.IsHandleValid(scene.BodyNode))
        {
            return null;
        }
        return scene;
    }

    private static string SceneFilePath(string sceneId) =>
        Path.Combine(AppStoragePaths.DataRoot, "scenes", sceneId, "scene.json");

    /// <summary>作品の scene.json を用意する（無い・手を入れていない古い同梱の写しなら同梱の版で置き換える）。</summary>
    private static async Task<string> EnsureSceneFileAsync(string sceneId)
    {
        string path = SceneFilePath(sceneId);
        // The live-slides scene is migrated only when a copy already exists, and this happens
        // before any replacement check.
        if (sceneId == LiveSlidesSceneId && File.Exists(path))
        {
            LiveSlidesMigrateActor();
        }
        // A forced refresh needs the refresh variable set to "1", an autorun value present, and a
        // bundled scene id; all three must hold.
        bool forceRefresh = Environment.GetEnvironmentVariable("EVSALIA_SCENE_REFRESH") == "1"
            && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("EVSALIA_AUTORUN"))
            && BundledSceneIds.Contains(sceneId);
        // An existing file is replaced only when it matches an older bundled copy; a user-edited
        // copy is never in the history and is kept.
        bool replace = forceRefresh || !File.Exists(path) || await IsUntouchedOldBundledCopyAsync(sceneId, path);
        if (replace)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await using Stream stream = await FileSystem.OpenAppPackageFileAsync("scenes/" + sceneId + ".scene.json");
            await using FileStream output = File.Create(path);
            await stream.CopyToAsync(output);
        }
        if (BundledSceneIds.Contains(sceneId))
        {
            // The replace flag is passed on, so when scene.json is replaced, its listed extra
            // files are overwritten as well.
            await EnsureBundledExtrasAsync(sceneId, Path.GetDirectoryName(path), replace);
        }
        return path;
    }

    /// <summary>
    /// Acts only on a bundled scene whose scene.json is current. It walks the names in order, skips
    /// unlisted ones, and refreshes the first listed name only if that name is old; it then stops
    /// either way, so at most one name is handled.
    /// </summary>
    private static async Task RefreshBundledSceneFileAsync(string sceneId, string path, IEnumerable<string> names, Action<string> log)
    {
        if (!BundledSceneIds.Contains(sceneId) || !File.Exists(path))
        {
            return;
        }
        if (!await BundledCopies.SceneIsCurrentAsync(sceneId, SceneFilePath(sceneId)))
        {
            return;
        }
        foreach (string name in names)
        {
            BundledCopies.State state = await BundledCopies.StateAsync(name, path);
            if (state == BundledCopies.State.Unlisted)
            {
                continue;
            }
            if (state == BundledCopies.State.Old)
            {
                await BundledCopies.RefreshIfOldAsync(name, path, log);
            }
            return;
        }
    }

    /// <summary>写しが同梱の前の版のどれかと同じで、今の同梱の版とは違うとき true。</summary>
    private static async Task<bool> IsUntouchedOldBundledCopyAsync(string sceneId, string path)
    {
        try
        {
            // The bundled history is read once and cached in a static field for all later calls.
            if (_bundledHistory == null)
            {
                Dictionary<string, HashSet<string>> map = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                await using (Stream s = await FileSystem.OpenAppPackageFileAsync("scenes/history.txt"))
                using (StreamReader reader = new StreamReader(s))
                {
                    foreach (string line in (await reader.ReadToEndAsync()).Split('\n'))
                    {
                        // Each history line is "sceneId hash". Lines that do not split into
                        // exactly two space-separated parts, or that start with '#', are skipped,
                        // and repeated hashes collapse in the set.
                        string[] parts = line.Trim().Split(' ');
                        if (parts.Length != 2 || parts[0].StartsWith('#'))
                        {
                            continue;
                        }
                        if (!map.TryGetValue(parts[0], out HashSet<string> hashes))
                        {
                            hashes = map[parts[0]] = new HashSet<string>(StringComparer.Ordinal);
                        }
                        hashes.Add(parts[1]);
                    }
                }
                _bundledHistory = map;
            }
            // A scene with no history, or a copy whose hash is not in that history, counts as
            // edited or unknown and is kept.
            if (!_bundledHistory.TryGetValue(sceneId, out HashSet<string> known))
            {
                return false;
            }
            string copy = ContentHash(await File.ReadAllBytesAsync(path));
            if (!known.Contains(copy))
            {
                return false;
            }
            byte[] bundled;
            await using (Stream s = await FileSystem.OpenAppPackageFileAsync("scenes/" + sceneId + ".scene.json"))
            using (MemoryStream ms = new MemoryStream())
            {
                await s.CopyToAsync(ms);
                bundled = ms.ToArray();
            }
            // A copy that already equals the current packaged version is not old, so no
            // replacement happens.
            if (ContentHash(bundled) == copy)
            {
                return false;
            }
            Log("[Scene] 同梱の作品「" + sceneId + "」の写しが前の版のまま（手を入れていない）なので、今の同梱の版に入れ替える");
            return true;
        }
        catch (Exception ex)
        {
            // A failure to read the history or the files leaves the copy in place, because the
            // method returns false.
            Log("[Scene] 同梱の作品の版の一覧を読めない：" + ex.Message);
            return false;
        }
    }

    /// <summary>同梱の作品に付くファイル（&lt;id&gt;.files.txt の一覧）を作品のフォルダへ写す。</summary>
    private static async Task EnsureBundledExtrasAsync(string sceneId, string sceneDir, bool refresh)
    {
        string list;
        try
        {
            // A missing list file means the scene has no extra files, so it returns without
            // logging.
            await using Stream s = await FileSystem.OpenAppPackageFileAsync("scenes/" + sceneId + ".files.txt");
            using StreamReader reader = new StreamReader(s);
            list = await reader.ReadToEndAsync();
        }
        catch (FileNotFoundException)
        {
            return;
        }
        catch (Exception ex)
        {
            Log("[Scene] 同梱の " + sceneId + ".files.txt を読めない：" + ex.Message);
            return;
        }
        int copied = 0;
        // Whether scene.json is current decides if existing extras may be refreshed in place.
        bool current = await BundledCopies.SceneIsCurrentAsync(sceneId, Path.Combine(sceneDir, "scene.json"));
        foreach (string rel in list.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
        {
            string dst = Path.Combine(sceneDir, rel);
            // An existing file is overwritten only on refresh. Otherwise it is refreshed in place
            // when the scene is current, or left as it is.
            if (File.Exists(dst) && !refresh)
            {
                if (current)
                {
                    await BundledCopies.RefreshIfOldAsync("scenes/" + sceneId + "/" + rel, dst, Log);
                }
                continue;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                await using Stream src = await FileSystem.OpenAppPackageFileAsync("scenes/" + sceneId + "/" + rel);
                await using FileStream output = File.Create(dst);
                await src.CopyToAsync(output);
                copied++;
            }
            catch (Exception ex)
            {
                Log($"[Scene] 同梱の {sceneId}/{rel} を写せない：{ex.Message}");
            }
        }
        if (copied > 0)
        {
            Log($"[Scene] 同梱の作品「{sceneId}」の付きのファイル {copied} 個を写した → {sceneDir}");
        }
    }

    /// <summary>
    /// Maps each body group name to its integer priority, leaving out "full_body" and "face". A
    /// group without "priority", or a file without "groups", throws from GetProperty to the caller.
    /// </summary>
    private static async Task<Dictionary<string, int>> LoadGroupPriorityAsync()
    {
        await using Stream s = await FileSystem.OpenAppPackageFileAsync("motions/body_groups.json");
        using (JsonDocument doc = await JsonDocument.ParseAsync(s))
        {
            return doc.RootElement.GetProperty("groups").EnumerateObject()
                .Where(g => g.Name is not ("full_body" or "face"))
                .ToDictionary(g => g.Name, g => g.Value.GetProperty("priority").GetInt32(), StringComparer.Ordinal);
        }
    }
}
