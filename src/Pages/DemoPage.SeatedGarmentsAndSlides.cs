/*
 * Dresses seated characters and drives full-screen slides. HeldGarmentsPrimaryAsync and
 * HeldGarmentsCrowdAsync both get pieces from HeldPrepareAsync, merge the cloth and shell masks
 * with OrHidden, apply the body-triangle hiding, then add each piece with its colour. HeldBoxes
 * and BoxWalls reshape seat boxes and turn them into closed collision shells. ClearSlides runs
 * when a scene is dropped, and UpdateSlides runs for each scene time. Both share
 * _slidesFullHidSet, which records whether the stage was hidden, so it can be shown again later.
 * SongDecodeCheckAsync is a separate diagnostic that writes one WAV file and one JSON file per
 * listed song.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorroRia.Appearance;
using NorroRia.Audio;
using NorroRia.Bake;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Utilities;
using Microsoft.Maui.Devices;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>背もたれ（<c>back</c>）の箱だけ、前の面を <paramref name="clear"/> cm 後ろへ下げる（箱の奥行きは 1cm 残す）。</summary>
    private IReadOnlyList<SitPlan.Box> HeldBoxes(IReadOnlyList<SitPlan.Box> boxes, string actorId, float clear)
    {
        // A zero or negative clearance returns the caller's list itself, not a copy.
        if (clear <= 0f)
            return boxes;

        // Boxes not named back go into the result unchanged, and the order of all boxes is kept.
        var held = new List<SitPlan.Box>(boxes.Count);
        foreach (SitPlan.Box box in boxes)
        {
            if (box.Name != "back")
            {
                held.Add(box);
                continue;
            }
            // The cut is capped so that at least 1 cm of depth remains. With clear 5 and depth 4,
            // the cut is 3. When the depth is 1 cm or less the cut is not positive and the box is
            // kept as it was.
            float cut = Math.Min(clear, box.SizeCm.Z - 1f);
            if (cut <= 0f)
            {
                held.Add(box);
                continue;
            }
            // Moving the centre by half the cut while shrinking the size by the whole cut keeps
            // Max.Z fixed and raises Min.Z by the cut. For example, centre z 0 and depth 10 give z
            // −5..5, and a cut of 3 gives centre 1.5, depth 7 and z −2..5.
            var moved = new SitPlan.Box(box.Name, box.CenterCm + new Vector3(0f, 0f, cut / 2f), box.SizeCm - new Vector3(0f, 0f, cut));
            Log(string.Create(CultureInfo.InvariantCulture,
                $"[Held] {actorId} 背もたれの箱の前を {cut:0.0}cm 下げた（z {box.Min.Z:0.0}→{moved.Min.Z:0.0}cm）"));
            held.Add(moved);
        }
        return held;
    }

    /// <summary>箱を 1 つずつ、外向きの三角 12 枚の壁にする（布が箱に入り込まないように）。</summary>
    private static IReadOnlyList<GarmentBaker.Wall> BoxWalls(IReadOnlyList<SitPlan.Box> boxes)
    {
        var walls = new List<GarmentBaker.Wall>();
        // The same gap value goes into every wall's BakeData.
        float gap = 1f / 60f;
        foreach (SitPlan.Box box in boxes)
        {
            Vector3 min = box.Min;
            Vector3 max = box.Max;
            // Bits of the corner index choose max over min: bit 0 for X, bit 1 for Y, bit 2 for Z.
            // So corner 0 is Min and corner 7 is Max.
            Vector3[] corners = Enumerable.Range(0, 8)
                .Select(i => new Vector3((i & 1) != 0 ? max.X : min.X, (i & 2) != 0 ? max.Y : min.Y, (i & 4) != 0 ? max.Z : min.Z))
                .ToArray();
            // Each quad lists one face's corners in order around it. For example, {0,2,3,1} all
            // have bit 2 clear, so they form the Min.Z face, and {1,3,7,5} all have bit 0 set, so
            // they form the Max.X face.
            int[][] faces =
            {
                new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 },
                new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 },
            };
            var indices = new List<uint>();
            foreach (int[] face in faces)
            {
                Vector3 p0 = corners[face[0]];
                Vector3 p1 = corners[face[1]];
                Vector3 p2 = corners[face[2]];
                // The face centre, taken as the average of its four corners, is what the outward
                // test below compares against the box centre.
                Vector3 center = (corners[face[0]] + corners[face[1]] + corners[face[2]] + corners[face[3]]) / 4f;
                // 面の向きが箱の中心から外を向くように巻きを揃える。
                int[] tris = Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), center - box.CenterCm) > 0f
                    ? new[] { face[0], face[1], face[2], face[0], face[2], face[3] }
                    : new[] { face[0], face[2], face[1], face[0], face[3], face[2] };
                // Each face becomes two triangles that share face[0], so every box gets 36 indices
                // into its 8 corners.
                indices.AddRange(tris.Select(i => (uint)i));
            }
            // The corners are flattened as x, y, z triples in corner-index order, which keeps the
            // index values above valid.
            var positions = new float[24];
            for (int k = 0; k < 8; k++)
            {
                positions[k * 3] = corners[k].X;
                positions[k * 3 + 1] = corners[k].Y;
                positions[k * 3 + 2] = corners[k].Z;
            }
            // Each box becomes its own wall with its own 8 vertices. An empty box list gives an
            // empty wall list.
            walls.Add(new GarmentBaker.Wall(new BakeData(positions, 1, 0, 8, gap, indices.ToArray()), false, null, -1f));
        }
        return walls;
    }

    /// <summary>1 人目に、座った形の服を骨で運ぶ形で着せる。体が無ければ着せるものも無いので成功として返す。</summary>
    private async Task<bool> HeldGarmentsPrimaryAsync(string sceneId, ScenePlayer player, List<string> garments,
        List<(AppearanceItem Item, BodyShellBuilder.Shell Shell)> shells, bool[]? shellHidden, int gen)
    {
        // Both the pattern and the body skin are required. When a body exists but either one is
        // missing, this fails with a log line only, and no status text is shown.
        if (_scene.Pattern is not { } pattern || _scene.BodySkin is not { } skin)
        {
            if (!_scene.HasBody)
                return true;
            Log("[Dress] 1 人目に座った形の服を着せられない：型紙か体のスキニングが無い");
            return false;
        }

        Stopwatch sw = Stopwatch.StartNew();
        List<HeldPiece>? pieces;
        bool[]? clothHidden;
        string note;
        try
        {
            // The status is set before the await, so it stays on screen while poses are collected.
            SetStatus(Str.Main_GarmentBakingCollectingPoses(GarmentListText(garments)), true);
            (pieces, clothHidden, note) = await HeldPrepareAsync(pattern.BodyId, skin, _sitBoxes, player.ActorId,
                _scene, null, _animator, player, garments, _garmentSteps, sceneId);
            // BakeGaveUp is asked right after the await, and again in the catch, before anything
            // is logged or applied. When it returns true, this returns false and leaves the scene
            // untouched.
            if (BakeGaveUp(gen, player, "座った形の布を作った後"))
                return false;
        }
        catch (Exception ex)
        {
            if (BakeGaveUp(gen, player, "座った形の布で例外 " + ex.GetType().Name + " の後"))
                return false;
            Log($"[Held] 失敗: {ex}");
            SetStatus(Str.Main_GarmentBakeFailed(ex.Message), false);
            return false;
        }
        // Null pieces means preparation refused, and the note carries the reason shown to the
        // user.
        if (pieces == null)
        {
            Log("[Held] NG " + note);
            SetStatus(Str.Main_GarmentBakeFailed(note), false);
            return false;
        }

        // The stored results of the previous bake are dropped here, and the new cloth mask is kept
        // in _lastClothHidden.
        _lastBakes = null;
        _lastLivePlan = null;
        _lastStoreDir = "";
        _lastClothHidden = clothHidden;

        // The merged mask is applied only if it hides at least one triangle. Otherwise a mask left
        // from before is cleared. _lastHiddenBody changes only when the scene call reports
        // success.
        bool[]? hidden = OrHidden(clothHidden, shellHidden);
        if (hidden != null && hidden.Any(h => h))
        {
            (bool ok, string msg) = _scene.SetHiddenBodyTriangles(hidden);
            Log("[Held] " + msg);
            _lastHiddenBody = ok ? hidden : null;
        }
        else if (_lastHiddenBody != null || _scene.HiddenBodyTriangles != null)
        {
            (bool ok, string msg) = _scene.SetHiddenBodyTriangles(null);
            Log("[Held] " + msg);
            if (ok)
                _lastHiddenBody = null;
        }

        var parts = new List<string>();
        // The first piece that fails ends dressing with false. Pieces already added are not
        // removed here.
        foreach (HeldPiece piece in pieces)
        {
            (float r, float g, float b) = ColorFor(piece.Id, _primaryColors);
            (bool ok, string msg) = _scene.AddHeldGarment(piece.Settled, piece.RestA, piece.Idx, piece.W, piece.Id, r, g, b);
            parts.Add(ok ? msg : "NG " + msg);
            if (!ok)
            {
                Log("[Held] NG " + piece.Id + " を出せない：" + msg);
                return false;
            }
        }
        // Shells and cards are added after the garments. Their results reach only the log text and
        // never change the return value.
        foreach ((AppearanceItem item, BodyShellBuilder.Shell shell) in shells)
            parts.Add(AddShellPart(item, shell).Item2);
        foreach ((AppearanceItem item, CardsSpec spec) in _lastCards)
            parts.Add(AddCardsPart(item, spec).Item2);

        // Hair hiding, a garment update at time 0 and recording the shown mode all happen only
        // after every piece was added.
        ApplyHairHide();
        _scene.UpdateGarment(0d);
        _shownGarmentMode = GarmentMode;
        Log($"[Bake] {sceneId}（座った形を骨で運ぶ）: {note}／{string.Join("／", parts)}（{sw.Elapsed.TotalSeconds:0.0} 秒）");
        return true;
    }

    /// <summary>群衆の 1 人に座った形の服を着せる。戻り値は（記録の文、画面に出す失敗の文。無ければ <c>null</c>）。</summary>
    private async Task<(string, string?)> HeldGarmentsCrowdAsync(string actorId, SceneAssembler sc, SceneAnimator? animator,
        ScenePlayer player, string bodyId, BodySeedSkin.Result bodySkin, IReadOnlyList<string> garments, SitFit fit,
        string sceneId, IReadOnlyDictionary<string, string> steps, bool[]? shellHidden,
        IReadOnlyDictionary<string, (float, float, float)> colors, double? shellLiftCm = null)
    {
        (List<HeldPiece>? pieces, bool[]? clothHidden, string note) = await HeldPrepareAsync(bodyId, bodySkin, fit.Boxes, actorId,
            sc, shellLiftCm, animator, player, garments, steps, sceneId);
        // The first item of the result is log text and the second is the message for the screen.
        if (pieces == null)
            return ("NG 衣服を作れない（" + note + "）", Str.Main_GarmentBakeFailed(note));

        // Unlike the first actor, a failure to hide skin here returns before any piece is added,
        // with empty log text.
        bool[]? hidden = OrHidden(clothHidden, shellHidden);
        if (hidden != null && hidden.Any(h => h))
        {
            (bool ok, string msg) = sc.SetHiddenBodyTriangles(hidden);
            Log("[Actors] " + actorId + " " + msg);
            if (!ok)
                return ("", Str.Actor_CantHideSkinUnderClothes(msg));
        }
        else if (sc.HiddenBodyTriangles != null)
        {
            string msg = sc.SetHiddenBodyTriangles(null).Item2;
            Log("[Actors] " + actorId + " " + msg);
        }

        var parts = new List<string>();
        string? firstError = null;
        // All pieces are tried even after a failure. Every result goes into the log, but only the
        // first error is reported.
        foreach (HeldPiece piece in pieces)
        {
            (float r, float g, float b) = ColorFor(piece.Id, colors);
            (bool ok, string msg) = sc.AddHeldGarment(piece.Settled, piece.RestA, piece.Idx, piece.W, piece.Id, r, g, b);
            parts.Add(ok ? msg : "NG " + msg);
            if (!ok && firstError == null)
                firstError = msg;
        }
        return (string.Join("・", parts) + "（" + note + "）",
            firstError == null ? null : Str.Main_GarmentBakeFailed(firstError));
    }

    /// <summary>前の場面のスライドを捨て、使わなくなった資源を放す。</summary>
    private void ClearSlides()
    {
        // The video is stopped and the full-slide flag is reset even when there is no plate or it
        // is empty.
        StopVideoNow("前の場面のスライドを捨てる");
        _slidesFullHidSet = false;
        SlidePlate? plate = _slidePlate;
        if (plate == null || plate.Count <= 0)
            return;
        plate.Clear();
        // Unused resources are released only after the slides are cleared. The log line appears
        // only when the call returns 0 and something was released, with byte counts divided by
        // 1048576 to show MB.
        if ((int)RbfxBridge.ResourceCacheReleaseUnused(out uint released, out ulong before, out ulong after) == 0 && released > 0u)
            Log(string.Create(SlidesInv,
                $"[Slides] 前の場面のスライドを放した：資源 {released} 個（置き場 {before / 1048576.0:0.0}→{after / 1048576.0:0.0}MB）"));
    }

    /// <summary>スライドを場面の時刻 <paramref name="t"/> に合わせる。全面スライドが画面を覆っている間は室内（場面の台）を描かない。</summary>
    private void UpdateSlides(double t)
    {
        SlidePlate? plate = _slidePlate;
        if (plate == null)
            return;
        // The plate follows the stage set on every call, whether or not a full-screen cut is
        // active.
        plate.Update(_scene.StageSet, t);

        SlidePlate.FullLayout? layout = null;
        // Cover defaults to true, so a full cut with no move phase counts as fully covering.
        bool cover = true;
        float fade = 0f;
        if (plate.Count > 0 && SlideCutAt(t) is { SlidesFull: true } cut
            && _scene.StageSet is { Screens: { Count: > 0 } screens })
        {
            string? key = cut.Screen;
            // The screen named by the cut is used. When the cut names none, or no screen has that
            // key, the first screen is used.
            StageSetBuilder.PlacedScreen screen = (key != null ? screens.FirstOrDefault(s => s.Key == key) : null) ?? screens[0];
            float aspect = FrameAspect;
            (float x0, float y0, float x1, float y1) = SceneCamera.SlidesFullRect(aspect, screen.Aspect, cut.Side, cut.ActorSize);
            // The field of view is 0 when no capture aspect is set. Otherwise it is
            // _edgeFitCaptureFov, or 40 when that is not positive.
            float fov = CaptureAspect.HasValue ? (_edgeFitCaptureFov > 0f ? _edgeFitCaptureFov : 40f) : 0f;
            if (SlidesMoveFor(cut, t) is { } move)
            {
                // Only the Full and Hold phases cover. Dissolve fades in with eased K, Reveal
                // fades out, and any other phase has no fade.
                cover = move.Phase is SceneCamera.SlidesPhase.Full or SceneCamera.SlidesPhase.Hold;
                fade = move.Phase switch
                {
                    SceneCamera.SlidesPhase.Dissolve => (float)SceneCamera.EaseInOut(move.K),
                    SceneCamera.SlidesPhase.Reveal => 1f - (float)SceneCamera.EaseInOut(move.K),
                    _ => 0f,
                };
            }
            // A layout exists while the slide covers or fades, and it sits FullPlateBehindM beyond
            // the camera's current distance.
            if (cover || fade > 0f)
                layout = new SlidePlate.FullLayout(screen.Key, x0, y0, x1, y1, screen.Spec.Back,
                    CurrentPose().Distance + FullPlateBehindM, aspect, fov);
        }

        // The stage is hidden only while the slide fully covers, never during a fade.
        bool hideStage = layout != null && cover;
        // Stage visibility is touched only while hiding, or when this method hid it on the last
        // call. When showing it again, _backdropForcedHidden still keeps it hidden.
        if (_scene.StageSet is { } stage && (hideStage || _slidesFullHidSet))
        {
            bool visible = !hideStage && !_backdropForcedHidden;
            if (stage.Visible != visible)
                _scene.SetStageSetVisible(visible);
        }
        // Only changes between covered and not covered are logged, and only when the plate asks
        // for swap logging.
        if (hideStage != _slidesFullHidSet && plate.LogSwaps)
            Log(string.Create(SlidesInv,
                $"[Slides] 全面 {(!hideStage ? "終わり" : $"始まり：画面 {layout!.Screen}・四角 ({layout.X0:0.000},{layout.Y0:0.000})〜({layout.X1:0.000},{layout.Y1:0.000})・距離 {layout.DistanceM:0.00}m")}（場面 {t:0.000} 秒）"));
        _slidesFullHidSet = hideStage;
        // UpdateFull runs on every call, with a null layout when no full slide applies.
        plate.UpdateFull(MainCameraNodeHandle, t, layout, cover, fade);
    }

    /// <summary>環境変数 <c>ATOI_SONG_DECODE</c>（カンマ区切り）の曲を 1 つずつ WAV に解き、かかった時間とメモリを記録に残す。</summary>
    private async Task SongDecodeCheckAsync()
    {
        Log("[SongDecode] ===== 曲を解く 開始 =====");
        try
        {
            string dir = FreshShotDirectory("atoi_demo_songdecode");
            var opts = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            // An unset or empty variable gives no entries, so only done.txt is written.
            foreach (string entry in (Environment.GetEnvironmentVariable("ATOI_SONG_DECODE") ?? "")
                         .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Relative entries are resolved under ShotRoot.
                string path = Path.IsPathRooted(entry) ? entry : Path.Combine(ShotRoot, entry);
                // Dots become underscores, so song.mp3 writes song_mp3.wav and song_mp3.run.json.
                string name = Path.GetFileName(path).Replace('.', '_');
                if (!File.Exists(path))
                {
                    Log("[SongDecode] NG " + entry + "：無い");
                    continue;
                }

                var run = new Dictionary<string, object>
                {
                    ["where"] = $"アプリ demo-song-decode（{DeviceInfo.Current.Model}・{DeviceInfo.Current.Platform} {DeviceInfo.Current.VersionString}）",
                    ["file"] = Path.GetFileName(path),
                    ["bytes"] = new FileInfo(path).Length,
                };
                Stopwatch sw = Stopwatch.StartNew();
                byte[]? wav = null;
                SongFile.Info? info = null;
                string? stop = null;
                List<MemoryWatch.StageRec> stages;
                using (var mem = new MemoryWatch(false))
                {
                    mem.Stage("解く");
                    try
                    {
                        (wav, info) = await Task.Run(() =>
                        {
                            byte[] bytes = SongFile.ToWav16(path, out SongFile.Info decoded);
                            return (bytes, decoded);
                        });
                    }
                    catch (SongFile.StoppedException ex)
                    {
                        stop = ex.Reason + "・" + ex.Message;
                    }
                    mem.Stage("終わり");
                    Thread.Sleep(100);
                    stages = mem.Finish();
                }
                double ms = sw.Elapsed.TotalMilliseconds;
                // The second value from ProcessMemory.Read is recorded as the lifetime maximum.
                double lifeMax = ProcessMemory.Read().Item2;

                run["ms"] = Math.Round(ms, 1);
                // An empty stopped value means decoding finished.
                run["stopped"] = stop ?? "";
                if (info != null)
                    run["info"] = new Dictionary<string, object>
                    {
                        ["kind"] = info.Kind,
                        ["sample_rate"] = info.SampleRate,
                        ["channels"] = info.Channels,
                        ["frames"] = info.Frames,
                        ["clipped"] = info.Clipped,
                    };
                run["detail"] = SongFile.LastDetail;
                run["memory_stages"] = stages.Select(s => new Dictionary<string, object>
                {
                    ["stage"] = s.Name,
                    ["start_mb"] = Math.Round(s.StartMb, 1),
                    ["end_mb"] = Math.Round(s.EndMb, 1),
                    ["max_mb"] = Math.Round(s.MaxMb, 1),
                }).ToList();
                run["memory_lifetime_max_mb"] = Math.Round(lifeMax, 1);

                // The WAV is written only when decoding succeeded, and the JSON is always written.
                if (wav != null)
                    await File.WriteAllBytesAsync(Path.Combine(dir, name + ".wav"), wav);
                await File.WriteAllTextAsync(Path.Combine(dir, name + ".run.json"), JsonSerializer.Serialize(run, opts));
                // A null stop implies info was set, which the null-forgiving access relies on.
                Log(stop == null
                    ? $"[SongDecode] {name}：{info!.SampleRate}Hz・{info.Channels}ch・{info.Frames} 標本・{ms:0} ms・起動からの最大 {lifeMax:0} MB・{JsonSerializer.Serialize(SongFile.LastDetail, opts).Replace('\n', ' ')}"
                    : "[SongDecode] " + name + "：止めた " + stop);
                // The decoded buffer is dropped and a collection is forced before the next file is
                // measured.
                wav = null;
                GC.Collect();
            }
            // The done marker, holding a round-trip local timestamp, is written only if no
            // exception escaped the loop.
            File.WriteAllText(Path.Combine(dir, "done.txt"), DateTime.Now.ToString("O"));
        }
        catch (Exception ex)
        {
            Log($"[SongDecode] NG {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        }
        // Shot files are made readable and the end line is logged even after a failure.
        MakeShotsReadable();
        Log("[SongDecode] ===== 曲を解く 終了 =====");
    }
}
