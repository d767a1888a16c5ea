/*
 * Builds a flared skirt draft from a scanned torso. It takes the cross-section nearest the waist
 * landmark, samples its radius around a ring, smooths that ring and pushes it outward so it clears
 * the body, and sizes a flat fan from the ring's perimeter. The resulting draft holds the fan, the
 * ring, the ordered body sections and a pleat count. BuildRestShape turns a draft into a loose
 * mesh, and BuildForDrape chains FromBody and BuildRestShape to wrap the result as a single-panel
 * welded garment.
 */
namespace NorroRia.Pattern;

/// <summary>裾広がりスカートの展開原図。</summary>
public static class SkirtDrafting
{
    /// <summary>
    /// 基準トルソからスカート原図を作る。ウエストはトルソの水平断面から求める。
    /// </summary>
    public static SkirtDraft FromBody(BasicTorsoFile body, ResolvedParameters parameters)
    {
        if (!body.Landmarks.TryGetValue("waist", out var waist))
            throw new InvalidOperationException("基準トルソに waist ランドマークがありません。");

        // Lengths in the parameters are in centimetres and are converted to metres by dividing by
        // 100. Segment counts are rounded, and radial segments are at least 1.
        double flareDeg = parameters.GetNumber("skirt.flareAngle");
        double lengthM = parameters.GetNumber("skirt.length") / 100.0;
        double waistEaseM = parameters.GetNumber("skirt.waistEase") / 100.0;
        double targetEdgeM = parameters.GetNumber("skirt.waistTargetEdge") / 100.0;
        int radialSegments = Math.Max(1, (int)Math.Round(parameters.GetNumber("skirt.radialSegments")));

        // Picks the cross-section whose T is closest to the waist landmark's T. First() throws if
        // the torso has no cross-sections.
        var section = body.CrossSections.OrderBy(section => Math.Abs(section.T - waist.T)).First();
        var loop = section.LoopPtsCm.Select(point => (point[0] / 100.0, point[1] / 100.0)).ToArray();
        var profile = BodyRadiusProfile.FromLoop(loop);
        double waistCircumferenceM = waist.CircumferenceCm / 100.0;
        // The ring needs roughly one edge per target edge length, with at least 24 edges. For
        // example, a 0.7 m waist with a 2 cm target gives 35 edges. The 1e-6 floor keeps a zero
        // target from dividing by zero.
        int angularSegments = Math.Max(24, (int)Math.Round(waistCircumferenceM / Math.Max(targetEdgeM, 1e-6)));
        int smoothingWindow = Math.Max(0, (int)Math.Round(parameters.GetNumber("skirt.waistSmoothing")));

        // ウエストを一度滑らかな閉曲線にしてから外へ広げる。
        // 広げる量は最も食い込む角度でも体の外に出る大きさにするため、体と重ならない。
        var rawBodyRadii = new double[angularSegments];
        // Samples the body radius at evenly spaced azimuths from -π up to, but not including, π,
        // so the closed ring repeats no point.
        for (int j = 0; j < angularSegments; j++)
            rawBodyRadii[j] = profile.RadiusAt(SkirtSector.Azimuth(j / (double)angularSegments));
        var smoothedRadii = SmoothClosed(rawBodyRadii, smoothingWindow);
        // maxExpansion is the largest amount by which the raw radius exceeds the smoothed one, and
        // it is never negative. Adding it to every smoothed radius puts each sampled ring point on
        // or outside the raw body. For example, if the raw radius is 0.12 and the smoothed radius
        // is 0.11, the expansion is at least 0.01.
        double maxExpansion = 0.0;
        for (int j = 0; j < angularSegments; j++)
            maxExpansion = Math.Max(maxExpansion, rawBodyRadii[j] - smoothedRadii[j]);
        var waistRing = new (double X, double Y)[angularSegments];
        for (int j = 0; j < angularSegments; j++)
        {
            double az = SkirtSector.Azimuth(j / (double)angularSegments);
            double r = smoothedRadii[j] + maxExpansion + waistEaseM;
            // Azimuth 0 points along +Y, because X uses sin and Y uses cos around the profile
            // centre.
            waistRing[j] = (profile.CenterXM + r * Math.Sin(az), profile.CenterYM + r * Math.Cos(az));
        }

        // The fan is sized from the expanded ring, not the measured waist, so its waist arc equals
        // the length of the ring it will be sewn to.
        double expandedCircumference = BodyRadiusProfile.PerimeterM(waistRing);
        var sector = SkirtSector.FromWaist(expandedCircumference, flareDeg, lengthM);

        // Cross-sections with fewer than 3 points are dropped. The rest are sorted by height in
        // metres, as computed with the warp anchors.
        var sections = body.CrossSections
            .Select(section => (z: section.ZMeters(body.WarpAnchors), loop: section.LoopPtsCm.Select(p => (p[0] / 100.0, p[1] / 100.0)).ToArray()))
            .Where(section => section.loop.Length >= 3)
            .OrderBy(section => section.z)
            .ToArray();

        return new SkirtDraft(
            sector,
            radialSegments,
            section.ZMeters(body.WarpAnchors),
            waistRing,
            profile.CenterXM,
            profile.CenterYM,
            waistEaseM,
            waistCircumferenceM,
            BodyRadiusProfile.PerimeterM(loop),
            sections,
            Math.Max(0, (int)Math.Round(parameters.GetNumber("skirt.pleatCount"))));
    }

    /// <summary>
    /// Moving average over a closed loop, with 2·window+1 values per sample and indices wrapping
    /// across the ends. With window 2, sample 0 averages indices 18, 19, 0, 1 and 2 of a 20-value
    /// ring. A window of 0, or fewer than 3 values, returns the input array itself.
    /// </summary>
    private static double[] SmoothClosed(double[] values, int window)
    {
        if (window <= 0 || values.Length < 3) return values;
        var result = new double[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            double sum = 0.0;
            for (int k = -window; k <= window; k++)
                sum += values[((i + k) % values.Length + values.Length) % values.Length];
            result[i] = sum / (2 * window + 1);
        }
        return result;
    }

    /// <summary>完全にゆるい初期形状。実際の服は初期配置へ落として作る。</summary>
    public static SkirtRestShape BuildRestShape(SkirtDraft draft) => SkirtBuilder.Build(
        draft.Sector,
        draft.WaistRingM,
        draft.RadialSegments,
        draft.WaistZM,
        draft.CenterXM,
        draft.CenterYM,
        draft.BodySections,
        draft.WaistEaseM,
        draft.PleatCount,
        65.0);

    /// <summary>
    /// Labels every triangle as Skirt. It passes an empty chord list and empty per-panel maps, and
    /// gives the waist ring indices and the ring axis from the rest shape.
    /// </summary>
    public static WeldedGarment BuildForDrape(BasicTorsoFile body, ResolvedParameters parameters)
    {
        var rest = BuildRestShape(FromBody(body, parameters));
        var panels = new PanelId[rest.Triangles.Length];
        Array.Fill(panels, PanelId.Skirt);
        return new WeldedGarment(
            rest.Vertices,
            rest.Triangles,
            rest.WaistRingIndices,
            Array.Empty<(Vec3 A, Vec3 B, double DesiredChord)>(),
            panels,
            new Dictionary<PanelId, Dictionary<int, (double, double)>>(),
            new Dictionary<PanelId, Dictionary<int, (double, double)>>(),
            new[] { rest.Panel })
        {
            StartVertices = rest.StartVertices,
            RingAxisM = (rest.CenterXM, rest.CenterYM),
        };
    }
}
