/*
 * The wig and face-seed side of the core. PushWigOutOfHead pushes a wig (and its bangs card)
 * clear of the loaded head through WigHeadPush, AttachWigCore converts the pushed files and hangs
 * them under the Head bone with their hair materials, and SetHairHide records a hat's hair volume
 * and hangs the wig again so it takes effect. PrepareFaceSeedAsync writes the seed a body is built
 * from (face shape, skin tone, makeup), PlainFaceTextureAsync picks the face picture when no makeup
 * is chosen, and TryBodyCacheAsync looks a finished seed and model up in BodySeedCache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using NorroRia.Appearance;
using NorroRia.Pattern;
using NorroRia.Storage;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>カツラの glb に添う前髪の glb（…_headlocal.glb → …_bangs_headlocal.glb）。無ければ null。</summary>
    private static string? BangsGlbFor(string glb)
    {
        // Path.ChangeExtension with a null extension strips only the last extension, so
        // "w/cap_headlocal.glb" becomes "w/cap_headlocal" before the suffix test.
        var stem = Path.ChangeExtension(glb, null);
        const string tag = "_headlocal";
        // The comparison is ordinal, so "_HeadLocal" does not match, and a wig whose name lacks
        // the suffix never gets a bangs partner.
        if (!stem.EndsWith(tag, StringComparison.Ordinal)) return null;
        // The suffix is replaced rather than appended to: "w/cap_headlocal" becomes
        // "w/cap_bangs_headlocal.glb".
        var bangs = stem[..^tag.Length] + "_bangs_headlocal.glb";
        // A name that fits the pattern still yields null when no such file sits beside the wig.
        return File.Exists(bangs) ? bangs : null;
    }

    /// <summary>
    /// カツラ（と前髪）を今の頭の面の外へ押し出した glb を書く。Src は押した本体、Dst は押した前髪
    /// （無ければ null）、Note は説明。押せないときは元の glb をそのまま返す。
    /// </summary>
    private (string Src, string Dst, string Note) PushWigOutOfHead(string glb, string? seedPath)
    {
        // A null argument falls back to the seed the body was last loaded from; SetHairHide passes
        // null to take this path.
        seedPath ??= LoadedSeedPath;
        // The bangs file is found before the pose check, so even the unpushed fallbacks report the
        // original bangs path.
        var bangs = BangsGlbFor(glb);
        // Pushing needs a seed file and the Head bone's rest matrix. If either is missing, the wig
        // is returned untouched and the reason goes into WigPushNote.
        if (seedPath is null || BodyPose is null || !BodyPose.TryRestMatrix("Head", out var headRest))
        {
            WigPushNote = "押し出さない（頭の静止姿勢が無い）";
            return (glb, bangs, WigPushNote);
        }
        try
        {
            // The two lambdas defer loading to WigHeadPush. The first returns the body skin
            // through the PushSeed cache, and the second returns the face corner positions.
            var (main, pushedBangs, note) = WigHeadPush.PushToFiles(
                glb, bangs, seedPath, headRest, UnitsPerMeter * HeadWidthScale, WigPushGapCm, _headShapeKey,
                () => PushSeed(seedPath),
                () =>
                {
                    // The face source already loaded is reused when there is one. Any load failure
                    // returns null instead of aborting the push.
                    try { return (_faceSource ?? FaceMeshSource.Load(seedPath)).CornerPositions; }
                    catch { return null; }
                });
            WigPushNote = note;
            // When the push writes no bangs file, the unpushed bangs path (possibly null) is kept
            // so AttachWigCore can still hang it.
            return (main, pushedBangs ?? bangs, note);
        }
        catch (Exception ex)
        {
            // Any failure in the push keeps the original files, and the message goes into the note
            // so the caller's report shows it.
            WigPushNote = "押し出せなかった（元のまま）: " + ex.Message;
            return (glb, bangs, WigPushNote);
        }
    }

    /// <summary>押し出しに使う体の素地。同じシードなら読み直さない。</summary>
    private BodySeedSkin.Result PushSeed(string seedPath)
    {
        // The lock stops two pushes from loading or replacing the cached seed at the same time.
        lock (_pushSeedLock)
        {
            // The file is reloaded only when nothing is cached or the path differs. The same path
            // given twice reads the file once, even if it has changed on disk since.
            if (_pushSeed is null || _pushSeedPath != seedPath)
            {
                using var fs = File.OpenRead(seedPath);
                _pushSeed = BodySeedSkin.Load(fs);
                // The path is recorded only after Load succeeds, so an exception from Load leaves
                // the earlier cached pair intact.
                _pushSeedPath = seedPath;
            }
            return _pushSeed;
        }
    }

    /// <summary>押し出したカツラを mdl にして頭の骨へ付け、前髪・色・艶・調整を当てる。</summary>
    private (bool Ok, string Message) AttachWigCore(string glb, (string Src, string Dst, string Note) push)
    {
        // A wig hangs from the body's Head bone, so nothing happens until a body is loaded.
        if (!HasBody) return (false, "先に人体を読むこと。");
        // The old wig and bangs are removed first, so a failure below leaves no wig at all rather
        // than the previous one.
        RemoveWig();
        var sw = Stopwatch.StartNew();
        // Under a hat the wig is pushed into the crown or cut at the opening first.
        var source = push.Src;
        // HairHideNote is overwritten here and later extended with the bangs result, so it
        // describes only this attach.
        if (HairHide is { } hat) (source, HairHideNote) = FitUnderHat(push.Src, hat);
        // The mdl is written beside the glb it comes from, so a hat-fitted wig converts inside the
        // wig_hat cache folder.
        var mdl = Path.ChangeExtension(source, ".mdl");
        var rc = ConvertWigGlb(source, mdl);
        // An Ok code with no output file on disk is also treated as a failure.
        if (rc != RbfxApiResult.Ok || !File.Exists(mdl))
            return (false, $"カツラを mdl にできない rc={rc} err={RbfxBridge.GetLastError()}");

        // The picture sits beside the source wig, not beside the pushed copy.
        var (texture, delta) = WigTextureFor(glb);
        // This passes the same UnitsPerMeter and HeadWidthScale that the push and FitUnderHat
        // scale by.
        if (!WigAttacher.TryAttachWig(BodyNode, mdl, out var node, out var model, out var material,
                "Head", UnitsPerMeter, HeadWidthScale, texture, delta, _log))
            return (false, "カツラを付けられない（頭の骨が無いか、モデルを読めない）");
        WigNode = node;
        WigModel = model;
        WigMaterial = material;
        // The source glb is stored, not the pushed or hat-fitted copy, so SetHairHide can rerun
        // the whole chain from it.
        WigGlbPath = glb;
        TrackDrawn(WigModel, false, "髪");
        // This keeps the mesh that was actually converted; a load failure just leaves the check
        // mesh null.
        try { _hairCheckGlb = GlbMesh.Load(source); } catch { _hairCheckGlb = null; }

        string bangsNote = "";
        // The pushed bangs are preferred, with the unpushed file beside the wig as the fallback.
        var bangsGlb = push.Dst ?? BangsGlbFor(glb);
        if (bangsGlb is not null)
        {
            // The bangs picture is looked up beside the original bangs file, so a pushed copy in
            // another folder still finds its texture.
            var (bangsTexture, bangsDelta) = WigTextureFor(BangsGlbFor(glb) ?? bangsGlb);
            if (HairHide is { } bangsHat)
            {
                (bangsGlb, var bangsHatNote) = FitUnderHat(bangsGlb, bangsHat);
                // The bangs result is appended to the note already set for the wig body.
                HairHideNote += "／前髪 " + bangsHatNote;
            }
            var bangsMdl = Path.ChangeExtension(bangsGlb, ".mdl");
            // A bangs failure does not fail the attach; the wig stays on and only bangsNote
            // changes.
            if (ConvertWigGlb(bangsGlb, bangsMdl) == RbfxApiResult.Ok && File.Exists(bangsMdl)
                && WigAttacher.TryAttachWig(BodyNode, bangsMdl, out var bangsNode, out var bangsModel, out var bangsMaterial,
                    "Head", UnitsPerMeter, HeadWidthScale, bangsTexture, bangsDelta, _log))
            {
                BangsNode = bangsNode;
                BangsMaterial = bangsMaterial;
                TrackDrawn(bangsModel, false, "髪");
                bangsNote = "・前髪付き";
            }
            else bangsNote = "・前髪を付けられない";
        }

        // The colour goes to both materials, and a handle that is not valid, such as bangs that
        // were never attached, is skipped.
        if (HairColor is { } c)
            foreach (var m in new[] { WigMaterial, BangsMaterial })
                if (RbfxSceneUtilities.IsHandleValid(m)) WigAttacher.SetHairColor(m, c.R, c.G, c.B, _log);
        // Adjustments run after the nodes exist, because they act on the freshly attached nodes.
        if (WigAdjustOn) ApplyWigAdjustToNodes();
        // The elapsed time covers removal, hat fitting, conversion and attaching, but not the push
        // done before this call.
        return (true, $"カツラ {Path.GetFileNameWithoutExtension(glb)}{bangsNote}／{push.Note}（{sw.ElapsedMilliseconds}ms）");
    }

    /// <summary>カツラの絵：…_delta.png（変化の地図）があればそれ、無ければ同じ名前の jpg か png。</summary>
    private static (string? Path, bool Delta) WigTextureFor(string glb)
    {
        // The delta map takes priority over a plain picture: "hair.glb" with both "hair_delta.png"
        // and "hair.jpg" present uses the png with Delta true.
        var delta = Path.ChangeExtension(glb, null) + "_delta.png";
        if (File.Exists(delta)) return (delta, true);
        // jpg is tried before png, and the first file that exists wins.
        foreach (var ext in new[] { ".jpg", ".png" })
        {
            var candidate = Path.ChangeExtension(glb, ext);
            if (File.Exists(candidate)) return (candidate, false);
        }
        // No picture at all returns a null path with Delta false.
        return (null, false);
    }

    /// <summary>
    /// 帽子が髪を消す範囲を替える。形が変わったときだけ、付けているカツラを付け直して効かせる。
    /// </summary>
    public (bool Changed, string Note) SetHairHide(HairHideVolume? hide)
    {
        // Signatures compare as strings and two nulls count as equal, so clearing an already clear
        // hide changes nothing and returns the current note.
        if (hide?.Signature == HairHide?.Signature) return (false, HairHideNote);
        HairHide = hide;
        HairHideNote = hide is null ? "髪を消さない" : $"{hide.ItemId}（{hide.Mode}）{hide.Note}";
        // Only a wig already hung on a loaded body is redone; otherwise the new volume waits for
        // the next attach.
        if (WigGlbPath is { } glb && HasBody)
        {
            // The push is redone from scratch because AttachWigCore removes the old wig and needs
            // a fresh push result.
            var (ok, message) = AttachWigCore(glb, PushWigOutOfHead(glb, null));
            // A failure is only logged: HairHide stays set and Changed is still returned as true.
            if (!ok) _log($"[{_name}] 髪を消す範囲を替えたがカツラを付け直せない：{message}");
        }
        return (true, HairHideNote);
    }

    /// <summary>
    /// 帽子の中に収まるようにしたカツラの glb を書く。push の帽子は髪を冠の内側へ押し込み（裏返った三角形を
    /// 前・横・後ろに分けて数える）、ほかの帽子は開口より上の三角形を描かない。頭の静止姿勢が無ければ元のまま。
    /// </summary>
    private (string Glb, string Note) FitUnderHat(string glb, HairHideVolume hat)
    {
        // The inverse carries fitted points back into glb space, and a rest matrix that cannot be
        // inverted skips fitting just like a missing one.
        if (BodyPose is null || !BodyPose.TryRestMatrix("Head", out var headRest) || !Matrix4x4.Invert(headRest, out var inv))
            return (glb, $"{hat.ItemId}：頭の静止姿勢が無いので帽子に合わせない");
        // This converts glb units to body units; for example, UnitsPerMeter 100 with
        // HeadWidthScale 1.1 turns 0.1 into 11.
        var scale = UnitsPerMeter * HeadWidthScale;
        // Glb → body space: scale, the Head rest transform, then mirror X (as the head push does).
        Vector3 ToBody(Vector3 v) { var t = Vector3.Transform(v * scale, headRest); return t with { X = -t.X }; }
        // This is the exact inverse of ToBody: it undoes the mirror, then the rest transform, then
        // divides the scale back out.
        Vector3 ToGlb(Vector3 p) => Vector3.Transform(p with { X = -p.X }, inv) / scale;
        try
        {
            // The counts are cleared first, so a failure part-way leaves zeros rather than the
            // counts of a previous hat.
            HatFlipLast = default;
            var doc = GlbMesh.Load(glb);
            // There is one entry per part, in part order, matching what WriteWithGeometry receives
            // alongside doc.
            var geoms = new List<GlbMesh.PartGeometry?>();
            var hideScope = new HairHideScope { hide = hat };
            // Each part has three counters: index 0 for front, 1 for side and 2 for back.
            var flips = new FlipScope { flipWhere = new int[doc.Parts.Length, 3] };
            int hidden = 0, moved = 0, flipAll = 0, flipSeen = 0, flipAfter = 0, outside = 0;
            // A point above the opening that lies beyond the crown would show through the hat.
            bool Outside(Vector3 v)
            {
                // Points below the opening never count as outside.
                if (hat.HeightAboveOpening(v) < 0f) return false;
                var d = new Vector3(v.X - hat.CenterX, v.Y - hat.PushCenterY, v.Z - hat.CenterZ);
                // The distance from the push centre is compared with the crown radius in that
                // direction.
                return d.Length() > hat.CrownRadiusAt(d.X, d.Y, d.Z);
            }
            for (int p = 0; p < doc.Parts.Length; p++)
            {
                var part = doc.Parts[p];
                // These are body-space copies of the vertices; the index list is shared with the
                // part.
                var mesh = new MeshScope { orig = part.Positions.Select(ToBody).ToArray(), idx = part.Indices };
                if (hat.Mode == "push")
                {
                    // Each vertex is moved by the volume's push, and moved counts only those whose
                    // position actually changed.
                    var now = mesh.orig.Select(v => hat.Push(v)).ToArray();
                    moved += now.Where((v, i) => v != mesh.orig[i]).Count();
                    var seen = new List<int>();
                    // The loop steps over whole triangles, so a trailing one or two indices are
                    // ignored.
                    for (int t = 0; t + 2 < mesh.idx.Length; t += 3)
                    {
                        // A flip is judged between the original and the pushed positions of the
                        // same triangle.
                        if (!IsTriangleFlipped(t, now, ref mesh)) continue;
                        flipAll++;
                        // Bin 36 (−Z) is the hat's front and bin 0 (+Z) its back, as in the volume's bins.
                        var c = (mesh.orig[(int)mesh.idx[t]] + mesh.orig[(int)mesh.idx[t + 1]] + mesh.orig[(int)mesh.idx[t + 2]]) / 3f;
                        float dx = c.X - hat.CenterX, dz = c.Z - hat.CenterZ;
                        // A sideways offset larger than the front-back offset goes in the side
                        // bin; otherwise negative Z is front and zero or positive Z is back. For
                        // example, dx 3 with dz -1 is side, and dx 1 with dz -3 is front.
                        flips.flipWhere[p, MathF.Abs(dx) > MathF.Abs(dz) ? 1 : dz < 0 ? 0 : 2]++;
                        // A flip lower than HatSeenAboveRimCm over the opening is not hidden by the hat.
                        if (MinHeightAboveOpening(t, ref hideScope, ref mesh) < HatSeenAboveRimCm) seen.Add(t);
                    }
                    // flipSeen counts only flips low enough to show; flips higher up stay under
                    // the hat.
                    flipSeen += seen.Count;
                    // All three vertices of each visible flip go back to their unpushed place, so
                    // neighbouring triangles that share those vertices move back too.
                    if (HatFlipFixOn)
                        foreach (var t in seen)
                            for (int k = 0; k < 3; k++) now[mesh.idx[t + k]] = mesh.orig[mesh.idx[t + k]];
                    // The flips are recounted after any restore; with the fix off, this equals
                    // flipSeen.
                    for (int t = 0; t + 2 < mesh.idx.Length; t += 3)
                        if (IsTriangleFlipped(t, now, ref mesh) && MinHeightAboveOpening(t, ref hideScope, ref mesh) < HatSeenAboveRimCm)
                            flipAfter++;
                    // This is counted on the final positions, after any restore.
                    outside += now.Count(Outside);
                    // Normals and UVs are kept from the source even though the positions moved.
                    geoms.Add(new GlbMesh.PartGeometry(now.Select(ToGlb).ToArray(), part.Normals, part.Uv, part.Indices));
                }
                else
                {
                    // The cut mode keeps vertex positions and drops whole triangles from the index
                    // list.
                    var kept = new List<uint>(part.Indices.Length);
                    for (int t = 0; t + 2 < part.Indices.Length; t += 3)
                    {
                        // A triangle is dropped when its lowest corner is above minus MarginCm:
                        // with MarginCm 1, a lowest height of -0.5 is dropped and -2 is kept.
                        if (MinHeightAboveOpening(t, ref hideScope, ref mesh) > -hat.MarginCm) { hidden++; continue; }
                        kept.Add(part.Indices[t]); kept.Add(part.Indices[t + 1]); kept.Add(part.Indices[t + 2]);
                    }
                    // Vertices shared by kept triangles are counted once, using their unmoved
                    // positions.
                    outside += kept.Distinct().Count(i => Outside(mesh.orig[i]));
                    geoms.Add(new GlbMesh.PartGeometry(part.Positions, part.Normals, part.Uv, kept.ToArray()));
                }
            }
            // These stay zero in cut mode, since only push mode counts flips.
            HatFlipLast = (flipAll, flipSeen, flipAfter);
            var dir = Path.Combine(FileSystem.CacheDirectory, "wig_hat");
            Directory.CreateDirectory(dir);
            // FNV-1a over the signature's characters gives one cached file per hat shape; the
            // signature "a" gives the key e40c292c.
            var key = (uint)hat.Signature.Aggregate(2166136261U, (h, ch) => (h ^ ch) * 16777619U);
            // The file is named after the source wig plus the key, so the same wig under the same
            // hat overwrites its earlier file.
            var outGlb = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(glb)}__hat_{key:x8}.glb");
            GlbMesh.WriteWithGeometry(doc, outGlb, geoms);
            var note = (hat.Mode == "push"
                ? $"{hat.ItemId}：髪を冠の内へ {moved} 点押し込んだ・裏返り {flipAll}（見える所 {flipSeen}・直した後 {flipAfter}）"
                  + string.Concat(Enumerable.Range(0, doc.Parts.Length).Select(i => $"／{doc.Parts[i].Name} {FlipWhereText(i, ref flips)}"))
                : $"{hat.ItemId}：開口より上の三角形 {hidden} 枚を描かない") + $"・本体の面の外 {outside}";
            return (outGlb, note);
        }
        catch (Exception ex)
        {
            // Any failure, including while loading or writing, falls back to the unfitted glb.
            return (glb, $"{hat.ItemId}：帽子に合わせられない（元のまま）: {ex.Message}");
        }
    }

    // ===================================================================
    // 顔のシード
    // ===================================================================

    /// <summary>
    /// 体を作るシードを用意する。顔が無ければ型紙のシードのまま、メイクが無ければ顔の形と肌の色だけ、
    /// メイクがあれば合成した絵も作る。(シード, 顔の絵, 報告, 控えのかぎ, 控えの mdl)。
    /// </summary>
    private async Task<(string SeedPath, string? FaceTexture, string FaceNote, string? CacheKey, string? CachedMdl)>
        PrepareFaceSeedAsync(BodyMeshLoader.BodyPattern pattern, FaceDataStore.FaceData? face,
            MakeupSettingStore.SettingEntry? makeup, string workDir, Action<string>? progress)
    {
        // Without a face, the pattern's own seed file is used as it is, with no cache key.
        if (face is null)
            return (pattern.JsonPath, null, "顔なし", null, null);
        // There is one seed per body and lowercased actor name; BodyId b1 with name Actor gives
        // b1_actor.rbfxseed.json.
        var outSeed = Path.Combine(workDir, $"{pattern.BodyId}_{_name.ToLowerInvariant()}.rbfxseed.json");
        var shape = new FaceShapeReplacer.Options();
        if (makeup is not null)
        {
            progress?.Invoke("メイクを合成しています…");
            // The makeup path does its own cache lookup and returns its own note, key and cached
            // model.
            var (composite, seed, note, key, cached) =
                await PrepareMakeupAsync(pattern, face, makeup, outSeed, shape, BodySeedCache.Enabled);
            return (seed, composite, $"顔 {face.DisplayName}／メイク {makeup.Name}：{note}", key, cached);
        }
        progress?.Invoke("顔の形と肌の色を体に移しています…");
        var texture = await PlainFaceTextureAsync(face);
        // The cache is looked up only after the texture exists, because the texture path is one of
        // the key's inputs.
        var (cacheKey, cachedMdl) = await TryBodyCacheAsync(BodySeedCache.Enabled, pattern, face, null,
            texture, shape.DepthScale, outSeed);
        // On a hit, the restored seed is already at outSeed, so no new seed is written.
        if (cachedMdl is not null)
            return (outSeed, texture, $"顔 {face.DisplayName}（体の控えから）", cacheKey, cachedMdl);
        // On a miss, the seed is written fresh and the key still goes back with a null model.
        var written = await FaceOnBody.WriteSeedAsync(pattern.JsonPath, face, outSeed, true, shape);
        return (written.SeedPath, texture, $"顔 {face.DisplayName}", cacheKey, null);
    }

    /// <summary>メイク無しで貼る顔の絵：陰影を平坦にした絵を作れればそれ、できなければ元の絵。</summary>
    private async Task<string> PlainFaceTextureAsync(FaceDataStore.FaceData? face)
    {
        // The parameter is nullable but required: a null face throws before the gate is taken.
        if (face is null) throw new ArgumentNullException(nameof(face));
        // One flattening at a time: two actors with the same face would otherwise write the same file.
        await s_plainAlbedoGate!.WaitAsync();
        try
        {
            // The region table and the flattened picture are both loaded while the gate is held.
            var table = await MakeupTextures.LoadRegionTableAsync();
            // Only the path from EnsureAlbedoAsync's result tuple is used.
            return (await MakeupTextures.EnsureAlbedoAsync(face, table)).Item1;
        }
        catch (Exception ex)
        {
            // The failure is logged and the unflattened base texture is used, so a face always
            // gets a picture.
            _log($"[{_name}] 陰影の平坦化に失敗したので元のテクスチャーを使う: {ex.Message}");
            return face.BaseTexturePath;
        }
        finally { s_plainAlbedoGate.Release(); }
    }

    /// <summary>体の控えを引く。当たれば (かぎ, mdl)、外れなら (かぎ, null)、使わないなら (null, null)。</summary>
    private async Task<(string? Key, string? CachedMdl)> TryBodyCacheAsync(bool useCache,
        BodyMeshLoader.BodyPattern pattern, FaceDataStore.FaceData face, MakeupSettingStore.SettingEntry? entry,
        string colorTexturePath, float depthScale, string outputSeedPath)
    {
        // Both the caller's flag and the global switch must be on; otherwise no key is computed at
        // all.
        if (!useCache || !BodySeedCache.Enabled) return (null, null);
        try
        {
            var key = await BodySeedCache.KeyAsync(pattern, face, entry, colorTexturePath, depthScale);
            // TryRestore gets the key, the path where the seed should land, and the imports folder
            // that holds the models.
            var mdl = BodySeedCache.TryRestore(key, outputSeedPath,
                Path.Combine(FileSystem.AppDataDirectory, "imports", "rbfxseed"), _log);
            return (key, mdl);
        }
        catch (Exception ex)
        {
            // A failure while making the key or restoring gives (null, null), the same result as a
            // disabled cache.
            _log($"[{_name}] 体の控えを引けない: {ex.Message}");
            return (null, null);
        }
    }

    // ===================================================================
    // 肘の補正（軽い布）
    // ===================================================================

    /// <summary>軽い布の評価に、体の肘の補正を付ける。付けたときだけ報告文を返す。</summary>
    private string AttachElbowFix(Bake.LightGarments.LightLive live, Bake.LightGarments.LivePlan plan)
    {
        // This needs the switch on and a loaded seed; otherwise it returns an empty note.
        if (!ElbowCorrective.Enabled || LoadedSeedPath is not { } seed) return "";
        // The fix is built once from the loaded seed and reused on later calls; a null result is
        // tried again on the next call.
        _elbow ??= ElbowCorrective.ForSeed(seed, out _);
        if (_elbow is null) return "";
        // The applier is picked per plan, and a null from ApplierFor means no fix and an empty
        // note.
        live.ElbowFix = _elbow.ApplierFor(plan);
        return live.ElbowFix is null ? "" : "肘の補正を布にも";
    }
}
