/*
 * Builds the inside of a mouth as four meshes in face coordinates and moves them each frame as the
 * jaw opens. The constructor first builds a JawHinge from the rest landmarks. That gives a mouth
 * frame (lip centre, right, up, back) and the mouth width, and every shape is laid out in
 * mouth-width units through that frame. Each vertex is tagged Head, Jaw or Landmark. Fill then
 * measures how far landmark 17 has dropped and rewrites each part's Xyz from its Rest: it copies
 * Head vertices, swings Jaw vertices about the hinge, and reads Landmark vertices from the live
 * face, pushed back along Back. Spec supplies the shape numbers, and FromEnvironment can override
 * some of them.
 */
using System.Numerics;
using NorroRia.Utilities;

namespace NorroRia.Morph;

/// <summary>
/// 口の中の可動パーツ（歯・舌・唇の内側・口の袋）。顎を下げる動きに歯と舌がついてくる。
///
/// 各頂点には次を持たせ、顎を下げた時にどう動くかを決める。
/// - <see cref="Anchor.Head"/> : 顎を下げても動かない（上歯）
/// - <see cref="Anchor.Jaw"/>  : 顎と一緒に蝶番の周りを回る（下歯・舌）
/// - <see cref="Anchor.Landmark"/> : 顔の目印に付ける（唇の内側・口の袋の外周）
/// </summary>
public sealed class MouthParts
{
    public const string ImageAssetFileName = "mouth_teeth.png";
    public const string JsonAssetFileName = "mouth_teeth.json";

    /// <summary>
    /// Pixel layout of the teeth picture. PixelsPerMouthWidth turns one mouth width into pixels,
    /// and CenterX, UpperEdgeY and LowerEdgeY are the pixel positions that the UV mapping in the
    /// constructor measures from.
    /// </summary>
    public sealed record Picture(
        int Width, int Height, double PixelsPerMouthWidth, double CenterX, double UpperEdgeY, double LowerEdgeY)
    {
        /// <summary>JSON に書いた歯の絵の寸法を読む。</summary>
        public static Picture Parse(string json)
        {
            // Only a JSON null document raises InvalidDataException here; all six keys are read
            // directly and must be present.
            var node = System.Text.Json.Nodes.JsonNode.Parse(json)
                ?? throw new System.IO.InvalidDataException("歯の絵の寸法を読めない");
            return new Picture(
                node["width"]!.GetValue<int>(), node["height"]!.GetValue<int>(),
                node["pixelsPerMouthWidth"]!.GetValue<double>(), node["centerX"]!.GetValue<double>(),
                node["upperEdgeY"]!.GetValue<double>(), node["lowerEdgeY"]!.GetValue<double>());
        }
    }

    /// <summary>
    /// This index also appears in OuterRing, so it is both a lip-ring vertex and the jaw-opening
    /// gauge.
    /// </summary>
    public const int JawLandmark = 17;
    /// <summary>唇の内側の輪の目印。</summary>
    public static readonly int[] InnerRing = [78, 191, 80, 81, 82, 13, 312, 311, 310, 415, 308, 324, 318, 402, 317, 14, 87, 178, 88, 95];
    /// <summary>唇の外側の輪の目印。</summary>
    public static readonly int[] OuterRing = [61, 185, 40, 39, 37, 0, 267, 269, 270, 409, 291, 375, 321, 405, 314, 17, 84, 181, 91, 146];
    /// <summary>
    /// 20 inner and 20 outer indices share no values, and Distinct drops the repeated 17, so this
    /// yields 40 landmarks.
    /// </summary>
    public static IEnumerable<int> Landmarks => InnerRing.Concat(OuterRing).Append(JawLandmark).Distinct();

    /// <summary>
    /// Holds the mouth frame and the hinge; the constructor copies its frame into the public
    /// properties, and Fill uses it to turn landmark 17 into a rotation.
    /// </summary>
    private readonly JawHinge _jaw;

    public Spec Shape { get; }
    public Part Teeth { get; }
    public Part Tongue { get; }
    public Part Cavity { get; }
    public Part LipInner { get; }
    /// <summary>
    /// Fill walks the parts in this order, but each part only writes its own Xyz, so the order does
    /// not change the result.
    /// </summary>
    public IReadOnlyList<Part> Parts => [Teeth, Tongue, Cavity, LipInner];

    public float MouthWidthCm { get; }
    public Vector3 Center { get; }
    public Vector3 Right { get; }
    public Vector3 Up { get; }
    public Vector3 Back { get; }

    /// <summary>
    /// Set only by Fill, so this stays 0 until the first frame.
    /// </summary>
    public float JawDropCm { get; private set; }
    public float JawAngleDeg { get; private set; }

    /// <summary>
    /// Lengths are in mouth widths, and At multiplies them by MouthWidthCm, so the mouth parts
    /// scale with the face.
    /// </summary>
    public sealed record Spec
    {
        public float UpperEdgeBelow { get; init; } = 0.03f;
        public float TeethBack { get; init; } = 0.174f;
        public float ArchCurve { get; init; } = 1.36f;
        public float ArchHalfWidth { get; init; } = 0.58f;
        public float UpperHeight { get; init; } = 0.22f;
        public float BelowEdge { get; init; } = 0.03f;
        public float Overjet { get; init; } = 0.05f;
        public float Overbite { get; init; } = 0.045f;
        public float LowerHeight { get; init; } = 0.22f;
        public float LowerArchScale { get; init; } = 0.93f;
        public float Procline { get; init; } = 0.12f;
        /// <summary>目印の落ちに顎を追わせる量。</summary>
        public float JawFollow { get; init; } = 0.7f;
        /// <summary>蝶番の位置（口幅を単位にした後ろ・上）。</summary>
        public float HingeBack { get; init; } = 1.84f;
        public float HingeUp { get; init; } = 0.6f;
        public float Ring1Back { get; init; } = 0.1f;
        public float Ring2Back { get; init; } = 0.4f;
        public float Ring2SpreadX { get; init; } = 1.25f;
        public float Ring2SpreadY { get; init; } = 1.3f;
        public float Ring3Back { get; init; } = 0.8f;
        public float TongueBelowEdge { get; init; } = 0.06f;
        public float TongueHalfWidth { get; init; } = 0.34f;
        public float TongueDepth { get; init; } = 0.5f;

        /// <summary>
        /// 歯の形の変数。`ATOI_TEETH_SPEC=LowerHeight=0.16,TeethBack=0.17` のように
        /// 見比べる時だけ渡す。名前の無い変数・読めない数は落とさず <see cref="System.IO.InvalidDataException"/>。
        /// </summary>
        public static Spec FromEnvironment() => Parse(System.Environment.GetEnvironmentVariable("ATOI_TEETH_SPEC"));

        /// <summary>
        /// Applies comma-separated Name=value overrides on top of the defaults. Example:
        /// "LowerHeight=0.16, TeethBack=0.17" gives the default Spec with those two fields
        /// replaced. If a name repeats, the later value wins.
        /// </summary>
        public static Spec Parse(string? text)
        {
            Spec spec = new();
            // Null, empty or blank text means no overrides.
            if (string.IsNullOrWhiteSpace(text)) return spec;
            foreach (var part in text.Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting into at most two pieces means "A=1=2" keeps "1=2" as the value, which
                // then fails to parse and throws.
                var kv = part.Split('=', 2, System.StringSplitOptions.TrimEntries);
                if (kv.Length != 2 || !float.TryParse(
                        kv[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float v))
                    throw new System.IO.InvalidDataException($"ATOI_TEETH_SPEC の「{part}」を読めない");
                // Only the eleven teeth fields can be overridden; JawFollow, the hinge, ring and
                // tongue fields fall to the last arm and throw.
                spec = kv[0] switch
                {
                    nameof(UpperEdgeBelow) => spec with { UpperEdgeBelow = v },
                    nameof(TeethBack) => spec with { TeethBack = v },
                    nameof(ArchCurve) => spec with { ArchCurve = v },
                    nameof(ArchHalfWidth) => spec with { ArchHalfWidth = v },
                    nameof(UpperHeight) => spec with { UpperHeight = v },
                    nameof(BelowEdge) => spec with { BelowEdge = v },
                    nameof(Overjet) => spec with { Overjet = v },
                    nameof(Overbite) => spec with { Overbite = v },
                    nameof(LowerHeight) => spec with { LowerHeight = v },
                    nameof(LowerArchScale) => spec with { LowerArchScale = v },
                    nameof(Procline) => spec with { Procline = v },
                    var name => throw new System.IO.InvalidDataException("ATOI_TEETH_SPEC の「" + name + "」は替えられない名前"),
                };
            }
            return spec;
        }

        /// <summary>ログに残す 1 行。</summary>
        public override string ToString() => System.FormattableString.Invariant(
            $"先 {UpperEdgeBelow:0.####}・奥 {TeethBack:0.####}・傾き {Procline:0.##}・下の重なり {Overbite:0.####}・下の後ろ {Overjet:0.####}");
    }

    /// <summary>
    /// <paramref name="restLandmark"/> は目印が顔メッシュに無い場合 <c>null</c> を返す。
    /// その時は <see cref="InvalidDataException"/> を投げ、歯の無い口は作らない。
    /// </summary>
    public MouthParts(Func<int, Vector3?> restLandmark, Picture picture, Spec? spec = null)
    {
        // With no spec the defaults apply; the environment variable is read only if the caller
        // passes FromEnvironment().
        Shape = spec ?? new();
        // JawHinge must be built before anything else, because every position below is placed in
        // its frame and scaled by its width.
        _jaw = new JawHinge(restLandmark, Shape);
        float w = _jaw.MouthWidthCm;
        Vector3 c0 = _jaw.Center, right = _jaw.Right, up = _jaw.Up, back = _jaw.Back;
        (MouthWidthCm, Center, Right, Up, Back) = (w, c0, right, up, back);
        double ppw = picture.PixelsPerMouthWidth;
        Vector3 Require(int l) =>
            restLandmark(l) ?? throw new InvalidDataException($"目印 {l} が顔メッシュに無い（歯を付けられない）");
        // Maps mouth-width units (x right, y up, z back) to face centimetres. With w = 5, At(0.5,
        // 0, 0) is 2.5 cm to the right of the lip centre.
        Vector3 At(float x, float y, float z) => c0 + right * (x * w) + up * (y * w) + back * (z * w);
        // Parabolic dental arch. With the defaults, the corner at x = 0.58 sits 1.36 × 0.3364 ≈
        // 0.46 mouth widths behind the front teeth.
        float Arch(float x) => Shape.ArchCurve * x * x;
        // 口幅を単位にした座標 → 絵の UV（0..1）。
        float UvX(float x) => (float)((picture.CenterX + x * ppw) / picture.Width);
        // Pixel Y grows downward, so a positive h (upward in the mesh) moves to a smaller V.
        float UvY(double edgeY, float h) => (float)((edgeY - h * ppw) / picture.Height);

        // 歯：上下それぞれ 5 段×32 列の帯を歯列の弧に沿って置く。上歯は頭に、下歯は顎に付ける。
        // 差し換え方は Spec.FromEnvironment（`ATOI_TEETH_SPEC=LowerHeight=0.16` など）。
        var pos = new List<Vector3>(); var uv = new List<float>();
        var anchors = new List<Anchor>(); var idx = new List<uint>();
        // With the defaults the upper biting edge is at y = −0.03 and the lower at −0.03 + 0.045 =
        // 0.015, so the lower edge sits Overbite above the upper one and the rows overlap.
        float edgeBelow = -Shape.UpperEdgeBelow, edgeAbove = edgeBelow + Shape.Overbite;
        foreach (bool lower in new[] { false, true })
        {
            // Start of this row's vertices, so the lower teeth's indices skip past the upper
            // teeth's vertices.
            int v0 = pos.Count;
            // The lower arch is narrower: 0.58 × 0.93 ≈ 0.54 each side.
            float half = Shape.ArchHalfWidth * (lower ? Shape.LowerArchScale : 1f);
            const int NBand = 5, NU = 32;
            for (int b = 0; b <= NBand; b++)
            {
                // The upper teeth run from h = −0.03 (just past the edge) up to +0.22 toward the
                // gum. The lower teeth mirror this, from +0.03 down to −0.22.
                float h = lower ? Shape.BelowEdge - b * (Shape.BelowEdge + Shape.LowerHeight) / NBand
                                : -Shape.BelowEdge + b * (Shape.BelowEdge + Shape.UpperHeight) / NBand;
                for (int i = 0; i <= NU; i++)
                {
                    float x = -half + 2 * half * i / NU;
                    // The lower row sits Overjet further back. The Procline term pushes the gum
                    // side back on both rows: at the top upper row, 0.22 × 0.12 ≈ 0.026 extra
                    // depth. That leaves the biting edges forward.
                    float z = Shape.TeethBack + (lower ? Shape.Overjet : 0f) + Arch(x) + (lower ? -h : h) * Shape.Procline;
                    pos.Add(At(x, (lower ? edgeAbove : edgeBelow) + h, z));
                    uv.Add(UvX(x));
                    uv.Add(UvY(lower ? picture.LowerEdgeY : picture.UpperEdgeY, h));
                    anchors.Add(lower ? Anchor.Jaw : Anchor.Head);
                }
            }
            // Grid cells with stride NU+1. The lower rows run downward, so their triangle order is
            // mirrored to keep both rows turning the same way before MakePart's single check.
            for (int b = 0; b < NBand; b++)
                for (int i = 0; i < NU; i++)
                {
                    uint a = (uint)(v0 + b * (NU + 1) + i), c = a + 1, d = a + (uint)(NU + 1), e = d + 1;
                    idx.Add(a); if (!lower) { idx.Add(e); idx.Add(c); idx.Add(a); idx.Add(d); idx.Add(e); }
                    else { idx.Add(c); idx.Add(e); idx.Add(a); idx.Add(e); idx.Add(d); }
                }
        }
        // Facing −back points toward the front of the face; MakePart flips the whole mesh if its
        // summed normal points the other way.
        Teeth = MakePart("歯", pos, uv, anchors, idx, facing: -back);

        // 舌：下歯の奥に 8×14 の板を置き、顎と一緒に回す。
        var tp = new List<Vector3>(); var tuv = new List<float>(); var tAnchor = new List<Anchor>(); var tIdx = new List<uint>();
        // The tongue front is level with the lower biting edge (the same value as edgeAbove).
        const int NV = 8, NU2 = 14; float edgeTongue = -Shape.UpperEdgeBelow + Shape.Overbite;
        for (int j = 0; j <= NV; j++)
        {
            float h = j / (float)NV;
            for (int i = 0; i <= NU2; i++)
            {
                float x = -1 + 2 * i / (float)NU2;
                // Narrows from 0.34 at the front to 0.34 × 0.75 = 0.255 at the back.
                float width = Shape.TongueHalfWidth * (1 - 0.25f * h);
                // The tongue starts TongueBelowEdge under the lower edge, rises 0.06 toward the
                // back, and bulges 0.03 at the midline. At the front centre with the defaults:
                // 0.015 − 0.06 + 0.03 = −0.015.
                float y = edgeTongue - Shape.TongueBelowEdge + 0.06f * h + 0.03f * (1 - x * x);
                // Starts 0.05 behind the lower teeth and follows half the arch curve, so the sides
                // curve back with the teeth.
                float z = Shape.TeethBack + Shape.Overjet + 0.05f + h * Shape.TongueDepth + Arch(x * width) * 0.5f;
                tp.Add(At(x * width, y, z));
                tuv.Add(UvX(x * width));
                // V runs linearly in pixels from LowerEdgeY − 6 at the tongue tip to UpperEdgeY +
                // 8 at its back.
                double from = picture.LowerEdgeY - 6, to = picture.UpperEdgeY + 8;
                tuv.Add((float)((from + h * (to - from)) / picture.Height));
                tAnchor.Add(Anchor.Jaw);
            }
        }
        for (int j = 0; j < NV; j++)
            for (int i = 0; i < NU2; i++)
            {
                uint a = (uint)(j * (NU2 + 1) + i), c = a + 1, d = a + (uint)(NU2 + 1), e = d + 1;
                tIdx.Add(a); tIdx.Add(c); tIdx.Add(e); tIdx.Add(a); tIdx.Add(e); tIdx.Add(d);
            }
        Tongue = MakePart("舌", tp, tuv, tAnchor, tIdx, facing: up);

        // 唇の内側：内側の輪と、少し奥へ下げた外側の輪を目印に掛けて帯にする。
        int n = InnerRing.Length;
        // With n = 20, slots 11–19 are the lower half; slot 10 and slot 0 count as upper.
        bool SlotIsLowerHalf(int i) => i > n / 2;
        // Per-vertex lists: the anchor kind, the landmark to follow (or −1), and the pushback in
        // mouth widths that Fill applies again each frame.
        var lp = new List<Vector3>(); var la = new List<Anchor>(); var lLm = new List<int>(); var lBack = new List<float>(); var li = new List<uint>();
        for (int i = 0; i < n; i++)
        {
            lp.Add(Require(InnerRing[i]));
            la.Add(Anchor.Landmark); lLm.Add(InnerRing[i]); lBack.Add(0f);
        }
        for (int i = 0; i < n; i++)
        {
            // The outer ring is pushed Ring1Back into the mouth. That same factor is stored in
            // lBack, so Fill reproduces the offset from the live landmark.
            lp.Add(Require(OuterRing[i]) + back * (Shape.Ring1Back * w));
            la.Add(Anchor.Landmark); lLm.Add(OuterRing[i]); lBack.Add(Shape.Ring1Back);
        }
        for (int i = 0; i < n; i++)
        {
            // Joins slot i to slot i+1 across the two rings; the modulo closes the loop from slot
            // 19 back to slot 0.
            uint ii = (uint)i, nn = (uint)((i + 1) % n), oi = (uint)(n + i), on = (uint)(n + (i + 1) % n);
            li.Add(ii); li.Add(nn); li.Add(on); li.Add(ii); li.Add(on); li.Add(oi);
        }
        InwardWinding(lp, li, n, up);
        // Facing is null, so MakePart leaves the winding set by InwardWinding. The UVs are all
        // zero.
        LipInner = MakePart("唇の内側", lp, [.. Enumerable.Repeat(0f, lp.Count * 2)], la, li, facing: null, lms: lLm, backs: lBack);

        // 口の袋：外側の輪から奥へ 2 つの輪を重ね、最後に 1 点で閉じる。
        var cp = new List<Vector3>(); var ca = new List<Anchor>(); var cLm = new List<int>(); var cBack = new List<float>(); var ci = new List<uint>();
        for (int i = 0; i < n; i++)
        {
            // The first cavity ring uses the same landmarks and pushback as the lip's outer ring,
            // so the two meshes meet along that edge.
            cp.Add(Require(OuterRing[i]) + back * (Shape.Ring1Back * w));
            ca.Add(Anchor.Landmark); cLm.Add(OuterRing[i]); cBack.Add(Shape.Ring1Back);
        }
        Vector3 pinch = At(0, -0.1f, Shape.Ring3Back + 0.1f);
        for (int r = 2; r <= 3; r++)
        {
            for (int i = 0; i < n; i++)
            {
                Vector3 d = Require(OuterRing[i]) - c0;
                // Expresses the outer landmark's offset in mouth widths along the frame axes, so
                // the deeper rings copy the lip outline.
                float u = ScalarVector3.Dot(d, right) / w, v = ScalarVector3.Dot(d, up) / w, bd = ScalarVector3.Dot(d, back) / w;
                // Ring 2 is the lip outline widened 1.25× and heightened 1.3×, pushed Ring2Back
                // deeper. Ring 3 is shrunk to 0.75 × 0.7, lowered 0.1, and placed at a fixed depth
                // of Ring3Back.
                cp.Add(r == 2
                    ? At(u * Shape.Ring2SpreadX, v * Shape.Ring2SpreadY, bd + Shape.Ring2Back)
                    : At(u * 0.75f, v * 0.7f - 0.1f, Shape.Ring3Back));
                // These rings follow no landmark: their lower half swings with the jaw and their
                // upper half stays with the head.
                ca.Add(SlotIsLowerHalf(i) ? Anchor.Jaw : Anchor.Head);
                cLm.Add(-1); cBack.Add(0f);
            }
        }
        cp.Add(pinch); ca.Add(Anchor.Head); cLm.Add(-1); cBack.Add(0f);
        int cPinch = cp.Count - 1;
        // Strips from ring 0 to ring 1 and from ring 1 to ring 2, built with the same quad pattern
        // as the lip.
        for (int r = 0; r < 2; r++)
            for (int i = 0; i < n; i++)
            {
                uint a = (uint)(r * n + i), ib = (uint)(r * n + (i + 1) % n), c = (uint)((r + 1) * n + i), d = (uint)((r + 1) * n + (i + 1) % n);
                ci.Add(a); ci.Add(ib); ci.Add(d); ci.Add(a); ci.Add(d); ci.Add(c);
            }
        // A fan from ring 2 (vertices 2n…3n−1) closes the cavity at the pinch point.
        for (int i = 0; i < n; i++)
        {
            ci.Add((uint)(2 * n + i)); ci.Add((uint)(2 * n + (i + 1) % n)); ci.Add((uint)cPinch);
        }
        InwardWinding(cp, ci, n, up);
        Cavity = MakePart("口の袋", cp, [.. Enumerable.Repeat(0f, cp.Count * 2)], ca, ci, facing: null, lms: cLm, backs: cBack);
    }

    /// <summary>
    /// 11 番目の三角形が上を向いていれば、すべての三角形の巡りを逆にする。
    /// </summary>
    private static void InwardWinding(List<Vector3> pos, List<uint> idx, int n, Vector3 up)
    {
        // Triangle 10 (indices 30–32) is the first triangle of slot 5, since each slot makes two.
        // With n = 20 that is the top middle of the upper lip, where facing into the mouth means
        // facing down. Up-facing there (a dot product above 0) swaps every triangle.
        var t = idx.Skip(30).Take(3).Select(v => pos[(int)v]).ToArray();
        if (ScalarVector3.Dot(ScalarVector3.Cross(t[1] - t[0], t[2] - t[0]), up) <= 0) return;
        for (int i = 0; i + 2 < idx.Count; i += 3) { var s = idx[i + 1]; idx[i + 1] = idx[i + 2]; idx[i + 2] = s; }
    }

    private static Part MakePart(string name, List<Vector3> pos, List<float> uv, List<Anchor> anchors, List<uint> idx, Vector3? facing, List<int>? lms = null, List<float>? backs = null)
    {
        // Sums the unnormalised cross products, which gives an area-weighted overall normal.
        // Against facing, it swaps two indices of every triangle, changing the caller's list in
        // place.
        if (facing is Vector3 f)
        {
            Vector3 sum = Vector3.Zero;
            for (int i = 0; i + 2 < idx.Count; i += 3)
                sum += ScalarVector3.Cross(pos[(int)idx[i + 1]] - pos[(int)idx[i]], pos[(int)idx[i + 2]] - pos[(int)idx[i]]);
            if (ScalarVector3.Dot(sum, f) < 0)
                for (int i = 0; i + 2 < idx.Count; i += 3) { var s = idx[i + 1]; idx[i + 1] = idx[i + 2]; idx[i + 2] = s; }
        }
        float[] xyz = new float[pos.Count * 3];
        for (int i = 0; i < pos.Count; i++) { xyz[i * 3] = pos[i].X; xyz[i * 3 + 1] = pos[i].Y; xyz[i * 3 + 2] = pos[i].Z; }
        // Rest keeps the built positions and Xyz is a separate copy, so Fill can overwrite Xyz
        // every frame and still start from Rest.
        return new Part
        {
            Name = name, Indices = idx.ToArray(), Uv = uv.ToArray(), Anchors = anchors.ToArray(),
            AnchorLandmark = lms?.ToArray() ?? Enumerable.Repeat(-1, pos.Count).ToArray(),
            AnchorBack = backs?.ToArray() ?? new float[pos.Count],
            Xyz = (float[])xyz.Clone(), Rest = xyz,
        };
    }

    /// <summary>目印 17 の落ちから顎の開きを測り、各パーツの頂点を動かす。</summary>
    public void Fill(Func<int, Vector3> landmark)
    {
        // The landmark callback must return the current frame's position for every index in
        // Landmarks.
        float drop = _jaw.DropCm(landmark(JawLandmark));
        JawDropCm = drop;
        // Arc length over radius gives the angle. With Reach 9.2 cm and a drop of 0.5 cm: 0.0543
        // rad, about 3.1°.
        JawAngleDeg = drop / _jaw.Reach * 180f / MathF.PI;
        foreach (var part in Parts)
        {
            float[] rest = part.Rest, xyz = part.Xyz;
            for (int v = 0; v < part.Anchors.Length; v++)
            {
                Vector3 p;
                switch (part.Anchors[v])
                {
                    case Anchor.Jaw:                                   // 顎に乗る
                        // DropCm is never negative, so the else branch only runs at exactly 0 and
                        // copies the rest position.
                        p = drop > 0 ? _jaw.Rotate(new Vector3(rest[v * 3], rest[v * 3 + 1], rest[v * 3 + 2]), drop)
                                     : new Vector3(rest[v * 3], rest[v * 3 + 1], rest[v * 3 + 2]);
                        break;
                    case Anchor.Landmark:                              // 目印に付ける
                        // Landmark vertices ignore Rest; they take the live landmark each frame.
                        p = landmark(part.AnchorLandmark[v]);
                        if (part.AnchorBack[v] != 0)                   // 後ろへ下がる
                        {
                            float back = part.AnchorBack[v] * MouthWidthCm;
                            // The pushback uses the Back axis fixed at construction, not one taken
                            // from the current frame.
                            p = new Vector3(p.X + Back.X * back, p.Y + Back.Y * back, p.Z + Back.Z * back);
                        }
                        break;
                    default:                                           // 顎が下がっても動かない
                        xyz[v * 3] = rest[v * 3]; xyz[v * 3 + 1] = rest[v * 3 + 1]; xyz[v * 3 + 2] = rest[v * 3 + 2];
                        // Head vertices are written here, and continue skips the shared write
                        // below.
                        continue;
                }
                xyz[v * 3] = p.X; xyz[v * 3 + 1] = p.Y; xyz[v * 3 + 2] = p.Z;
            }
        }
    }

    public enum Anchor : byte { Head, Jaw, Landmark }

    /// <summary>口の中の 1 つのパーツ。Rest は置いた時の位置、Xyz は動かした後の位置。</summary>
    public sealed class Part
    {
        public required string Name { get; init; }
        public required uint[] Indices { get; init; }
        public required float[] Uv { get; init; }
        public required Anchor[] Anchors { get; init; }
        public required int[] AnchorLandmark { get; init; }
        public required float[] AnchorBack { get; init; }
        public required float[] Xyz { get; init; }
        public int VertexCount => Anchors.Length;
        public required float[] Rest { get; init; }
    }

    public readonly struct JawHinge
    {
        public JawHinge(Func<int, Vector3?> restLandmark, Spec s)
        {
            // The mouth frame is built from rest landmarks 13 and 14 (lip seam), 61 and 291
            // (corners).
            Vector3 lip = (Require(13) + Require(14)) * 0.5f;     // 上下の唇の合わせ目
            Vector3 rightV = Require(61) - Require(291);
            float w = ScalarVector3.Length(rightV);
            // Written as !(w > 0.5) so that a NaN width also throws.
            if (!(w > 0.5f)) throw new InvalidDataException($"口幅 {w:F2}cm が小さすぎる");
            rightV = ScalarVector3.Normalize(rightV);
            // World Y with its component along right removed, so up is perpendicular to right.
            Vector3 upV = ScalarVector3.Normalize(Vector3.UnitY - rightV * ScalarVector3.Dot(Vector3.UnitY, rightV));
            Vector3 backV = ScalarVector3.Cross(rightV, upV);
            // Forces back to have a non-negative Z, whichever way right points.
            if (backV.Z < 0) backV = -backV;

            MouthWidthCm = w; Center = lip; Right = rightV; Up = upV; Back = backV;
            // Landmark 17's rest height above the lip centre along up; DropCm measures the drop
            // from this value.
            _rest17 = ScalarVector3.Dot(Require(MouthParts.JawLandmark) - lip, upV);
            _follow = s.JawFollow;
            // With w = 5 the hinge is 9.2 cm behind and 3 cm above the lip centre.
            Hinge = lip + backV * (s.HingeBack * w) + upV * (s.HingeUp * w);
            // Reach counts only the backward offset and is used as the radius that turns a drop in
            // cm into an angle.
            Reach = s.HingeBack * w;
            // _sign must be set before the trial Rotate. That trial turns the lip centre by 0.05
            // cm; if it moves up, the sign flips so that a positive drop always swings jaw points
            // downward.
            _sign = 1;
            var d = Rotate(lip, 0.05f) - lip;
            _sign = ScalarVector3.Dot(d, upV) < 0 ? 1 : -1;

            Vector3 Require(int l) =>
                restLandmark(l) ?? throw new InvalidDataException($"目印 {l} が顔メッシュに無い（歯を付けられない）");
        }

        public Vector3 Center { get; }
        public Vector3 Right { get; }
        public Vector3 Up { get; }
        public Vector3 Back { get; }
        public float MouthWidthCm { get; }

        public Vector3 Hinge { get; }
        public float Reach { get; }
        private readonly float _rest17, _follow, _sign;

        /// <summary>目印 17 が休みの位置から下がった量（上がった分は 0）に追従率を掛けたもの。</summary>
        public float DropCm(Vector3 p17) =>
            MathF.Max(0f, _rest17 - ((p17.X - Center.X) * Up.X + (p17.Y - Center.Y) * Up.Y + (p17.Z - Center.Z) * Up.Z)) * _follow;
        /// <summary>
        /// Rodrigues rotation about the Right axis through Hinge, by the angle _sign × dropCm /
        /// Reach. The terms are p·cos, (k × p)·sin and k(k·p)(1 − cos), with k the Right axis and p
        /// the point relative to Hinge.
        /// </summary>
        public Vector3 Rotate(Vector3 p, float dropCm)
        {
            float th = _sign * dropCm / Reach, c = MathF.Cos(th), s = MathF.Sin(th);
            float kx = Right.X, ky = Right.Y, kz = Right.Z;
            float px = p.X - Hinge.X, py = p.Y - Hinge.Y, pz = p.Z - Hinge.Z;
            float dot = kx * px + ky * py + kz * pz;
            float cx = ky * pz - kz * py, cy = kz * px - kx * pz, cz = kx * py - ky * px;
            return new Vector3(Hinge.X + px * c + cx * s + kx * dot * (1 - c),
                               Hinge.Y + py * c + cy * s + ky * dot * (1 - c),
                               Hinge.Z + pz * c + cz * s + kz * dot * (1 - c));
        }
    }
}
