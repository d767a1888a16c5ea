/*
 * Builds the flared skirt panel of a one-piece dress from the bodice pieces already placed in the
 * build context. Build checks that front and back pieces exist, then Draft sums the hem lengths
 * that MeasureHem finds on each piece and sizes a SkirtSector whose inner arc fits that hem. Draft
 * also works out the seam ratio between bodice hem edges and skirt waist edges and logs a length
 * check. The resulting draft is stored in the context and turned into a piece by
 * SkirtComponent.BuildSectorPiece.
 */
namespace NorroRia.Pattern;

/// <summary>身頃2ピースの下端から、スカートを送り出す成分（dress-skirt）。
/// 前と後の裾の長さを測り、<see cref="SkirtSector"/> の扇を身頃の裾から<b>逆算</b>する。</summary>
internal sealed class DressSkirtComponent : IPatternComponent
{
    public string Id => "dress-skirt";

    /// <summary>裾の点と認める 3D の標高（上限m）。いちばん低い点から 2mm 以内を「裾」とする。</summary>
    private const double HemZToleranceM = 2e-3;

    public PatternBuildResult Build(BasicTorsoFile body, ResolvedParameters parameters, PatternBuildContext context)
    {
        // Split front pieces are rejected before the lookups below, so a front-opening bodice
        // stops here with its own message.
        if (context.TryGet<PatternPiece>("front_left", out _) || context.TryGet<PatternPiece>("front_right", out _))
            throw new InvalidOperationException("ワンピースは前開きに対応していません（v1）。");
        if (!context.TryGet<PatternPiece>("front", out var front) || front == null
            || !context.TryGet<PatternPiece>("back", out var back) || back == null)
            throw new InvalidOperationException("dress-skirt には front-back-panel-3d が先行している必要があります。");

        var draft = Draft(front, back, parameters);
        // The draft is stored in the context before the piece is built, so later steps can read
        // the measured numbers.
        context.Set("dress.skirt.draft", draft);
        var skirt = SkirtComponent.BuildSectorPiece(draft.Sector, draft.SkirtColumns, draft.RadialSegments);
        return new PatternBuildResult(new[] { skirt });
    }

    /// <summary>身頃2ピースの下端から、スカートの扇を<b>測る</b>（描かない）。
    /// 前と後の裾の長さを足し、扇を裾の長さから逆算する。出力を伴わないので数値だけ試験できる。</summary>
    public static DressSkirtDraft Draft(PatternPiece front, PatternPiece back, ResolvedParameters parameters)
    {
        // 前と後ろの両方の裾を測る。
        var fr = MeasureHem(front);   // (周長, 3Dの長さ, 辺の数)
        var bk = MeasureHem(back);
        var hemArc = fr.arc + bk.arc;
        var hemSpace3d = fr.len3d + bk.len3d;
        var bodiceSegments = fr.segments + bk.segments;   // = 前と後ろの身頃の裾の辺数。
        // At least three hem edges and a non-zero pattern length are required; otherwise the
        // sector and the division below would have nothing to fit.
        if (bodiceSegments < 3 || hemArc <= 1e-6)
            throw new InvalidOperationException($"身頃の裾を取れませんでした（前{fr.segments}辺・後{bk.segments}辺）。");

        var sector = SkirtSector.FromWaist(
            waistCircumferenceM: hemArc,
            flareAngleDeg: parameters.GetNumber("skirt.flareAngle"),
            lengthM: parameters.GetNumber("skirt.length") / 100.0);   // cm → m

        var columns = Math.Max(1, (int)Math.Round(parameters.GetNumber("skirt.radialSegments")));
        // The clamp keeps a zero or negative edge setting from dividing by zero in the next line.
        var targetEdge = Math.Max(parameters.GetNumber("skirt.waistTargetEdge") / 100.0, 1e-6);   // cm → m
        // Example: a 0.9 m hem, a 1 cm target edge and 30 bodice edges give 0.9 / 0.01 / 30 = 3
        // skirt edges per bodice edge.
        var cont = hemArc / targetEdge / bodiceSegments;
        // Math.Round rounds halves to even by default, so 2.5 becomes 2; the floor of 1 keeps at
        // least one skirt edge per bodice edge.
        var angular = Math.Max(1, (int)Math.Round(cont));

        var draft = new DressSkirtDraft(
            sector, bodiceSegments, angular, columns,
            Math.Max(0, (int)Math.Round(parameters.GetNumber("skirt.pleatCount"))),
            hemArc, hemSpace3d);
        var line = WaistSeamCheck(draft, fr, bk)
                   + $"／縫い目 1:{angular}（丸める前{cont:F2}）";
        Console.WriteLine("  " + line);
        return draft;
    }

    private static string WaistSeamCheck(DressSkirtDraft draft,
        (double arc, double len3d, int segments) front,
        (double arc, double len3d, int segments) back)
    {
        // The difference reported below is the sector's inner arc minus the measured bodice hem,
        // in cm; a value near zero means the seam lengths match.
        var a = draft.Sector.WaistArcM;
        return $"[WaistSeamCheck] 身頃の裾（型紙） 前{front.arc*100:F2}+後{back.arc*100:F2}={draft.BodiceHemPatternM*100:F2}cm 対 扇の内周 {a*100:F2}cm" +
               $"（差 {(a-draft.BodiceHemPatternM)*100:F2}cm）" +
               $"／同じ線の3D長 {draft.BodiceHemSpaceM*100:F2}cm" +
               $"（型紙比 {draft.BodiceHemSpaceM/draft.BodiceHemPatternM*100:F1}%）" +
               $"／区間 前{front.segments}+後{back.segments}={draft.AngularSegments}（平均辺長 {draft.BodiceHemSpaceM/draft.AngularSegments*1000:F1}mm）" +
               $"／扇 {draft.Sector.AngleDeg:F0}度 内半径{draft.Sector.RInner*100:F2}cm 丈{draft.Sector.LengthM*100:F1}cm" +
               $" 裾周長{draft.Sector.HemArcM*100:F1}cm 列{draft.SkirtColumns}（ウエスト辺長{draft.Sector.WaistArcM/draft.SkirtColumns*1000:F1}mm" +
               $" 裾辺長{draft.Sector.HemArcM/draft.SkirtColumns*100:F2}cm）";
    }

    /// <summary>型紙上の裾を取り出す。境界辺（1回しか現れない辺）のうち、両端が下端の点であるものを
    /// 集め、型紙上の長さと対応する3Dの長さ（m）、辺の数を返す。</summary>
    private static (double arc, double len3d, int segments) MeasureHem(PatternPiece piece)
    {
        // U indexes the same vertices as Vertices, so the arrays must be the same length and not
        // empty.
        if (piece.Vertices.Length != piece.U.Length || piece.Vertices.Length == 0)
            throw new InvalidOperationException(piece.Id + ": 型紙に3D頂点がありません。");
        var minZ = piece.Vertices.Min(v => v.Z);
        var edgeCount = new Dictionary<(int, int), int>();
        foreach (var tri in piece.Triangles)
            for (int k = 0; k < 3; k++)
            {
                int x = tri[k], y = tri[(k + 1) % 3];
                // Ordering the pair makes edges (3,7) and (7,3) count as the same edge.
                var key = x < y ? (x, y) : (y, x);
                edgeCount[key] = edgeCount.TryGetValue(key, out var c) ? c + 1 : 1;
            }
        double arc = 0, len3 = 0;
        int segments = 0;
        foreach (var ((a, b), c) in edgeCount)
        {
            if (c != 1) continue;   // 境界辺は1回しか現れない
            var pa = piece.Vertices[a]; var pb = piece.Vertices[b];
            // Both ends must lie within 2 mm of the lowest point, so a side edge that only touches
            // the hem at one end is left out.
            if (pa.Z - minZ > HemZToleranceM || pb.Z - minZ > HemZToleranceM) continue;
            double du = piece.U[a] - piece.U[b], dv = piece.V[a] - piece.V[b];
            // The pattern length comes from the UV positions, and the 3D length comes from the
            // same edge's vertex positions.
            arc += Math.Sqrt(du * du + dv * dv);
            double dx = pa.X - pb.X, dy = pa.Y - pb.Y, dz = pa.Z - pb.Z;
            len3 += Math.Sqrt(dx * dx + dy * dy + dz * dz);
            segments++;
        }
        return (arc, len3, segments);
    }
}
