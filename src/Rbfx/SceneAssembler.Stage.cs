/*
 * The lead actor's stage: the built stage set (photo wall, sky, floor, props) and the lighting
 * rig that lights it, with the zone's ambient colour. Beside them sit the read-outs the pages take
 * from the actor each frame or in checks: the ground shadow placed last, the bones' lag behind the
 * cloth, the drawn points in world space, the ankle bend, a sole's end heights, garment picks at
 * screen pixels, and the engine's resource cache size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using NorroRia.Motion;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>組み立てた舞台（無ければ null）。</summary>
    public StageSetBuilder? StageSet { get; private set; }

    /// <summary>照明の組を当てる灯（一度も当てていなければ null）。</summary>
    internal LightRig? Lights { get; private set; }

    /// <summary>舞台の説明（無ければ「セットなし」）。</summary>
    public string StageSetNote => StageSet?.Note ?? "セットなし";

    /// <summary>最後に置いた接地影（中心 x, z・半幅 u, v・濃さ。cm）。置いていなければ null。</summary>
    public (float, float, float, float, float)? GroundShadowNow { get; private set; }

    /// <summary>最後の UpdateGroundShadow にかかった時間。</summary>
    public double GroundShadowUpdateMs { get; private set; }

    /// <summary>帽子に合わせた最後のカツラの三角形の裏返り（全部・見える所・直した後）。</summary>
    public (int All, int Visible, int After) HatFlipLast { get; private set; }

    /// <summary>シーンの Zone の環境光の色（読めなければ null）。</summary>
    internal RbfxVector4? AmbientNow =>
        RbfxBridge.SceneGetComponentByTypeAt("Zone", 0u, out ulong zone) == RbfxApiResult.Ok
        && RbfxBridge.ZoneGetAmbientColor(zone, out var ambient) == RbfxApiResult.Ok ? ambient : null;

    /// <summary>
    /// 舞台を組み直す（前の舞台は消す）。set が null なら舞台を外す。組めた舞台は影の板 0 番をこの演者に使わせる。
    /// </summary>
    public (bool Ok, string Message) ApplyStageSet(StageSet? set, Func<string, string?> fileOf,
        IReadOnlyList<PropCatalog.Resolved>? props)
    {
        // The old stage is torn down first, so a failed build leaves no stage at all rather than
        // the previous one. RestoreZone runs before the null check, so taking the stage away (set
        // is null) also goes through it.
        StageSet?.Destroy();
        StageSet = null;
        _stageSet = null;
        RestoreZone();
        if (set is null) return (true, "セットなし");
        var (ok, build, message) = StageSetBuilder.Build(set, _name, _log, fileOf, props);
        // On a failed build the message is returned with StageSet already null.
        if (!ok || build is null) return (false, message);
        StageSet = build;
        ShareStageSet(build, 0);
        // The stage takes the current lighting's colour cast at once.
        if (Lights?.Preset is not null) build.SetLightTint(Tint(Lights.Ambient));
        return (true, message);
    }

    /// <summary>舞台を見せる・隠す（影の板も一緒に）。</summary>
    public void SetStageSetVisible(bool visible)
    {
        // Both calls are skipped when no stage is built, and the ground shadow's visibility always
        // follows the stage's.
        StageSet?.SetVisible(visible);
        StageSet?.SetGroundShadowVisible(visible);
    }

    /// <summary>写真の壁の地平線と明るさを替える。log があれば替えた後の床の色を書く。</summary>
    public void AdjustStageSetPhoto(float horizon, float brightness, Action<string>? log = null)
    {
        // With no stage, nothing is adjusted and nothing is logged.
        if (StageSet is not { } stage) return;
        var floor = stage.AdjustPhoto(horizon, brightness);
        // Horizon and Brightness are read back from the stage after the change, so the log shows
        // the values it actually keeps. The returned floor colour is used only here.
        log?.Invoke($"[{_name}] 写真の壁：地平線 {stage.Horizon:0.000}・明るさ {stage.Brightness:0.000}・床の色 {floor}");
    }

    /// <summary>
    /// 照明の組を当てる（null なら外して既定の灯に戻す）。環境光は Zone に書き、舞台には灯の色味を掛ける。
    /// </summary>
    internal void ApplyLighting(LightingPresets.Preset? preset, float brightness, float warmth, RbfxVector3 focusCm, bool log)
    {
        // The zone is looked up once and reused. If it can't be found, the rig and the stage tint
        // still change but the zone's ambient is left alone.
        var zoneOk = RbfxBridge.SceneGetComponentByTypeAt("Zone", 0u, out ulong zone) == RbfxApiResult.Ok;
        if (preset is null)
        {
            // The rig is removed but Lights itself is kept, not set to null.
            Lights?.Remove();
            // The ambient is put back only if one was captured earlier. _zoneDefaultAmbient is not
            // cleared, so the first captured value stays for later presets.
            if (zoneOk && _zoneDefaultAmbient is { } ambient0) RbfxBridge.ZoneSetAmbientColor(zone, ambient0);
            // A white tint puts no colour cast on the stage.
            StageSet?.SetLightTint((1f, 1f, 1f));
            return;
        }
        // The rig is created on the first preset and reused after that.
        Lights ??= new LightRig(_name, _log);
        // The zone's own ambient is kept once, so removing the preset can put it back.
        if (zoneOk && _zoneDefaultAmbient is null && RbfxBridge.ZoneGetAmbientColor(zone, out var before) == RbfxApiResult.Ok)
            _zoneDefaultAmbient = before;
        // Apply runs before Lights.Ambient is read, so the zone and the stage get the new preset's
        // ambient.
        Lights.Apply(preset, brightness, warmth, focusCm, log);
        if (zoneOk) RbfxBridge.ZoneSetAmbientColor(zone, Lights.Ambient);
        StageSet?.SetLightTint(Tint(Lights.Ambient));
    }

    /// <summary>環境光の色味だけ（一番明るい成分を 1 にした色）。</summary>
    private static (float, float, float) Tint(RbfxVector4 ambient)
    {
        // Scales the colour so its largest channel becomes 1, e.g. (0.2, 0.3, 0.4) has max 0.4 and
        // gives (0.5, 0.75, 1). A near-black ambient (max ≤ 1e-6) gives white instead of dividing
        // by almost zero. W is ignored.
        var max = MathF.Max(ambient.X, MathF.Max(ambient.Y, ambient.Z));
        return max <= 1e-6f ? (1f, 1f, 1f) : (ambient.X / max, ambient.Y / max, ambient.Z / max);
    }

    /// <summary>エンジンの資源の置き場の大きさ（MB）。使っていない物は先に手放す。読めなければ NaN。</summary>
    public double ResourceCacheMb()
        => RbfxBridge.ResourceCacheReleaseUnused(out _, out _, out var after) == RbfxApiResult.Ok
            ? after / 1048576.0 : double.NaN;

    /// <summary>布を書いた時から骨が動いた最大の量（cm。足は除く）。書いた記録が無ければ 0。</summary>
    public double GarmentLagCm()
    {
        // _clothWriteBones is set during a cloth write only when the draw probe is on (see
        // AddBakedGarment). Otherwise the lag reads 0.
        if (_clothWriteBones is null) return 0d;
        var moved = BonesMovedCm(_clothWriteBones, skipFeet: true);
        // A NaN from BonesMovedCm is reported as 0, not passed on.
        return double.IsNaN(moved) ? 0d : moved;
    }

    /// <summary>左右の足首の曲がり（静止からの角度、度）。骨が無い側は NaN。</summary>
    public (double Left, double Right) AnkleAnglesDeg()
    {
        double Side(string bone)
        {
            // A missing bone node, a missing rest entry or a failed rotation read gives NaN for
            // that side only. The other side is still measured.
            if (!BoneNodes.TryGetValue(bone, out var node) || !Rest.TryGetValue(bone, out var rest)
                || RbfxBridge.NodeGetRotation(node, out var now) != 0) return double.NaN;
            // The bridge's rotation is copied field by field into a System.Numerics quaternion and
            // compared against the rest local rotation.
            return Motion.MotionRetargeter.AngleDeg(rest.Local, new Quaternion(now.X, now.Y, now.Z, now.W));
        }
        // Entry 0 of HeelFootBones is the left side and entry 1 the right. The Foot_L and Foot_R
        // names are used only when that list is null.
        return (Side(HeelFootBones?[0] ?? "Foot_L"), Side(HeelFootBones?[1] ?? "Foot_R"));
    }

    /// <summary>
    /// 靴底の殻の左右それぞれのつま先と踵の一番低い高さ（体の座標、cm）：(左つま先, 左踵, 右つま先, 右踵)。
    /// 殻が無ければ null。
    /// </summary>
    public (double, double, double, double)? SoleEndHeights(string itemId)
    {
        var pts = ShellVerticesNow(itemId);
        // No shell vertices means there is no sole to measure, hence null.
        if (pts.Length == 0) return null;
        (double Toe, double Heel) Ends(IEnumerable<Vector3> side)
        {
            var list = side.ToArray();
            if (list.Length == 0) return (double.NaN, double.NaN);
            float minZ = list.Min(p => p.Z), maxZ = list.Max(p => p.Z);
            // The toe is the forward (−Z) tenth of the sole's length and the heel the back tenth.
            float band = (maxZ - minZ) * 0.1f;
            return (list.Where(p => p.Z <= minZ + band).Min(p => p.Y), list.Where(p => p.Z >= maxZ - band).Min(p => p.Y));
        }
        // Sides are split by the sign of X: X < 0 goes to left, and X ≥ 0 (including 0) goes to
        // right. A side with no points yields (NaN, NaN).
        var left = Ends(pts.Where(p => p.X < 0f));
        var right = Ends(pts.Where(p => p.X >= 0f));
        return (left.Toe, left.Heel, right.Toe, right.Heel);
    }

    /// <summary>描いている体・布・殻の点を世界の座標で、部分ごとに max 点まで間引いて返す。</summary>
    public List<(string, Vector3[])> DrawnWorldPoints(int max)
    {
        var parts = new List<(string, Vector3[])>();
        // Each part is added only while it is drawn. The body also needs HasBody and a world pose.
        if (HasBody && ModelDrawn(BodyModel, true) && BodyPoseWorld() is { } body)
            parts.Add(("体", KeepEvery(body, max)));
        foreach (var g in _liveGarments)
        {
            if (!MeshCounts(g.Mesh) || !TryGetWorldTransform(g.Node, out var o, out var r, out var s)) continue;
            // Each vertex is scaled, then rotated, then offset by the node's world position: o +
            // r·(v·s).
            var world = g.Buffer.Select(v => o + Vector3.Transform(new Vector3(v.X, v.Y, v.Z) * s, r)).ToArray();
            parts.Add((g.Label, KeepEvery(world, max)));
        }
        foreach (var b in _bakedGarments)
        {
            if (!MeshCounts(b.Mesh) || !TryGetWorldTransform(b.Node, out var o, out var r, out var s)) continue;
            var world = b.Buffer.Select(v => o + Vector3.Transform(new Vector3(v.X, v.Y, v.Z) * s, r)).ToArray();
            // Baked garments are labelled by their Id, where live ones use their Label.
            parts.Add((b.Id, KeepEvery(world, max)));
        }
        foreach (var sh in _shells)
        {
            if (!ModelDrawn(sh.Model)) continue;
            var world = new List<Vector3>();
            // Scratch holds packed x, y, z triples, and a trailing partial triple is ignored.
            // Vertices for which AppLocalToWorld returns null are dropped.
            for (int i = 0; i + 2 < sh.Scratch.Length; i += 3)
                if (AppLocalToWorld(sh.Node, new Vector3(sh.Scratch[i], sh.Scratch[i + 1], sh.Scratch[i + 2])) is { } w)
                    world.Add(w);
            parts.Add(("殻 " + sh.ItemId, KeepEvery(world, max)));
        }
        return parts;
    }

    /// <summary>
    /// 画面の点（画素）ごとに、いちばん手前の布とその頂点を書く。体が手前か何も無ければ「布なし」。
    /// 体の姿勢が無ければ null。
    /// </summary>
    public List<string>? PickGarment(Vector3 cameraPosition, Quaternion cameraRotation, float fovYDeg, float aspect,
        int width, int height, IReadOnlyList<(int X, int Y)> targets)
    {
        // Without the body skin or a body pose there is nothing to depth-test cloth against, so
        // the result is null.
        if (BodySkin is null || BodyPoseWorld() is not { } bodyPose) return null;
        // fovYDeg·π/360 is half the vertical field of view in radians, e.g. 60° gives tan 30° ≈
        // 0.577. tanX then scales that by the aspect ratio.
        var cam = new CameraProjection
        {
            cameraPosition = cameraPosition, inv = Quaternion.Inverse(cameraRotation),
            tanY = MathF.Tan(fovYDeg * MathF.PI / 360f), width = width, height = height, labels = new List<string>(),
        };
        cam.tanX = cam.tanY * aspect;
        int pixels = width * height;
        // Each buffer holds one entry per pixel in row-major order. Depths start at +∞, so any
        // rasterised triangle is nearer, and ∞ later means nothing covered that pixel.
        var bodyDepth = new float[pixels];
        var bodyTri = new int[pixels];
        var clothDepth = new float[pixels];
        var clothId = new int[pixels];
        Array.Fill(bodyDepth, float.PositiveInfinity);
        Array.Fill(clothDepth, float.PositiveInfinity);
        // Body vertices are projected once and shared by every triangle that uses them.
        var projected = bodyPose.Select(cam.Project).ToArray();
        var tri = BodySkin.Indices;
        var hidden = HiddenBodyTriangles;
        for (int t = 0; t < tri.Length / 3; t++)
        {
            // The hidden mask is used only when it has exactly one entry per triangle. Otherwise
            // every body triangle is drawn.
            if (hidden is not null && hidden.Length * 3 == tri.Length && hidden[t]) continue;
            cam.RasterizeIds(projected[tri[t * 3]], projected[tri[t * 3 + 1]], projected[tri[t * 3 + 2]], t, bodyDepth, bodyTri);
        }
        foreach (var live in _liveGarments)
        {
            if (live.Indices.Length == 0 || !TryGetWorldTransform(live.Node, out var o, out var r, out var s)) continue;
            // The label index is the garment's position in cam.labels. A garment skipped for a
            // missing transform gets no label.
            int label = cam.labels.Count;
            cam.labels.Add(live.Label);
            var now = live.Buffer.Select(v => cam.Project(o + Vector3.Transform(new Vector3(v.X, v.Y, v.Z) * s, r))).ToArray();
            for (int t = 0; t + 2 < live.Indices.Length; t += 3)
            {
                int a = (int)live.Indices[t];
                // When Map exists, it turns the buffer index into the garment's own vertex number.
                // The triangle's first corner stands for the whole triangle.
                int vertex = live.Map is { } map ? map[a] : a;
                // The id packs label·1 000 000 + vertex, e.g. label 2 and vertex 345 give 2000345.
                // It is split back into 2 and 345 below, which holds while vertex numbers stay
                // under 1 000 000.
                cam.RasterizeIds(now[a], now[live.Indices[t + 1]], now[live.Indices[t + 2]], label * 1_000_000 + vertex, clothDepth, clothId);
            }
        }
        var lines = new List<string>();
        foreach (var (x, y) in targets)
        {
            // An off-screen target still gets its own line, so the result has one line per target,
            // in order.
            if (x < 0 || y < 0 || x >= width || y >= height) { lines.Add($"({x},{y}) 画面の外・布なし"); continue; }
            int p = y * width + x;
            // Cloth wins a tie with the body (≤). The finite check excludes pixels that no cloth
            // covered.
            if (float.IsFinite(clothDepth[p]) && clothDepth[p] <= bodyDepth[p])
            {
                var id = clothId[p];
                lines.Add($"({x},{y}) {cam.labels[id / 1_000_000]}#{id % 1_000_000} 奥行き {clothDepth[p]:0.0}cm"
                          + (float.IsFinite(bodyDepth[p]) ? $"（体まで {bodyDepth[p] - clothDepth[p]:0.00}cm）" : ""));
            }
            else lines.Add(float.IsFinite(bodyDepth[p]) ? $"({x},{y}) 体の三角形 {bodyTri[p]}・布なし" : $"({x},{y}) 布なし");
        }
        return lines;
    }
}
