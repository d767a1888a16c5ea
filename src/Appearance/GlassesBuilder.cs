/*
 * Builds eyeglasses as meshes fitted to a face: a frame, a two-sided lens for each eye, and
 * optional nose pads. Build sets up a lens-plane frame from the eye and bridge landmarks and sizes
 * superellipse rims. It uses MeasureFaceClearance to check cheek clearance across morph poses and
 * moves everything forward when the gap is too small. It then scans seed vertices in a band to get
 * the head half-width for the temples, and sweeps Tube along the rim, bridge, temple and pad-arm
 * paths. One Ctx per call carries the shared axes, lens sizes and band bounds, so its fields must
 * be set in Build's order before its helpers use them. When the thread-static Rec list is
 * non-null, it collects intermediate points, and CheekLast keeps the most recent clearance result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using NorroRia.Pattern;
using NorroRia.Utilities;

namespace NorroRia.Appearance;

/// <summary>
/// 眼鏡（フレーム・レンズ・鼻パッド）を顔メッシュの目印に合わせて作る。
/// </summary>
public static class GlassesBuilder
{
    /// <summary>
    /// テンプルは耳の上端をどれだけ上まで越すか（cm）。
    /// </summary>
    public const float TempleOverEarTopCm = 0.15f;

    /// <summary>耳の付け根のずれ（EarRootOffsetCm）が基準とする頭の幅（cm）。</summary>
    public const double FitHeadWidthCm = 14.6;

    /// <summary>
    /// 組み立ての途中の点を記録する台帳。
    /// null のあいだは記録しない。
    /// </summary>
    [ThreadStatic]
    internal static List<(string Name, float[] Flat)>? Rec;

    /// <summary>頬との隙間の下限（cm）。足りなければ眼鏡を前へ出す。</summary>
    public const double CheekGapCm = 0.1;

    /// <summary>頬をよけて前へ出す量の上限（cm）。</summary>
    public const double MaxCheekPushCm = 1.0;

    /// <summary>直近の組み立てで測った頬との隙間（最小・静止・場所・前へ出した量）。</summary>
    public static (double Min, double AtRest, string Where, double PushCm) CheekLast;

    /// <summary>
    /// Does nothing while Rec is null; otherwise it flattens the points into X,Y,Z triples (two
    /// points give a six-float array) and appends them under the given name.
    /// </summary>
    private static void R(string name, params Vector3[] v)
    {
        if (Rec is null) return;
        var flat = new float[v.Length * 3];
        for (var i = 0; i < v.Length; i++)
        {
            flat[i * 3] = v[i].X; flat[i * 3 + 1] = v[i].Y; flat[i * 3 + 2] = v[i].Z;
        }
        Rec.Add((name, flat));
    }

    /// <summary>
    /// Records the list from index `from` onward, and the null check skips building the array when
    /// recording is off; Tube uses this to record only the vertices it has just appended.
    /// </summary>
    private static void R(string name, IReadOnlyList<Vector3> v, int from = 0)
    { if (Rec is not null) R(name, v.Skip(from).ToArray()); }

    /// <summary>
    /// Returns the frame, the lens, the pads (null when the spec has no NosePads) and a Fit record
    /// of the measured geometry; throws InvalidDataException when the glasses shape, fit, bone, ear
    /// landmark, any landmark set or the band vertices are missing.
    /// </summary>
    public static (BodyShellBuilder.Shell Frame, BodyShellBuilder.Shell Lens, BodyShellBuilder.Shell? Pads, Fit Fit) Build(
        string itemId, RigidSpec spec, FaceMeshSource face, BodySeedSkin.Result seed,
        IReadOnlyDictionary<string, Vec3> landmarks)
    {
        var ctx = new Ctx { Face = face };
        ctx.G = spec.Glasses ?? throw new InvalidDataException("品目 " + itemId + " は glasses の形を持たない");
        var fit = spec.Fit ?? throw new InvalidDataException("品目 " + itemId + "（glasses）に fit（合わせの目印）が無い");
        // The bone index is written straight into ctx.Bone, which later selects the seed vertices
        // for the head-width band and skins every shell vertex.
        if (!seed.BoneIndexByName().TryGetValue(spec.Bone, out ctx.Bone))
            throw new InvalidDataException("骨「" + spec.Bone + "」がシードに無い");

        var headWidth = RigLandmarks.HeadWidthCm(seed, ctx.Bone);
        // Scales the ear offsets by head width relative to 14.6 cm: a 15.33 cm head gives about
        // 1.05, so a 3 cm offset becomes about 3.15 cm; a non-positive width falls back to 1.
        var scale = headWidth > 0 ? headWidth / FitHeadWidthCm : 1.0;
        var notes = new List<string>();
        var bridge = ctx.LandmarkCenter(fit.Bridge);
        var eyeR = ctx.LandmarkCenter(fit.EyeRight);
        var eyeL = ctx.LandmarkCenter(fit.EyeLeft);
        if (!landmarks.TryGetValue(fit.EarRootFrom, out var ear))
            throw new InvalidDataException("骨格の目印「" + fit.EarRootFrom + "」が無い（耳の付け根を出せない）");
        var off = fit.EarRootOffsetCm;
        var earR = new Vector3((float)(ear.X + Math.Abs(off[0]) * scale),
                               (float)(ear.Y + off[1] * scale),
                               (float)(ear.Z + off[2] * scale));
        var earNote = "";
        if (HeadContourDeformer.EarRaiseOn
            && HeadContourDeformer.EarTopTargetY(ctx.Face.LandmarkPosition) is { } earTop)
        {
            // EarRestUpCm is subtracted here because the temple rest height adds it back later,
            // which leaves the temple TempleOverEarTopCm above the ear top: ear top 5.0 and
            // EarRestUpCm 0.3 give earR.Y 4.85 and a rest at 5.15.
            earR.Y = earTop + TempleOverEarTopCm - (float)ctx.G.EarRestUpCm;
            earNote = $"・耳の上端 y{earTop:F2} の {TempleOverEarTopCm * 10f:0.#}mm 上に載せる";
        }
        // The left root reuses the right root's Y and Z after any raise, so both temples rest at
        // the same height and depth.
        var earL = new Vector3((float)(ear.X - Math.Abs(off[0]) * scale), earR.Y, earR.Z);

        // Ex points from the left eye toward the right eye, and it is the sideways axis for every
        // later placement.
        ctx.Ex = ScalarVector3.Normalize(eyeR - eyeL);
        var worldUp = Vector3.UnitY;
        // f0 is the horizontal direction perpendicular to both world up and Ex, and upFlat
        // completes a right-angled frame with it.
        var f0 = ScalarVector3.Normalize(ScalarVector3.Cross(worldUp, ctx.Ex));
        var upFlat = ScalarVector3.Normalize(ScalarVector3.Cross(ctx.Ex, f0));
        // Rotates f0 and upFlat about Ex by TiltDeg: Fwd dips downward by the tilt angle while Up
        // leans toward f0, and the two stay perpendicular.
        var tilt = (float)(ctx.G.TiltDeg * Math.PI / 180);
        ctx.Fwd = ScalarVector3.Normalize(f0 * MathF.Cos(tilt) - upFlat * MathF.Sin(tilt));
        ctx.Up = ScalarVector3.Normalize(upFlat * MathF.Cos(tilt) + f0 * MathF.Sin(tilt));
        // Origin anchors the lens plane at ClearanceCm in front of the bridge landmark along Fwd.
        ctx.Origin = bridge + ctx.Fwd * (float)ctx.G.ClearanceCm;
        // Each lens center is that eye projected onto the lens plane and lowered by CenterDownCm.
        var centerR = ctx.LensCenter(eyeR);
        var centerL = ctx.LensCenter(eyeL);
        ctx.Mid = (centerR + centerL) * 0.5f;

        // PD is measured only along Ex, not as the straight 3D distance between the two centers.
        double pd = ScalarVector3.Dot(centerR - centerL, ctx.Ex);
        var lensW = ctx.G.LensWidthCm;
        var lensH = ctx.G.LensHeightCm;
        // Caps the lens width so at least MinBridgeCm stays between the lenses: with PD 6.2,
        // MinBridge 1.6 and lens width 5.0, the width becomes 4.6 and the bridge 1.6; a width of
        // 4.2 would leave a 2.0 bridge.
        if (lensW > pd - ctx.G.MinBridgeCm)
        {
            notes.Add($"レンズの幅 {lensW:F2}→{pd - ctx.G.MinBridgeCm:F2}cm（PD {pd:F2} からブリッジ {ctx.G.MinBridgeCm:F1} を残す）");
            lensW = pd - ctx.G.MinBridgeCm;
        }
        var bridgeW = pd - lensW;
        ctx.A = (float)(lensW / 2);
        ctx.B = (float)(lensH / 2);
        // Sets the superellipse exponent from Squareness: 0 gives 2, a plain ellipse, and 1 gives
        // 5, a boxier outline.
        ctx.NExp = 2 + 3 * ctx.G.Squareness;
        // The spec gives the radii in millimetres, and dividing by 10 converts them to the
        // centimetres used by the geometry.
        var rimR = (float)(ctx.G.RimRadiusMm / 10);
        var bridgeR = (float)(ctx.G.BridgeRadiusMm / 10);
        var templeR = (float)(ctx.G.TempleRadiusMm / 10);
        // Each outline has N points, where index i sits at angle 2πi/N measured from the outer
        // side; the sk argument of -1 mirrors the left lens across Ex.
        ctx.N = ctx.G.RimSegments;
        var outlineR = ctx.Outline(centerR, 1);
        var outlineL = ctx.Outline(centerL, -1);

        // 頬との隙間を表情ごとに測り、足りなければ眼鏡ごと前へ出す
        var clearance = MeasureFaceClearance(ctx.Face, ctx.Fwd, ctx.Up,
            new[] { (outlineR, centerR), (outlineL, centerL) }, ctx.N, rimR, ctx.G.RimTopOnly);
        // Push fills the gap up to CheekGapCm and is capped at MaxCheekPushCm: a minimum of -0.3
        // cm gives a 0.4 cm push, and -1.5 cm gives 1.0. The clearance is not measured again, so
        // the reported minimum is the value before the push.
        var push = 0.0;
        if (clearance.Min < CheekGapCm && CheekFixOn)
        {
            push = Math.Min(MaxCheekPushCm, CheekGapCm - clearance.Min);
            ctx.Origin = ctx.Origin + ctx.Fwd * (float)push;
            // Lens centers, Mid and outlines all depend on Origin, so they must be rebuilt after
            // it moves.
            centerR = ctx.LensCenter(eyeR);
            centerL = ctx.LensCenter(eyeL);
            ctx.Mid = (centerR + centerL) * 0.5f;
            outlineR = ctx.Outline(centerR, 1);
            outlineL = ctx.Outline(centerL, -1);
        }
        // The note shows clearances in millimetres with an explicit sign, for example +0.8mm or
        // -2.3mm.
        notes.Add($"頬との隙間 最小 {clearance.Min * 10:+0.0;-0.0}mm（{clearance.Where}、静止 {clearance.AtRest * 10:+0.0;-0.0}mm）"
                  + (push > 0 ? $"→前へ {push * 10:0.0}mm 出した"
                     : clearance.Min < CheekGapCm ? "→出さない（ATOI_GLASSES_CHEEK=0）" : ""));
        // CheekLast is a shared static field, unlike the thread-static Rec, and every Build call
        // overwrites it.
        CheekLast = (clearance.Min, clearance.AtRest, clearance.Where, push);

        // These R calls cost nothing while Rec is null.
        R("目印 橋・右目・左目・耳 右・左", bridge, eyeR, eyeL, earR, earL);
        R("座標系 ex・f0・upFlat・fwd・up・origin・中心 右・左・mid",
          ctx.Ex, f0, upFlat, ctx.Fwd, ctx.Up, ctx.Origin, centerR, centerL, ctx.Mid);
        R("", outlineR);
        R("", outlineL);

        // テンプルの付け根と、頭の幅を測る帯
        var hingeAngle = ctx.G.HingeAngleDeg * Math.PI / 180;
        // The hinges sit on the rim at HingeAngleDeg, measured from the outer side of each lens.
        var hingeR = ctx.RimPoint(centerR, 1, hingeAngle);
        var hingeL = ctx.RimPoint(centerL, -1, hingeAngle);
        var hingeY = (hingeR.Y + hingeL.Y) / 2f;
        // restY is the height at which the temple rests over the ear.
        var restY = earR.Y + ctx.G.EarRestUpCm;
        // The head-width band spans 1.5 cm beyond the hinge and rest heights, and runs in depth
        // from 0.5 cm past the nearer of the Origin and hinge Z values to 1 cm past the ear root:
        // hinge Y 3.0 and rest Y 2.0 give a band of 0.5 to 4.5.
        ctx.YLo = (float)Math.Min(hingeY, restY) - 1.5f;
        ctx.YHi = (float)Math.Max(hingeY, restY) + 1.5f;
        ctx.ZFront = Math.Min(ctx.Origin.Z, (hingeR.Z + hingeL.Z) / 2f) - 0.5f;
        ctx.ZBack = earR.Z + 1f;
        ctx.HalfR = 0;
        ctx.HalfL = 0;
        ctx.BandCount = 0;
        // A seed vertex counts when any of its four influences is ctx.Bone with a weight of at
        // least 0.5.
        for (var v = 0; v < seed.VertexCount; v++)
        {
            var onBone = false;
            for (var j = 0; j < 4; j++)
            {
                if (seed.BoneIndices[v * 4 + j] == ctx.Bone && seed.BoneWeights[v * 4 + j] >= 0.5f)
                {
                    onBone = true;
                    break;
                }
            }
            if (onBone)
                ctx.Widen(new Vector3((float)seed.Vertices[v].X, (float)seed.Vertices[v].Y, (float)seed.Vertices[v].Z));
        }
        // Face corners and the side landmarks also widen the band measurement, so the face mesh
        // takes part as well as the body seed.
        foreach (var cp in ctx.Face.CornerPositions) ctx.Widen(cp);
        foreach (var id in fit.SideRight.Concat(fit.SideLeft))
            if (ctx.Face.LandmarkPosition(id) is { } lp) ctx.Widen(lp);
        if (ctx.BandCount == 0)
            throw new InvalidDataException("テンプルが通る帯に体の頂点が無い（頭の幅を測れない）");
        // Both temples use the wider side plus clearance and temple radius: half-widths 7.1 and
        // 7.4, clearance 0.3 and radius 0.15 give 7.85.
        ctx.TempleHalf = Math.Max(ctx.HalfR, ctx.HalfL) + ctx.G.TempleClearanceCm + templeR;
        R("頭の半幅 右・左・帯の数", new Vector3((float)ctx.HalfR, (float)ctx.HalfL, ctx.BandCount), hingeR, hingeL);
        // The note is added only when the two sides differ by more than 3 mm.
        if (Math.Abs(ctx.HalfR - ctx.HalfL) > 0.3)
            notes.Add($"頭の幅が左右で違う（右 {ctx.HalfR:F2}・左 {ctx.HalfL:F2}cm）→広い方にそろえた");

        // The rims, bridge, temples and pad arms all go into one frame vertex and index list.
        var frameV = new List<Vector3>();
        var frameI = new List<uint>();
        var lensV = new List<Vector3>();
        ctx.LensI = new List<uint>();
        var sides = ctx.G.TubeSides;

        // リム
        foreach (var outline in new[] { outlineR, outlineL })
        {
            // A full rim is a closed, capless tube whose cross-section is kept aligned with Fwd.
            if (!ctx.G.RimTopOnly)
            {
                Tube(frameV, frameI, outline, rimR, sides, true, false, ctx.Fwd);
            }
            else
            {
                // The top-only arc runs from index round(-0.12N) to round(0.62N), wrapped modulo
                // N. For N = 50 that is 44..49 and then 0..31, which runs from just below the
                // outer side, over the top, to past the inner side. MeasureFaceClearance uses the
                // same range.
                var from = (int)Math.Round(-0.12 * ctx.N);
                var to = (int)Math.Round(0.62 * ctx.N);
                var top = Enumerable.Range(from, to - from + 1)
                                    .Select(i => outline[(i % ctx.N + ctx.N) % ctx.N]).ToArray();
                Tube(frameV, frameI, top, rimR * (float)ctx.G.RimTopScale, sides, false, true, ctx.Fwd);
            }
        }

        // レンズ（表と裏の両面）
        foreach (var (outline, center) in new[] { (outlineR, centerR), (outlineL, centerL) })
        {
            // Each lens is built twice over the same points, with the back copy's winding
            // reversed, so it renders from both sides.
            foreach (var back in new[] { false, true })
            {
                // Each face stores its center at b0, followed by three rings of N points: with N =
                // 40 that makes 121 vertices per face.
                var b0 = lensV.Count;
                lensV.Add(center);
                for (var ring = 1; ring <= 3; ring++)
                {
                    var t = ring / 3f;
                    foreach (var q in outline)
                        lensV.Add(center + (q - ScalarVector3.Normalize(q - center) * rimR - center) * t);
                }
                for (var i = 0; i < ctx.N; i++)
                {
                    // A fan connects the center to ring 1, and then each quad between rings is
                    // split into two triangles; RingIndex wraps i + 1 modulo N.
                    ctx.LensTri(b0, ctx.RingIndex(b0, 1, i), ctx.RingIndex(b0, 1, i + 1), back);
                    for (var ring = 1; ring < 3; ring++)
                    {
                        ctx.LensTri(ctx.RingIndex(b0, ring, i), ctx.RingIndex(b0, ring + 1, i),
                                    ctx.RingIndex(b0, ring + 1, i + 1), back);
                        ctx.LensTri(ctx.RingIndex(b0, ring, i), ctx.RingIndex(b0, ring + 1, i + 1),
                                    ctx.RingIndex(b0, ring, i + 1), back);
                    }
                }
            }
        }

        // ブリッジ
        var bridgeAngle = Math.Asin(Math.Pow(Math.Clamp(ctx.G.BridgeUpCm / ctx.B, 0.0, 1.0), ctx.NExp / 2));
        // The angle inverts the superellipse height: sin = (BridgeUpCm/B)^(NExp/2), clamped to
        // 0..1, and π minus it lands on the inner side, where corner lift does not apply. B 2,
        // BridgeUp 0.5 and NExp 2 give about 14.5°, a rim point at about 165.5°, and a height of
        // exactly 0.5.
        ctx.BR = ctx.RimPoint(centerR, 1, Math.PI - bridgeAngle);
        ctx.BL = ctx.RimPoint(centerL, -1, Math.PI - bridgeAngle);
        // BMid is a quadratic Bezier control point, so the curve's middle rises by only half of
        // BridgeBowCm above the midpoint of BR and BL.
        ctx.BMid = (ctx.BR + ctx.BL) * 0.5f + ctx.Up * (float)ctx.G.BridgeBowCm;
        // Nine samples, t = 0, 1/8, …, 1, include both bridge ends.
        var bridgePath = Enumerable.Range(0, 9).Select(ctx.BridgePoint).ToArray();
        Tube(frameV, frameI, bridgePath, bridgeR, sides, false, false, ctx.Fwd);

        // テンプル
        var templePaths = new Vector3[2][];
        var hinges = new Vector3[2];
        var rests = new Vector3[2];
        // Each tuple holds the Ex sign, the rim hinge, the ear root and the array slot: 0 for
        // right, 1 for left.
        foreach (var (sk, hinge, earRoot, side) in new[] { (1, hingeR, earR, 0), (-1, hingeL, earL, 1) })
        {
            // inner is the hinge's outward distance from Mid along Ex.
            var inner = ScalarVector3.Dot(hinge - ctx.Mid, ctx.Ex) * sk;
            // The temple start is pushed outward until it sits TempleHalf from Mid, then moved
            // back by HingeBackCm.
            var outer = hinge + ctx.Ex * (float)(sk * (ctx.TempleHalf - inner)) - ctx.Fwd * (float)ctx.G.HingeBackCm;
            // The rest point uses world Y and world Z from the ear root, not the tilted frame
            // axes.
            var rest = ctx.Mid + ctx.Ex * (float)(sk * ctx.TempleHalf)
                       + worldUp * (float)(earRoot.Y + ctx.G.EarRestUpCm - ctx.Mid.Y)
                       + Vector3.UnitZ * (earRoot.Z - ctx.Mid.Z);
            // The ear hook runs horizontally back along -f0: c1, c2 and the tip reach 60%, 95% and
            // 100% of BeyondEarCm while dropping 30%, 65% and 100% of DropCm.
            var backward = -f0;
            var c1 = rest + backward * (float)(ctx.G.BeyondEarCm * 0.6) - worldUp * (float)(ctx.G.DropCm * 0.3);
            var c2 = rest + backward * (float)(ctx.G.BeyondEarCm * 0.95) - worldUp * (float)(ctx.G.DropCm * 0.65);
            var tip = rest + backward * (float)ctx.G.BeyondEarCm - worldUp * (float)ctx.G.DropCm;
            var control = new[] { hinge, outer, rest, c1, c2, tip };
            // Six control points at six samples per segment give 5 × 6 + 1 = 31 path points.
            var path = CatmullRom(control, 6);
            R($"テンプル{side} 制御点", control);
            R($"テンプル{side} 経路", path);
            // The temple tube has no fixed normal, so its cross-section follows the path by
            // parallel transport, and it is capped at both ends.
            Tube(frameV, frameI, path, templeR, sides, false, true, null);
            templePaths[side] = path;
            // The Fit record's hinge values are these pushed-out temple starts, not the rim hinge
            // points.
            hinges[side] = outer;
            rests[side] = rest;
        }

        // 鼻パッド
        var padV = new List<Vector3>();
        var padI = new List<uint>();
        var padCenters = new List<Vector3>();
        var padNormals = new List<Vector3>();
        if (ctx.G.NosePads is { } pads)
        {
            foreach (var (ids, center, sk) in new[] { (fit.PadRight, centerR, 1), (fit.PadLeft, centerL, -1) })
            {
                // Each pad sits GapCm off the averaged landmark position, along the averaged
                // landmark normal.
                var point = ctx.LandmarkCenter(ids);
                var normal = ctx.LandmarkNormal(ids);
                var padCenter = point + normal * (float)pads.GapCm;
                // pv is world up flattened onto the pad plane, and it falls back to ctx.Up when
                // the normal is nearly vertical; pu completes the in-plane axes.
                var pv = worldUp - normal * ScalarVector3.Dot(worldUp, normal);
                pv = ScalarVector3.LengthSquared(pv) > 1e-10f ? ScalarVector3.Normalize(pv) : ctx.Up;
                var pu = ScalarVector3.Normalize(ScalarVector3.Cross(normal, pv));
                R($"パッド{sk} 点・法線・中心・v・u", point, normal, padCenter, pv, pu);
                foreach (var back in new[] { false, true })
                {
                    // Each pad face is a center plus 16 rim vertices on a WidthCm × HeightCm
                    // ellipse, giving 17 per face; the front and back copies use opposite winding.
                    var c0 = padV.Count;
                    padV.Add(padCenter);
                    for (var i = 0; i < 16; i++)
                    {
                        var ang = 2 * Math.PI * i / 16;
                        padV.Add(padCenter + pu * (float)(pads.WidthCm / 2 * Math.Cos(ang))
                                           + pv * (float)(pads.HeightCm / 2 * Math.Sin(ang)));
                    }
                    for (var i = 0; i < 16; i++)
                    {
                        var i0 = c0 + 1 + i;
                        var i1 = c0 + 1 + (i + 1) % 16;
                        padI.Add((uint)c0);
                        if (back) { padI.Add((uint)i1); padI.Add((uint)i0); }
                        else { padI.Add((uint)i0); padI.Add((uint)i1); }
                    }
                }
                // The arm leaves the inner side of the rim at π plus ArmAngleDeg, bends 0.2 cm
                // back against Fwd at its midpoint, and ends at the pad center.
                var armStart = ctx.RimPoint(center, sk, Math.PI + pads.ArmAngleDeg * Math.PI / 180);
                var armMid = (armStart + padCenter) * 0.5f - ctx.Fwd * 0.2f;
                Tube(frameV, frameI, new[] { armStart, armMid, padCenter }, (float)(pads.ArmRadiusMm / 10),
                     sides, false, false, null);
                padCenters.Add(padCenter);
                padNormals.Add(normal);
            }
        }

        var note = $"PD {pd:F2}cm・レンズ {lensW:F2}×{lensH:F2}cm・ブリッジ {bridgeW:F2}cm・前傾 {ctx.G.TiltDeg:0.#}°・面は鼻の付け根の前 {ctx.G.ClearanceCm:0.#}cm"
                   + $"・テンプルの半幅 {ctx.TempleHalf:F2}cm（頭の半幅 右 {ctx.HalfR:F2}・左 {ctx.HalfL:F2}＋隙間 {ctx.G.TempleClearanceCm:0.#}）・耳に載る高さ y{rests[0].Y:F1}（耳の付け根 y{earR.Y:F1}＋{ctx.G.EarRestUpCm:0.#}、頭幅 {headWidth:F1}cm×{scale:F3}）{earNote}"
                   + (notes.Count > 0 ? "／" + string.Join("／", notes) : "");

        // The frame gets UVs only when its material has a texture.
        var frame = ctx.MakeShell(itemId, frameV, frameI, spec.Material,
            $"{itemId}: フレーム 頂点 {frameV.Count}・三角形 {frameI.Count / 3}・骨 {spec.Bone}{(ctx.G.RimTopOnly ? "（縁は上だけ）" : "")}／{note}",
            spec.Material.Texture != null);
        var lens = ctx.MakeShell(itemId + "/lens", lensV, ctx.LensI, ctx.G.LensMaterial,
            $"{itemId}/lens: レンズ 頂点 {lensV.Count}・三角形 {ctx.LensI.Count / 3}（両面）・不透明度 {ctx.G.LensMaterial.Opacity:F2}");
        BodyShellBuilder.Shell? padShell = null;
        if (ctx.G.NosePads is { } padSpec && padV.Count > 0)
        {
            // Index 0 is the right pad and index 1 the left, matching the loop order above.
            var dist = padCenters.Select(ctx.PadDistanceMm).ToArray();
            padShell = ctx.MakeShell(itemId + "/pads", padV, padI, padSpec.Material,
                $"{itemId}/pads: 鼻パッド 頂点 {padV.Count}・三角形 {padI.Count / 3}（両面）・{padSpec.WidthCm:0.#}×{padSpec.HeightCm:0.#}cm・鼻から {padSpec.GapCm:0.#}cm（中心の顔からの距離 右 {dist[0]:+0.0;-0.0}・左 {dist[1]:+0.0;-0.0}mm、位置 右 ({padCenters[0].X:F2}, {padCenters[0].Y:F2}, {padCenters[0].Z:F2})・左 ({padCenters[1].X:F2}, {padCenters[1].Y:F2}, {padCenters[1].Z:F2})）");
        }

        // The pad arrays are null when no pads were made.
        var glassesFit = new Fit(ctx.Ex, ctx.Up, ctx.Fwd, ctx.Origin, eyeR, eyeL, centerR, centerL,
                                 pd, lensW, lensH, bridgeW, hinges[0], hinges[1], earR, earL, rests[0], rests[1],
                                 ctx.TempleHalf, ctx.HalfR, ctx.HalfL, scale, outlineR, outlineL,
                                 templePaths[0], templePaths[1], note,
                                 padCenters.Count > 0 ? padCenters.ToArray() : null,
                                 padNormals.Count > 0 ? padNormals.ToArray() : null);
        return (frame, lens, padShell, glassesFit);
    }

    /// <summary>環境変数 ATOI_GLASSES_CHEEK=0 で頬よけを切る。</summary>
    public static bool CheekFixOn => Environment.GetEnvironmentVariable("ATOI_GLASSES_CHEEK") != "0";

    /// <summary>
    /// レンズと縁の点から顔の後ろ向きに光線を飛ばし、顔までの最小の隙間を表情ごとに測る。
    /// 返すのは全表情の最小・静止での最小・最小の出た場所。
    /// </summary>
    internal static (double Min, double AtRest, string Where) MeasureFaceClearance(
        FaceMeshSource face, Vector3 fwd, Vector3 up,
        IReadOnlyList<(Vector3[] Outline, Vector3 Center)> lenses, int n, float rimRadius, bool rimTopOnly)
    {
        // Each lens gets a probe at its center, one on each outline point, and two more at 40% and
        // 75% of the way out. Rim probes carry the rim radius as an inset.
        var probes = new List<(Vector3 Point, float Inset, string Where)>();
        var from = (int)Math.Round(-0.12 * n);
        var to = (int)Math.Round(0.62 * n);
        // The same index range as Build's top-only rim, so when rimTopOnly is set, only those
        // outline points are treated as rim.
        var top = Enumerable.Range(from, to - from + 1).Select(k => (k % n + n) % n).ToHashSet();
        foreach (var (outline, center) in lenses)
        {
            probes.Add((center, 0f, "レンズの中"));
            for (var i = 0; i < outline.Length; i++)
            {
                var onRim = !rimTopOnly || top.Contains(i);
                var deg = 360.0 * i / n;
                // The labels follow the outline angle: 340–20° is outer, 20–160° top, 160–200°
                // inner, and 200–340° bottom.
                var side = deg > 200 && deg < 340 ? "下" : deg >= 340 || deg <= 20 ? "外" : deg >= 160 ? "内" : "上";
                probes.Add((outline[i], onRim ? rimRadius : 0f, (onRim ? "縁の" : "レンズの縁の") + side));
                foreach (var t in new[] { 0.4f, 0.75f })
                    probes.Add((center + (outline[i] - center) * t, 0f, "レンズの中"));
            }
        }

        // The poses are rest, each morph whose name has no '*' at full weight, and smile plus
        // mouthOpen together when both exist.
        var poses = new List<(string Name, (float[] Delta, float Weight)[] Morphs)>
        {
            ("静止", Array.Empty<(float[], float)>())
        };
        foreach (var (name, delta) in face.MorphDeltas)
            if (!name.Contains('*'))
                poses.Add((name, new[] { (delta, 1f) }));
        if (face.MorphDeltas.TryGetValue("smile", out var smile) && face.MorphDeltas.TryGetValue("mouthOpen", out var mouthOpen))
            poses.Add(("smile+mouthOpen", new[] { (smile, 1f), (mouthOpen, 1f) }));

        // The posed buffer is reused for every pose; every three consecutive corners form a
        // triangle, and deltas are indexed as corner × 3.
        var posed = new Vector3[face.CornerPositions.Length];
        var min = double.PositiveInfinity;
        var rest = double.PositiveInfinity;
        var where = "静止";
        foreach (var (poseName, morphs) in poses)
        {
            for (var v = 0; v < posed.Length; v++)
            {
                var pos = face.CornerPositions[v];
                foreach (var (delta, weight) in morphs)
                    pos += new Vector3(delta[v * 3], delta[v * 3 + 1], delta[v * 3 + 2]) * weight;
                posed[v] = pos;
            }

            var poseMin = double.PositiveInfinity;
            var poseWhere = "";
            foreach (var (point, inset, at) in probes)
            {
                var hit = double.PositiveInfinity;
                var dir = -fwd;
                // A ray-triangle test shoots from the probe along -fwd. A negative distance means
                // the face already lies in front of the probe, and only hits between -3 and 4 cm
                // count. The smallest hit is kept, so any penetration outweighs ordinary gaps.
                for (var tri = 0; tri + 2 < posed.Length; tri += 3)
                {
                    var e1 = posed[tri + 1] - posed[tri];
                    var e2 = posed[tri + 2] - posed[tri];
                    var pv = ScalarVector3.Cross(dir, e2);
                    var det = ScalarVector3.Dot(e1, pv);
                    // Triangles nearly parallel to the ray give a near-zero determinant, so they
                    // are skipped.
                    if (MathF.Abs(det) < 1e-09f) continue;
                    var inv = 1f / det;
                    var s = point - posed[tri];
                    var u = ScalarVector3.Dot(s, pv) * inv;
                    if (u < 0f || u > 1f) continue;
                    var q = ScalarVector3.Cross(s, e1);
                    var w = ScalarVector3.Dot(dir, q) * inv;
                    if (w < 0f || u + w > 1f) continue;
                    var dist = ScalarVector3.Dot(e2, q) * inv;
                    if (dist > -3f && dist < 4f && dist < hit) hit = dist;
                }
                // Probes with no hit are ignored; if no probe hits in a pose, its minimum stays at
                // +∞, and Build then does not push.
                if (!double.IsPositiveInfinity(hit) && hit - inset < poseMin)
                {
                    poseMin = hit - inset;
                    poseWhere = at;
                }
            }
            if (poseName == "静止") rest = poseMin;
            // Where joins the worst pose's name to the label of the probe where that pose had its
            // minimum.
            if (poseMin < min)
            {
                min = poseMin;
                where = poseName + "・" + poseWhere;
            }
        }
        return (min, rest, where);
    }

    /// <summary>経路に沿った筒を作る。fixedNormal があれば断面の向きをそれにそろえ、無ければ平行移動枠で回す。</summary>
    internal static void Tube(List<Vector3> verts, List<uint> tris, IReadOnlyList<Vector3> path, float r, int sides,
                              bool closed, bool caps, Vector3? fixedNormal)
    {
        var n = path.Count;
        // A path with fewer than two points adds nothing.
        if (n < 2) return;
        var tangents = new Vector3[n];
        for (var i = 0; i < n; i++)
        {
            // Tangents come from central differences; open paths use one-sided differences at
            // their ends, closed paths wrap around, and a zero-length difference falls back to
            // UnitZ.
            var prev = closed ? path[(i - 1 + n) % n] : path[Math.Max(0, i - 1)];
            var d = (closed ? path[(i + 1) % n] : path[Math.Min(n - 1, i + 1)]) - prev;
            tangents[i] = ScalarVector3.LengthSquared(d) > 1e-12f ? ScalarVector3.Normalize(d) : Vector3.UnitZ;
        }

        var normals = new Vector3[n];
        if (fixedNormal is { } fixedN)
        {
            for (var i = 0; i < n; i++)
            {
                // The fixed normal is projected perpendicular to each tangent, with Perp as the
                // fallback when the two are parallel.
                var k = fixedN - tangents[i] * ScalarVector3.Dot(fixedN, tangents[i]);
                normals[i] = ScalarVector3.LengthSquared(k) > 1e-10f ? ScalarVector3.Normalize(k) : Perp(tangents[i]);
            }
        }
        else
        {
            normals[0] = Perp(tangents[0]);
            for (var i = 1; i < n; i++)
            {
                // Parallel transport rotates the previous normal by the turn between consecutive
                // tangents; Atan2(len, cos) gives that angle even near 0 or 180°. Re-projecting
                // afterwards removes any drift.
                var axis = ScalarVector3.Cross(tangents[i - 1], tangents[i]);
                var len = ScalarVector3.Length(axis);
                var cos = Math.Clamp(ScalarVector3.Dot(tangents[i - 1], tangents[i]), -1f, 1f);
                var q = len > 1e-06f
                    ? ScalarVector3.Transform(normals[i - 1], Quaternion.CreateFromAxisAngle(axis / len, MathF.Atan2(len, cos)))
                    : normals[i - 1];
                q -= tangents[i] * ScalarVector3.Dot(q, tangents[i]);
                normals[i] = ScalarVector3.LengthSquared(q) > 1e-10f ? ScalarVector3.Normalize(q) : Perp(tangents[i]);
            }
        }

        // Ring i's vertex j will be at start + i × sides + j.
        var start = verts.Count;
        if (Rec is not null)
        {
            // Each R call appends to Rec, so the three labels carry increasing numbers.
            R($"筒{Rec.Count} 経路", path, 0);
            R($"筒{Rec.Count} 接線", tangents);
            R($"筒{Rec.Count} 基準", normals);
        }
        for (var i = 0; i < n; i++)
        {
            var binormal = ScalarVector3.Cross(tangents[i], normals[i]);
            for (var j = 0; j < sides; j++)
            {
                var a = 2 * MathF.PI * j / sides;
                verts.Add(path[i] + (normals[i] * MathF.Cos(a) + binormal * MathF.Sin(a)) * r);
            }
        }
        R($"筒 頂点（{start} から）", verts, start);

        // A closed tube adds one more segment that joins the last ring back to the first.
        var segments = closed ? n : n - 1;
        for (var i = 0; i < segments; i++)
        {
            var next = (i + 1) % n;
            for (var j = 0; j < sides; j++)
            {
                var j1 = (j + 1) % sides;
                var v00 = start + i * sides + j;
                var v01 = start + i * sides + j1;
                var v11 = start + next * sides + j1;
                var v10 = start + next * sides + j;
                // Outward is the quad's diagonal midpoint minus the path segment's midpoint, and
                // Orient uses it to make each triangle face away from the axis.
                var outward = (verts[v00] + verts[v11]) * 0.5f - (path[i] + path[next]) * 0.5f;
                Orient(tris, verts, v00, v01, v11, outward);
                Orient(tris, verts, v00, v11, v10, outward);
            }
        }

        if (caps && !closed)
        {
            // The caps are fans around the path's end points, facing -tangent at the start and
            // +tangent at the end.
            foreach (var (at, want) in new[] { (0, -tangents[0]), (n - 1, tangents[n - 1]) })
            {
                var c = verts.Count;
                verts.Add(path[at]);
                for (var j = 0; j < sides; j++)
                    Orient(tris, verts, c, start + at * sides + j, start + at * sides + (j + 1) % sides, want);
            }
        }
    }

    private static Vector3 Perp(Vector3 t)
    {
        // Uses UnitX instead when the tangent is nearly vertical, so the cross product never
        // collapses.
        var a = MathF.Abs(t.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX;
        return ScalarVector3.Normalize(ScalarVector3.Cross(t, a));
    }

    /// <summary>三角形を want の向きに表が向くように足す。</summary>
    private static void Orient(List<uint> tris, List<Vector3> p, int a, int b, int c, Vector3 want)
    {
        // If the triangle's normal points away from want, swapping b and c flips its facing.
        if (ScalarVector3.Dot(ScalarVector3.Cross(p[b] - p[a], p[c] - p[a]), want) < 0f)
            (b, c) = (c, b);
        tris.Add((uint)a);
        tris.Add((uint)b);
        tris.Add((uint)c);
    }

    /// <summary>
    /// This is uniform Catmull-Rom with the end control points repeated as phantoms. Each segment
    /// emits samples 0 through samplesPerSegment − 1, and only the last segment also emits its end,
    /// giving (n − 1) × samples + 1 points; fewer than two controls give an empty array.
    /// </summary>
    internal static Vector3[] CatmullRom(IReadOnlyList<Vector3> control, int samplesPerSegment)
    {
        var result = new List<Vector3>();
        var n = control.Count;
        for (var i = 0; i + 1 < n; i++)
        {
            var p0 = control[Math.Max(0, i - 1)];
            var p1 = control[i];
            var p2 = control[i + 1];
            var p3 = control[Math.Min(n - 1, i + 2)];
            var last = i + 2 == n ? samplesPerSegment : samplesPerSegment - 1;
            for (var s = 0; s <= last; s++)
            {
                var t = (float)s / samplesPerSegment;
                var t2 = t * t;
                var t3 = t2 * t;
                result.Add(0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                                   + (-p0 + 3f * p1 - 3f * p2 + p3) * t3));
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// The Fit record returns the axes, measurements and paths that Build settled on, so callers
    /// can reuse the fitted geometry.
    /// </summary>
    public sealed record Fit(
        Vector3 Ex, Vector3 Up, Vector3 Forward, Vector3 Origin,
        Vector3 EyeR, Vector3 EyeL, Vector3 CenterR, Vector3 CenterL,
        double PdCm, double LensWidthCm, double LensHeightCm, double BridgeCm,
        Vector3 HingeR, Vector3 HingeL, Vector3 EarRootR, Vector3 EarRootL, Vector3 EarRestR, Vector3 EarRestL,
        double TempleHalfWidthCm, double HeadHalfWidthR, double HeadHalfWidthL, double HeadWidthScale,
        Vector3[] OutlineR, Vector3[] OutlineL, Vector3[] TemplePathR, Vector3[] TemplePathL,
        string Note, Vector3[]? PadCenters = null, Vector3[]? PadNormals = null);

    /// <summary>
    /// Ctx carries the per-call state shared between Build and these helpers, and a fresh one is
    /// made for every call.
    /// </summary>
    private sealed class Ctx
    {
        public FaceMeshSource Face = null!;
        public Vector3 Fwd, Origin;
        public Vector3 Up;
        public GlassesSpec G = null!;
        public float A;                   // レンズの半幅
        public double NExp;
        public float B;                   // レンズの半高
        public Vector3 Ex;
        /// <summary>
        /// N is the number of points in each rim outline, and RingIndex and Outline both depend on
        /// it.
        /// </summary>
        public int N;
        /// <summary>
        /// YLo, YHi, ZFront and ZBack bound the band that Widen accepts.
        /// </summary>
        public float YLo, YHi, ZFront, ZBack;
        public Vector3 Mid;               // 左右のレンズの中心の中点
        public double HalfR, HalfL;       // 頭の右・左の半幅
        /// <summary>帯に入った頂点の数。</summary>
        public int BandCount;

        public List<uint> LensI = new();
        public Vector3 BR, BMid, BL;      // ブリッジのベジエ
        public int Bone;
        public double TempleHalf;

        /// <summary>目印の頂点の平均位置。</summary>
        public Vector3 LandmarkCenter(int[] ids)
        {
            // Landmarks without a position are skipped, and the call throws only when none of them
            // resolve.
            var p = Vector3.Zero; var n = 0;
            foreach (var id in ids)
                if (Face.LandmarkPosition(id) is { } v) { p += v; n++; }
            if (n == 0) throw new InvalidDataException("目印 " + string.Join("/", ids) + " が顔メッシュに無い");
            return p / n;
        }

        /// <summary>
        /// 目の位置をレンズの面に写し、CenterDownCm だけ下げたレンズの中心。
        /// </summary>
        public Vector3 LensCenter(Vector3 eye)
        {
            // Moves the eye along Fwd by its signed distance to the plane through Origin, then
            // lowers it by CenterDownCm along Up.
            return eye + Fwd * ScalarVector3.Dot(Origin - eye, Fwd)
                       - Up * (float)G.CenterDownCm;
        }

        /// <summary>リムの外形の点（超楕円、theta は外側から反時計回り）。</summary>
        public Vector3 RimPoint(Vector3 c, int sk, double theta)
        {
            // Theta 0 is the outer side, π/2 the top and π the inner side. With NExp 5 at 45°,
            // 0.707^0.4 ≈ 0.87, so the point sits at 0.87A and 0.87B, which is boxier than an
            // ellipse's 0.707.
            var ct = Math.Cos(theta); var st = Math.Sin(theta);
            // 超楕円：NExp が大きいほど角張る
            var u1 = A * Math.Sign(ct) * Math.Pow(Math.Abs(ct), 2.0 / NExp);
            // Taper widens the top (v1 = B scales u by 1 + Taper) and narrows the bottom, and
            // corner lift raises only the upper outer quadrant, growing with the cube of u.
            var v1 = B * Math.Sign(st) * Math.Pow(Math.Abs(st), 2.0 / NExp);
            // 高さに応じて幅を変える
            if (G.Taper != 0) u1 *= 1 + G.Taper * (v1 / B);
            // 外上の角を持ち上げる
            if (G.CornerLiftCm > 0 && u1 > 0 && v1 > 0)
                v1 += G.CornerLiftCm * Math.Pow(u1 / (A * (1 + Math.Abs(G.Taper))), 3.0)
                      * (v1 / B);
            return c + Ex * (float)(sk * u1) + Up * (float)v1;
        }

        public Vector3[] Outline(Vector3 c, int sk) =>
            Enumerable.Range(0, N).Select(i => RimPoint(c, sk, 2 * Math.PI * i / N)).ToArray();

        /// <summary>
        /// テンプルが通る帯の中の点なら、頭の右・左の半幅を広げる。
        /// </summary>
        public void Widen(Vector3 p)
        {
            // Points outside the band return before BandCount is incremented, so only band points
            // count.
            if (p.Y < YLo || p.Y > YHi || p.Z < ZFront || p.Z > ZBack) return;
            // h is the signed sideways offset from Mid; a point with h = 0 is still counted, but
            // it widens neither side.
            var h = ScalarVector3.Dot(p - Mid, Ex);
            if (h > 0) HalfR = Math.Max(HalfR, h); else HalfL = Math.Max(HalfL, -h);
            BandCount++;
        }

        /// <summary>レンズの点の番号（ring 0=中心・1..=輪）。</summary>
        public int RingIndex(int b0, int ring, int i) =>
            ring == 0 ? b0 : b0 + 1 + (ring - 1) * N + (i % N);

        /// <summary>レンズの三角形を足す（裏面は巻きを逆にする）。</summary>
        public void LensTri(int x, int y, int z, bool back)
        {
            // The back face reverses y and z so its normal points the other way.
            LensI.Add((uint)x);
            if (back)
            {
                LensI.Add((uint)z);
                LensI.Add((uint)y);
                return;
            }
            LensI.Add((uint)y);
            LensI.Add((uint)z);
        }

        /// <summary>
        /// ブリッジの二次ベジエ上の点（i=0..8）。
        /// </summary>
        public Vector3 BridgePoint(int i)
        {
            // t runs from 0 to 1 in eighths, so i = 0 gives BR and i = 8 gives BL.
            var t = i / (float)8;
            return ((1 - t) * (1 - t)) * BR + 2 * (1 - t) * t * BMid + t * t * BL;
        }

        /// <summary>
        /// 目印の角の法線の平均（拾えなかったら ex）。
        /// </summary>
        public Vector3 LandmarkNormal(int[] ids)
        {
            // Sums the normals of every corner of every landmark and falls back to Ex when they
            // cancel out.
            var s = Vector3.Zero;
            foreach (var id in ids)
                foreach (var ci in Face.CornersOfLandmark[id]) s += Face.CornerNormals[ci];
            return ScalarVector3.LengthSquared(s) > 1e-12f ? ScalarVector3.Normalize(s) : Ex;
        }

        public BodyShellBuilder.Shell MakeShell(string id, List<Vector3> verts, List<uint> tris, ShellMaterial material,
                                                string note, bool withUv = false)
        {
            // Converts the vertices to Vec3, computes vertex normals, and binds each vertex with
            // weight 1 to Bone in its first slot, leaving the other slots zero.
            var ps = verts.Select(p => new Vec3(p.X, p.Y, p.Z)).ToArray();
            var ts = tris.ToArray();
            var nm = GarmentPenetrationMeter.VertexNormals(ps, ts);
            var bones = new int[ps.Length * 4]; var ws = new float[ps.Length * 4];
            for (var i = 0; i < ps.Length; i++) { bones[i * 4] = Bone; ws[i * 4] = 1; }
            float[]? uv = null;
            if (withUv)
            {
                // UVs are planar: u is the sideways offset from Mid and v the height. Vertices
                // beyond TempleHalf − 0.6 (7.25 when TempleHalf is 7.85) use their depth plus 50
                // on the right or 100 on the left, which moves the temples away from the front.
                uv = new float[verts.Count * 2];
                for (var i = 0; i < verts.Count; i++)
                {
                    var q = verts[i] - Mid;
                    var hx = ScalarVector3.Dot(q, Ex);        // 顔の左右
                    var vy = ScalarVector3.Dot(q, Up);        // 高さ
                    // テンプルは前後の位置を u に取り、右は 50・左は 100 ずらす
                    var temple = Math.Abs(hx) > TempleHalf - 0.6;
                    uv[i * 2] = temple
                        ? ScalarVector3.Dot(q, Fwd) + (hx > 0 ? 50f : 100f)
                        : hx;
                    uv[i * 2 + 1] = vy;
                }
            }
            return new BodyShellBuilder.Shell(id, ps, ps, nm, ts, bones, ws,
                             new int[ps.Length], Array.Empty<bool>(), Array.Empty<bool>(), 0,
                             Array.Empty<double>(), 0, note, uv, material,
                             0.0, false, 0.0, false);
        }

        /// <summary>
        /// 最も近い顔の頂点から、その法線の向きに測った距離（mm）。
        /// </summary>
        public float PadDistanceMm(Vector3 c)
        {
            // A brute-force search finds the nearest face corner and returns the signed distance
            // along that corner's normal in millimetres, positive on the side the normal faces.
            var bestI = 0; var best = float.PositiveInfinity;
            for (var i = 0; i < Face.CornerPositions.Length; i++)
            {
                var d = ScalarVector3.DistanceSquared(Face.CornerPositions[i], c);
                if (d < best) { best = d; bestI = i; }
            }
            return ScalarVector3.Dot(c - Face.CornerPositions[bestI], Face.CornerNormals[bestI]) * 10f;
        }
    }
}
