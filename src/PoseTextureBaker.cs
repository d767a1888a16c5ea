/*
 * Bakes the five required pose captures in one directory into a square texture atlas and a JSON
 * report. TryBakeAsync loads every pose or none, and derives per-channel gains from mean landmark
 * colours so that each view matches the front one. It then walks the mesh triangles: each triangle
 * is placed in UV space by the front capture's per-landmark u/v values, scored in every view, and
 * up to three near-best views are rasterized into shared weighted accumulators. The accumulators
 * are averaged into RGBA bytes, and holes inside a face mask built from FaceMeshUvTable are filled
 * from covered neighbours. The atlas then goes to SaveRgbaAsPngAsync before the report of gains
 * and per-triangle choices is written beside it.
 */
namespace NorroRia;

using System.Numerics;
using System.Text.Json;

internal static class PoseTextureBaker
{
    /// <summary>
    /// The array order fixes the order of loaded samples, so Front, listed first, always ends up at
    /// index 0 of the sample list. The same names form the file stems &lt;pose&gt;.json and
    /// &lt;pose&gt;.png.
    /// </summary>
    private static readonly string[] s_requiredPoseNames =
    [
        "Front","Left45","Right45","Up20","Down20"
    ];
    private const string FrontPoseName = "Front";

    /// <summary>
    /// Returns a failed BakeResult with a message for bad input, incomplete pose data or any
    /// exception other than cancellation. Cancellation is checked per pose and per triangle and
    /// propagates as OperationCanceledException. textureSize sets the side of the square atlas, and
    /// featherPixels sets the width of the blend ramp at triangle edges.
    /// </summary>
    public static async Task<BakeResult> TryBakeAsync(
        string poseCaptureDirectory,
        int textureSize = 1024,
        int featherPixels = 3,
        CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(poseCaptureDirectory))
        {
            return new BakeResult(false, "pose-captures ディレクトリが存在しません。", null, null);
        }

        // Sizes below 256 are refused. Memory grows with the square of the size, since five double
        // accumulators and a bool mask are allocated per texel.
        if (textureSize < 256)
        {
            return new BakeResult(false, "textureSize は 256 以上を指定してください。", null, null);
        }

        try
        {
            var samples = await LoadPoseSamplesAsync(poseCaptureDirectory, cancellationToken);
            // Loading is all or nothing, so an empty list means at least one pose lacked a file, a
            // landmarks array or decoded pixels.
            if (samples.Count == 0)
            {
                return new BakeResult(false, "必要な5方向データが不足しています。", null, null);
            }

            var correctedSamples = ApplyColorCorrection(samples);
            // The index list is flat: triangle t uses entries 3t, 3t+1 and 3t+2.
            var triangleIndices = FaceMeshTopology.TriangleIndices;
            var triangleCount = FaceMeshTopology.TriangleCount;

            // The mask marks texels inside any mesh triangle and is used only later, for hole
            // filling.
            var faceUvMask = BuildFaceUvMask(textureSize);
            // Five parallel accumulators are indexed y*textureSize+x. Each contributing view adds
            // colour times weight and the weight itself, so ComposeAtlas can divide later.
            var accumR = new double[textureSize * textureSize];
            var accumG = new double[textureSize * textureSize];
            var accumB = new double[textureSize * textureSize];
            var accumA = new double[textureSize * textureSize];
            var accumW = new double[textureSize * textureSize];
            // Triangles that are skipped keep the Empty marker (index -1) and are left out of the
            // JSON report.
            var triangleAssignments = new TriangleAssignment[triangleCount];
            for (var i = 0; i < triangleAssignments.Length; i++)
            {
                triangleAssignments[i] = TriangleAssignment.Empty;
            }

            for (var triIndex = 0; triIndex < triangleCount; triIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var i0 = triangleIndices[triIndex * 3];
                var i1 = triangleIndices[triIndex * 3 + 1];
                var i2 = triangleIndices[triIndex * 3 + 2];

                // The UV layout comes from correctedSamples[0], which is Front by load order. A
                // triangle is skipped when any of its landmarks lacks a u/v pair in that capture.
                if (!TryGetUv(correctedSamples[0].Landmarks, i0, out var uv0) ||
                    !TryGetUv(correctedSamples[0].Landmarks, i1, out var uv1) ||
                    !TryGetUv(correctedSamples[0].Landmarks, i2, out var uv2))
                {
                    continue;
                }

                var candidates = new List<TriangleCandidate>(correctedSamples.Count);
                foreach (var sample in correctedSamples)
                {
                    // Views where the triangle is off-image, near-degenerate or missing a landmark
                    // give no candidate.
                    if (!TryComputeTriangleScore(sample, i0, i1, i2, out var score, out var source))
                    {
                        continue;
                    }

                    candidates.Add(new TriangleCandidate(sample, source, score));
                }

                if (candidates.Count == 0)
                {
                    continue;
                }

                // Only views scoring within 0.18 of the best are blended, at most three. Example:
                // scores 1.20, 1.05 and 1.00 give a threshold of 1.02, so only the first two are
                // kept.
                var ordered = candidates.OrderByDescending(x => x.Score).ToList();
                var best = ordered[0];
                var threshold = best.Score - 0.18;
                var selected = ordered.Where(x => x.Score >= threshold).Take(3).ToList();
                var weightSum = 0.0;
                foreach (var candidate in selected)
                {
                    // Each weight is exp(6·(score−best)), so the best view always contributes
                    // exp(0)=1.
                    weightSum += Math.Exp((candidate.Score - best.Score) * 6.0);
                }

                if (weightSum <= 1e-10)
                {
                    continue;
                }

                foreach (var candidate in selected)
                {
                    // Continuing the example: 1.05 gives exp(−0.9)≈0.407 and a sum of ≈1.407, so
                    // the normalized weights are ≈0.711 and ≈0.289.
                    var baseWeight = Math.Exp((candidate.Score - best.Score) * 6.0) / weightSum;
                    // Maps the score into [0.1, 1] via (score+1)/2.5 and scales the blend weight
                    // by it. For the best view above, (1.20+1)/2.5=0.88, giving confidence
                    // ≈0.88·0.711≈0.626. Because ComposeAtlas divides by the summed weight, only
                    // ratios between contributions to the same texel affect the result.
                    var confidence = Math.Clamp((candidate.Score + 1.0) / 2.5, 0.1, 1.0) * baseWeight;
                    RasterizeTriangle(
                        candidate.Sample,
                        candidate.Source,
                        uv0, uv1, uv2,
                        textureSize,
                        featherPixels,
                        confidence,
                        accumR, accumG, accumB, accumA, accumW);
                }

                // Only the best view is recorded, though up to three were blended.
                triangleAssignments[triIndex] = new TriangleAssignment(triIndex, best.Sample.PoseName, best.Score);
            }

            // The output of ComposeAtlas feeds InpaintUncoveredInsideFace, which treats any
            // non-zero alpha as covered.
            var atlasRgba = ComposeAtlas(accumR, accumG, accumB, accumA, accumW);
            InpaintUncoveredInsideFace(atlasRgba, faceUvMask, textureSize, iterations: 64);
            var atlasPath = Path.Combine(poseCaptureDirectory, "face_texture_atlas.png");
            var atlasJsonPath = Path.Combine(poseCaptureDirectory, "face_texture_atlas.json");
            await SaveRgbaAsPngAsync(atlasRgba, textureSize, textureSize, atlasPath);

            // generatedAt uses local time with its offset. The report lists gains and mean colours
            // per pose, and the best pose per baked triangle with its score rounded to six
            // decimals.
            var meta = new
            {
                generatedAt = DateTimeOffset.Now,
                textureSize,
                featherPixels,
                requiredPoses = s_requiredPoseNames,
                colorCorrection = correctedSamples.Select(s => new
                {
                    pose = s.PoseName,
                    s.GainR,
                    s.GainG,
                    s.GainB,
                    meanRgb = new
                    {
                        s.MeanR,
                        s.MeanG,
                        s.MeanB
                    }
                }),
                triangleAssignments = triangleAssignments
                    .Where(x => x.TriangleIndex >= 0)
                    .Select(x => new
                    {
                        triangleIndex = x.TriangleIndex,
                        selectedPose = x.PoseName,
                        score = Math.Round(x.Score, 6)
                    })
            };

            var json = JsonSerializer.Serialize(meta, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            await File.WriteAllTextAsync(atlasJsonPath, json, cancellationToken);

            return new BakeResult(true, "ok", atlasPath, atlasJsonPath);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a failed result, so callers see it
            // as an exception.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, including IO and JSON parse errors, is reported through Message
            // with both paths null.
            return new BakeResult(false, ex.Message, null, null);
        }
    }

    /// <summary>
    /// Reads &lt;pose&gt;.json and &lt;pose&gt;.png for each required pose in array order. Returns
    /// all five samples, or an empty list as soon as any pose is incomplete. Gains start at 1 and
    /// are set later by ApplyColorCorrection.
    /// </summary>
    private static async Task<List<PoseSample>> LoadPoseSamplesAsync(string poseCaptureDirectory, CancellationToken cancellationToken)
    {
        var samples = new List<PoseSample>();
        foreach (var pose in s_requiredPoseNames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var jsonPath = Path.Combine(poseCaptureDirectory, pose + ".json");
            var imagePath = Path.Combine(poseCaptureDirectory, pose + ".png");
            if (!File.Exists(jsonPath) || !File.Exists(imagePath))
            {
                return new List<PoseSample>();
            }

            await using var stream = File.OpenRead(jsonPath);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            var root = document.RootElement;
            // Landmark x and z are divided by these scales at load, so later pixel mapping and
            // triangle normals see the scaled values. y is kept as read.
            var (xAspectScale, zAspectScale) = ReadNormalizationScales(root);
            if (!root.TryGetProperty("landmarks", out var landmarksElement) || landmarksElement.ValueKind != JsonValueKind.Array)
            {
                return new List<PoseSample>();
            }

            // Slots are indexed by landmark index, 0 to 467. Entries with a non-number index, an
            // index outside that range or a missing x, y or z are skipped and leave the slot
            // default. A duplicate index overwrites the earlier one. An x, y or z that is present
            // but not a number makes GetSingle throw, which TryBakeAsync turns into a failed
            // result.
            var landmarks = new LandmarkData[468];
            foreach (var entry in landmarksElement.EnumerateArray())
            {
                if (!entry.TryGetProperty("index", out var indexElement) || indexElement.ValueKind != JsonValueKind.Number)
                {
                    continue;
                }

                var index = indexElement.GetInt32();
                if ((uint)index >= (uint)landmarks.Length)
                {
                    continue;
                }

                if (!entry.TryGetProperty("x", out var xe) ||
                    !entry.TryGetProperty("y", out var ye) ||
                    !entry.TryGetProperty("z", out var ze))
                {
                    continue;
                }

                // u and v are kept only as a pair. A lone u or v counts as no UV, and both are
                // then stored as 0.
                var hasUv = entry.TryGetProperty("u", out var ue) && ue.ValueKind == JsonValueKind.Number;
                var hasVv = entry.TryGetProperty("v", out var ve) && ve.ValueKind == JsonValueKind.Number;
                var hasCanonicalUv = hasUv && hasVv;
                landmarks[index] = new LandmarkData(
                    index,
                    xe.GetSingle() / xAspectScale,
                    ye.GetSingle(),
                    ze.GetSingle() / zAspectScale,
                    hasCanonicalUv ? ue.GetSingle() : 0f,
                    hasCanonicalUv ? ve.GetSingle() : 0f,
                    hasCanonicalUv);
            }

            // Missing or non-numeric angles default to 0. For Front this matches the expected pose
            // and adds no penalty.
            var yaw = root.TryGetProperty("estimatedYawDegrees", out var yawElement) && yawElement.ValueKind == JsonValueKind.Number
                ? yawElement.GetSingle() : 0f;
            var pitch = root.TryGetProperty("estimatedPitchDegrees", out var pitchElement) && pitchElement.ValueKind == JsonValueKind.Number
                ? pitchElement.GetSingle() : 0f;

            var decoded = await DecodePngToRgbaAsync(imagePath);
            // An empty or zero-size decode makes the whole load fail.
            if (decoded.Rgba.Length == 0 || decoded.Width <= 0 || decoded.Height <= 0)
            {
                return new List<PoseSample>();
            }

            // The mean colour over landmark positions is the reference for colour matching between
            // views.
            var (meanR, meanG, meanB) = ComputeMeanLandmarkColor(decoded.Rgba, decoded.Width, decoded.Height, landmarks);

            samples.Add(new PoseSample(
                pose, jsonPath, imagePath,
                decoded.Rgba, decoded.Width, decoded.Height,
                landmarks, yaw, pitch,
                meanR, meanG, meanB,
                GainR: 1f, GainG: 1f, GainB: 1f));
        }

        return samples;
    }

    /// <summary>
    /// Reads the optional normalization.xAspectScale and zAspectScale, defaulting each to 1.
    /// </summary>
    private static (float XAspectScale, float ZAspectScale) ReadNormalizationScales(JsonElement root)
    {
        var xAspectScale = 1f;
        var zAspectScale = 1f;
        if (root.TryGetProperty("normalization", out var normalization) &&
            normalization.ValueKind == JsonValueKind.Object)
        {
            if (normalization.TryGetProperty("xAspectScale", out var x) && x.ValueKind == JsonValueKind.Number)
            {
                xAspectScale = x.GetSingle();
            }

            if (normalization.TryGetProperty("zAspectScale", out var z) && z.ValueKind == JsonValueKind.Number)
            {
                zAspectScale = z.GetSingle();
            }
        }

        // Values within 1e-5 of zero are replaced by 1 so the later division stays finite.
        // Negative values are kept and flip the axis.
        xAspectScale = MathF.Abs(xAspectScale) < 0.00001f ? 1f : xAspectScale;
        zAspectScale = MathF.Abs(zAspectScale) < 0.00001f ? 1f : zAspectScale;
        return (xAspectScale, zAspectScale);
    }

    /// <summary>
    /// The gain per channel is the front mean over this view's mean, clamped to [0.72, 1.38].
    /// Example: a front red mean of 150 and a view red mean of 100 give 1.5, clamped to 1.38; a
    /// view mean of 200 gives 0.75. Front's own gains come out as 1.
    /// </summary>
    private static List<PoseSample> ApplyColorCorrection(List<PoseSample> input)
    {
        // Falls back to the first sample if no pose is named Front, so input must be non-empty.
        var front = input.FirstOrDefault(x => string.Equals(x.PoseName, FrontPoseName, StringComparison.Ordinal))
                    ?? input[0];
        // The floors of 1 keep the ratio finite for near-black means.
        var refR = Math.Max(front.MeanR, 1.0);
        var refG = Math.Max(front.MeanG, 1.0);
        var refB = Math.Max(front.MeanB, 1.0);

        var output = new List<PoseSample>(input.Count);
        foreach (var sample in input)
        {
            var gainR = (float)Math.Clamp(refR / Math.Max(sample.MeanR, 1.0), 0.72, 1.38);
            var gainG = (float)Math.Clamp(refG / Math.Max(sample.MeanG, 1.0), 0.72, 1.38);
            var gainB = (float)Math.Clamp(refB / Math.Max(sample.MeanB, 1.0), 0.72, 1.38);
            // The with expression creates a shallow copy of the record with new gains. The pixel
            // and landmark arrays are shared by reference.
            output.Add(sample with { GainR = gainR, GainG = gainG, GainB = gainB });
        }

        return output;
    }

    /// <summary>
    /// Averages the nearest-pixel colour at every landmark slot that passes the Index check and
    /// lands inside the image. Landmark X and Y are treated as normalized 0..1 image coordinates.
    /// If no landmark qualifies, it returns mid grey for each channel.
    /// </summary>
    private static (double R, double G, double B) ComputeMeanLandmarkColor(
        byte[] rgba,
        int width,
        int height,
        IReadOnlyList<LandmarkData> landmarks)
    {
        var sumR = 0.0;
        var sumG = 0.0;
        var sumB = 0.0;
        var count = 0;
        for (var i = 0; i < landmarks.Count; i += 1)
        {
            var lm = landmarks[i];
            // Unfilled slots hold the default value, whose Index is 0, so this check skips them
            // for every index except 0.
            if (lm.Index != i)
            {
                continue;
            }

            if (!TrySampleNearest(rgba, width, height, lm.X, lm.Y, out var r, out var g, out var b, out _))
            {
                continue;
            }

            sumR += r;
            sumG += g;
            sumB += b;
            count += 1;
        }

        if (count <= 0)
        {
            return (128.0, 128.0, 128.0);
        }

        return (sumR / count, sumG / count, sumB / count);
    }

    /// <summary>
    /// Scores one view of one triangle, where higher is better. Score = 1.7·area fraction +
    /// 0.85·|normal Z| + 0.35·centre score − 0.12·yaw penalty − 0.10·pitch penalty. Returns false
    /// when a landmark is missing or outside the 4-pixel margin, the projected area is under 0.05
    /// square pixels, or the 3D normal is degenerate.
    /// </summary>
    private static bool TryComputeTriangleScore(
        PoseSample sample,
        int i0,
        int i1,
        int i2,
        out double score,
        out SourceTriangle source)
    {
        score = 0.0;
        source = default;

        if (!TryBuildSourceTriangle(sample, i0, i1, i2, out source))
        {
            return false;
        }

        // Half the absolute cross product is the triangle's area in image pixels.
        var area = Math.Abs(Cross(source.X1 - source.X0, source.Y1 - source.Y0, source.X2 - source.X0, source.Y2 - source.Y0)) * 0.5;
        if (area < 0.05)
        {
            return false;
        }

        var p0 = new Vector3(source.P0X, source.P0Y, source.P0Z);
        var p1 = new Vector3(source.P1X, source.P1Y, source.P1Z);
        var p2 = new Vector3(source.P2X, source.P2Y, source.P2Z);
        // The normal is built from the normalized landmark coordinates, not pixels. |Z| near 1
        // means the triangle faces the camera; near 0 means it is seen edge-on. The sign is
        // dropped, so winding does not matter.
        var normal = Vector3.Cross(p1 - p0, p2 - p0);
        var normalLength = normal.Length();
        if (normalLength <= 1e-6f)
        {
            return false;
        }
        normal /= normalLength;
        var frontalFacing = Math.Abs(normal.Z);

        var centerX = (source.X0 + source.X1 + source.X2) / 3.0;
        var centerY = (source.Y0 + source.Y1 + source.Y2) / 3.0;
        var edgeMargin = Math.Min(Math.Min(centerX, sample.Width - 1 - centerX), Math.Min(centerY, sample.Height - 1 - centerY));
        // The centre score is the distance from the centroid to the nearest image border over half
        // the shorter side. Example: a 640×480 image with centroid (320, 240) gives a margin of
        // 239 and a centre score of ≈0.996.
        var centerScore = Math.Clamp(edgeMargin / (Math.Min(sample.Width, sample.Height) * 0.5), 0.0, 1.0);

        var (expectedYaw, expectedPitch) = GetExpectedPoseAngles(sample.PoseName);
        // Penalises a capture whose estimated angle strays from its pose name. Example: Left45
        // estimated at −30° gives 15/80≈0.19, which times 0.12 takes ≈0.023 off the score.
        var yawPenalty = Math.Abs(sample.YawDegrees - expectedYaw) / 80.0;
        var pitchPenalty = Math.Abs(sample.PitchDegrees - expectedPitch) / 50.0;

        // Area is expressed as a fraction of the whole image, clamped to [0, 1].
        var normalizedArea = Math.Clamp(area / (sample.Width * sample.Height), 0.0, 1.0);
        score = normalizedArea * 1.7
                + frontalFacing * 0.85
                + centerScore * 0.35
                - yawPenalty * 0.12
                - pitchPenalty * 0.10;
        return true;
    }

    /// <summary>
    /// Unknown names get (0, 0), the same as Front.
    /// </summary>
    private static (float ExpectedYaw, float ExpectedPitch) GetExpectedPoseAngles(string poseName)
    {
        return poseName switch
        {
            FrontPoseName => (0f, 0f),
            "Left45" => (-45f, 0f),
            "Right45" => (45f, 0f),
            "Up20" => (0f, -20f),
            "Down20" => (0f, 20f),
            _ => (0f, 0f)
        };
    }

    /// <summary>
    /// Maps the three landmarks to pixel coordinates by scaling normalized X and Y with width−1 and
    /// height−1. It keeps the normalized 3D values for the facing normal.
    /// </summary>
    private static bool TryBuildSourceTriangle(
        PoseSample sample,
        int i0,
        int i1,
        int i2,
        out SourceTriangle triangle)
    {
        triangle = default;
        if (!TryGetLandmark(sample.Landmarks, i0, out var p0) ||
            !TryGetLandmark(sample.Landmarks, i1, out var p1) ||
            !TryGetLandmark(sample.Landmarks, i2, out var p2))
        {
            return false;
        }

        var x0 = p0.X * (sample.Width - 1);
        var y0 = p0.Y * (sample.Height - 1);
        var x1 = p1.X * (sample.Width - 1);
        var y1 = p1.Y * (sample.Height - 1);
        var x2 = p2.X * (sample.Width - 1);
        var y2 = p2.Y * (sample.Height - 1);

        if (!IsInsideImage(x0, y0, sample.Width, sample.Height) ||
            !IsInsideImage(x1, y1, sample.Width, sample.Height) ||
            !IsInsideImage(x2, y2, sample.Width, sample.Height))
        {
            return false;
        }

        triangle = new SourceTriangle(x0, y0, p0.X, p0.Y, p0.Z, x1, y1, p1.X, p1.Y, p1.Z, x2, y2, p2.X, p2.Y, p2.Z);
        return true;
    }

    /// <summary>
    /// Points must lie at least 4 pixels inside every border. Since interpolated points stay inside
    /// the triangle, later bilinear reads for them also stay inside the image.
    /// </summary>
    private static bool IsInsideImage(float x, float y, int width, int height)
    {
        return x >= 4f && y >= 4f && x < width - 4f && y < height - 4f;
    }

    /// <summary>
    /// Rejects indices outside the list, and slots whose stored Index differs from the requested
    /// one.
    /// </summary>
    private static bool TryGetLandmark(IReadOnlyList<LandmarkData> landmarks, int index, out LandmarkData landmark)
    {
        if ((uint)index >= (uint)landmarks.Count)
        {
            landmark = default;
            return false;
        }

        landmark = landmarks[index];
        return landmark.Index == index;
    }

    /// <summary>
    /// Called on the front capture's landmarks. The V flip keeps these coordinates aligned with
    /// BuildFaceUvMask, which flips its table values the same way.
    /// </summary>
    private static bool TryGetUv(IReadOnlyList<LandmarkData> landmarks, int index, out UvPoint uv)
    {
        if (!TryGetLandmark(landmarks, index, out var lm) || !lm.HasUv)
        {
            uv = default;
            return false;
        }

        // MediaPipe canonical UV: V = 0 at top. OpenGL UV: V = 0 at bottom. Flip V.
        uv = new UvPoint(lm.U * 1f, 1f - lm.V);
        return true;
    }

    /// <summary>
    /// Scans the triangle's texel bounding box in the atlas and maps each texel centre inside the
    /// triangle back to the source image by barycentric interpolation. It samples there bilinearly,
    /// applies the view's gains, and adds the result into the accumulators with a feathered weight
    /// times confidence.
    /// </summary>
    private static void RasterizeTriangle(
        PoseSample sample,
        SourceTriangle source,
        UvPoint uv0,
        UvPoint uv1,
        UvPoint uv2,
        int textureSize,
        int featherPixels,
        double confidence,
        double[] accumR,
        double[] accumG,
        double[] accumB,
        double[] accumA,
        double[] accumW)
    {
        // UV 0..1 spans texel 0 to textureSize−1.
        var u0 = uv0.U * (textureSize - 1.0);
        var v0 = uv0.V * (textureSize - 1.0);
        var u1 = uv1.U * (textureSize - 1.0);
        var v1 = uv1.V * (textureSize - 1.0);
        var u2 = uv2.U * (textureSize - 1.0);
        var v2 = uv2.V * (textureSize - 1.0);

        // The bounding box is clamped to the atlas, so parts of a triangle with UVs outside 0..1
        // are cut off.
        var minX = Math.Max(0, (int)Math.Floor(Math.Min(u0, Math.Min(u1, u2))));
        var maxX = Math.Min(textureSize - 1, (int)Math.Ceiling(Math.Max(u0, Math.Max(u1, u2))));
        var minY = Math.Max(0, (int)Math.Floor(Math.Min(v0, Math.Min(v1, v2))));
        var maxY = Math.Min(textureSize - 1, (int)Math.Ceiling(Math.Max(v0, Math.Max(v1, v2))));

        // This is twice the signed UV area; near zero means a degenerate triangle, which is
        // skipped. Its sign follows the winding and cancels in the divisions below.
        var denom = Cross(u1 - u0, v1 - v0, u2 - u0, v2 - v0);
        if (Math.Abs(denom) < 1e-8)
        {
            return;
        }

        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var px = x + 0.5;
                var py = y + 0.5;
                // a, b and c are the barycentric weights of vertices 0, 1 and 2 for the texel
                // centre, and they sum to 1.
                var a = Cross(u1 - px, v1 - py, u2 - px, v2 - py) / denom;
                var b = Cross(u2 - px, v2 - py, u0 - px, v0 - py) / denom;
                var c = 1.0 - a - b;
                // The small negative tolerance keeps texels lying exactly on a shared edge, so
                // neighbouring triangles leave no cracks.
                var epsilon = -1e-5;
                if (a < epsilon || b < epsilon || c < epsilon)
                {
                    continue;
                }

                // The same weights place the texel in the source image, giving an affine map per
                // triangle.
                var srcX = a * source.X0 + b * source.X1 + c * source.X2;
                var srcY = a * source.Y0 + b * source.Y1 + c * source.Y2;
                if (!TrySampleBilinear(
                        sample.Rgba8888,
                        sample.Width,
                        sample.Height,
                        srcX,
                        srcY,
                        out var sr,
                        out var sg,
                        out var sb,
                        out var sa))
                {
                    continue;
                }

                // Gains can push channels past 255, and ClampByte caps them. Alpha is not
                // corrected.
                sr = ClampByte(sr * sample.GainR);
                sg = ClampByte(sg * sample.GainG);
                sb = ClampByte(sb * sample.GainB);

                var edgeDistance = MinDistanceToEdges(px, py, u0, v0, u1, v1, u2, v2);
                // The weight ramps from the edges inward over featherPixels, is smoothed, and is
                // floored at 0.02 so edge texels still count. Example: featherPixels 3 and a texel
                // 1.5 from the nearest edge give 0.5, smoothstep 0.5, and a weight of
                // 0.5·confidence; texels 3 or more pixels in get full confidence. A featherPixels
                // value below 1 acts as 1.
                var feather = Math.Clamp(edgeDistance / Math.Max(1, featherPixels), 0.0, 1.0);
                var weight = Math.Max(0.02, SmoothStep(feather)) * confidence;

                var idx = y * textureSize + x;
                accumR[idx] += sr * weight;
                accumG[idx] += sg * weight;
                accumB[idx] += sb * weight;
                accumA[idx] += sa * weight;
                accumW[idx] += weight;
            }
        }
    }

    /// <summary>
    /// Divides each texel's accumulated colour by its total weight. Texels with no weight become
    /// fully transparent black. Covered texels get alpha of at least 180, so any alpha above 0
    /// marks coverage for hole filling.
    /// </summary>
    private static byte[] ComposeAtlas(
        double[] accumR,
        double[] accumG,
        double[] accumB,
        double[] accumA,
        double[] accumW)
    {
        var rgba = new byte[accumW.Length * 4];
        for (var i = 0; i < accumW.Length; i++)
        {
            var w = accumW[i];
            if (w <= 1e-8)
            {
                rgba[i * 4 + 0] = 0;
                rgba[i * 4 + 1] = 0;
                rgba[i * 4 + 2] = 0;
                rgba[i * 4 + 3] = 0;
                continue;
            }

            rgba[i * 4 + 0] = ClampByte(accumR[i] / w);
            rgba[i * 4 + 1] = ClampByte(accumG[i] / w);
            rgba[i * 4 + 2] = ClampByte(accumB[i] / w);
            rgba[i * 4 + 3] = ClampByte(Math.Max(180.0, accumA[i] / w));
        }

        return rgba;
    }

    /// <summary>
    /// Marks every texel inside a mesh triangle whose three vertices all have an entry in
    /// FaceMeshUvTable. It uses the same V flip and texel mapping as the atlas rasterizer.
    /// Triangles with a missing entry are left out.
    /// </summary>
    internal static bool[] BuildFaceUvMask(int textureSize)
    {
        var mask = new bool[textureSize * textureSize];
        var triangleIndices = FaceMeshTopology.TriangleIndices;
        var triangleCount = FaceMeshTopology.TriangleCount;

        for (var triangleIndex = 0; triangleIndex < triangleCount; triangleIndex++)
        {
            var i0 = triangleIndices[triangleIndex * 3];
            var i1 = triangleIndices[triangleIndex * 3 + 1];
            var i2 = triangleIndices[triangleIndex * 3 + 2];
            if (!FaceMeshUvTable.TryGetUv(i0, out var u0x, out var u0y) ||
                !FaceMeshUvTable.TryGetUv(i1, out var u1x, out var u1y) ||
                !FaceMeshUvTable.TryGetUv(i2, out var u2x, out var u2y))
            {
                continue;
            }

            var uv0 = new UvPoint(u0x, 1f - u0y);
            var uv1 = new UvPoint(u1x, 1f - u1y);
            var uv2 = new UvPoint(u2x, 1f - u2y);
            RasterizeUvMaskTriangle(mask, textureSize, uv0, uv1, uv2);
        }

        return mask;
    }

    /// <summary>
    /// Uses the same bounding-box and barycentric test as RasterizeTriangle, but only sets the mask
    /// bit, with no feathering.
    /// </summary>
    private static void RasterizeUvMaskTriangle(bool[] mask, int textureSize, UvPoint uv0, UvPoint uv1, UvPoint uv2)
    {
        var u0 = uv0.U * (textureSize - 1.0);
        var v0 = uv0.V * (textureSize - 1.0);
        var u1 = uv1.U * (textureSize - 1.0);
        var v1 = uv1.V * (textureSize - 1.0);
        var u2 = uv2.U * (textureSize - 1.0);
        var v2 = uv2.V * (textureSize - 1.0);

        var minX = Math.Max(0, (int)Math.Floor(Math.Min(u0, Math.Min(u1, u2))));
        var maxX = Math.Min(textureSize - 1, (int)Math.Ceiling(Math.Max(u0, Math.Max(u1, u2))));
        var minY = Math.Max(0, (int)Math.Floor(Math.Min(v0, Math.Min(v1, v2))));
        var maxY = Math.Min(textureSize - 1, (int)Math.Ceiling(Math.Max(v0, Math.Max(v1, v2))));

        var denom = Cross(u1 - u0, v1 - v0, u2 - u0, v2 - v0);
        if (Math.Abs(denom) < 1e-8)
        {
            return;
        }

        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var px = x + 0.5;
                var py = y + 0.5;
                var a = Cross(u1 - px, v1 - py, u2 - px, v2 - py) / denom;
                var b = Cross(u2 - px, v2 - py, u0 - px, v0 - py) / denom;
                var c = 1.0 - a - b;
                const double epsilon = -1e-5;
                if (a < epsilon || b < epsilon || c < epsilon)
                {
                    continue;
                }

                mask[y * textureSize + x] = true;
            }
        }
    }

    /// <summary>
    /// Fills texels that are inside the face mask but have zero alpha. First, up to iterations
    /// passes set each such texel to the mean of its covered 8 neighbours. Then any remaining hole
    /// copies the first covered texel found in growing squares up to radius 32.
    /// </summary>
    private static void InpaintUncoveredInsideFace(byte[] atlasRgba, bool[] faceMask, int textureSize, int iterations)
    {
        var n = textureSize * textureSize;
        var coverage = new bool[n];
        for (var i = 0; i < n; i++)
        {
            // Coverage outside the mask is false even where colour was baked, so texels outside
            // the mask are never used as fill sources.
            coverage[i] = faceMask[i] && atlasRgba[i * 4 + 3] > 0;
        }

        for (var iter = 0; iter < iterations; iter++)
        {
            var changed = false;
            // The outermost rows and columns are skipped so the 3×3 neighbourhood stays in bounds;
            // those border texels are left to the fallback below.
            for (var y = 1; y < textureSize - 1; y++)
            {
                for (var x = 1; x < textureSize - 1; x++)
                {
                    var idx = y * textureSize + x;
                    if (!faceMask[idx] || coverage[idx])
                    {
                        continue;
                    }

                    double r = 0;
                    double g = 0;
                    double b = 0;
                    double a = 0;
                    var count = 0;
                    for (var oy = -1; oy <= 1; oy++)
                    {
                        for (var ox = -1; ox <= 1; ox++)
                        {
                            if (ox == 0 && oy == 0)
                            {
                                continue;
                            }

                            var nIdx = (y + oy) * textureSize + (x + ox);
                            if (!coverage[nIdx])
                            {
                                continue;
                            }

                            r += atlasRgba[nIdx * 4 + 0];
                            g += atlasRgba[nIdx * 4 + 1];
                            b += atlasRgba[nIdx * 4 + 2];
                            a += atlasRgba[nIdx * 4 + 3];
                            count += 1;
                        }
                    }

                    if (count <= 0)
                    {
                        continue;
                    }

                    atlasRgba[idx * 4 + 0] = ClampByte(r / count);
                    atlasRgba[idx * 4 + 1] = ClampByte(g / count);
                    atlasRgba[idx * 4 + 2] = ClampByte(b / count);
                    // Filled texels get alpha of at least 220.
                    atlasRgba[idx * 4 + 3] = ClampByte(Math.Max(220.0, a / count));
                    // The texel is marked covered at once, so later texels in the same pass can
                    // already use it. Fill therefore spreads along the scan direction within one
                    // pass.
                    coverage[idx] = true;
                    changed = true;
                }
            }

            // Stops early once a pass fills nothing.
            if (!changed)
            {
                break;
            }
        }

        // Fallback for very sparse image coverage after neighborhood filter.
        // Expand nearest covered pixel into remaining UV-face holes.
        for (var y = 0; y < textureSize; y++)
        {
            for (var x = 0; x < textureSize; x++)
            {
                var idx = y * textureSize + x;
                if (!faceMask[idx] || coverage[idx])
                {
                    continue;
                }

                var filled = false;
                // Scans the whole (2r+1)² square at each radius, so the source is at the smallest
                // Chebyshev distance that has a covered texel, taking the first such texel in row
                // order. Holes with no covered texel within 32 stay transparent.
                for (var r = 1; r <= 32 && !filled; r++)
                {
                    for (var oy = -r; oy <= r && !filled; oy++)
                    {
                        for (var ox = -r; ox <= r; ox++)
                        {
                            var sx = x + ox;
                            var sy = y + oy;
                            if (sx < 0 || sy < 0 || sx >= textureSize || sy >= textureSize)
                            {
                                continue;
                            }

                            var sIdx = sy * textureSize + sx;
                            if (!coverage[sIdx])
                            {
                                continue;
                            }

                            atlasRgba[idx * 4 + 0] = atlasRgba[sIdx * 4 + 0];
                            atlasRgba[idx * 4 + 1] = atlasRgba[sIdx * 4 + 1];
                            atlasRgba[idx * 4 + 2] = atlasRgba[sIdx * 4 + 2];
                            atlasRgba[idx * 4 + 3] = atlasRgba[sIdx * 4 + 3];
                            // Filled holes count as covered for later holes in the scan, so a
                            // colour can propagate further than 32 texels across a large hole.
                            coverage[idx] = true;
                            filled = true;
                            // The break ends the row, and the filled flag ends the outer loops.
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// nx and ny are normalized 0..1 coordinates, rounded to the nearest pixel. Returns false
    /// outside the image.
    /// </summary>
    private static bool TrySampleNearest(
        byte[] rgba,
        int width,
        int height,
        float nx,
        float ny,
        out byte r,
        out byte g,
        out byte b,
        out byte a)
    {
        var x = (int)MathF.Round(nx * (width - 1));
        var y = (int)MathF.Round(ny * (height - 1));
        if (x < 0 || y < 0 || x >= width || y >= height)
        {
            r = g = b = a = 0;
            return false;
        }

        var idx = (y * width + x) * 4;
        r = rgba[idx + 0];
        g = rgba[idx + 1];
        b = rgba[idx + 2];
        a = rgba[idx + 3];
        return true;
    }

    /// <summary>
    /// Performs a bilinear lookup at pixel coordinates. x and y must be below width−1 and height−1
    /// so that the right and lower neighbours exist.
    /// </summary>
    private static bool TrySampleBilinear(
        byte[] rgba,
        int width,
        int height,
        double x,
        double y,
        out double r,
        out double g,
        out double b,
        out double a)
    {
        if (x < 0 || y < 0 || x >= width - 1 || y >= height - 1)
        {
            r = g = b = a = 0.0;
            return false;
        }

        var x0 = (int)Math.Floor(x);
        var y0 = (int)Math.Floor(y);
        var x1 = x0 + 1;
        var y1 = y0 + 1;
        var fx = x - x0;
        var fy = y - y0;

        var p00 = ReadPixel(rgba, width, x0, y0);
        var p10 = ReadPixel(rgba, width, x1, y0);
        var p01 = ReadPixel(rgba, width, x0, y1);
        var p11 = ReadPixel(rgba, width, x1, y1);

        r = Bilinear(p00.R, p10.R, p01.R, p11.R, fx, fy);
        g = Bilinear(p00.G, p10.G, p01.G, p11.G, fx, fy);
        b = Bilinear(p00.B, p10.B, p01.B, p11.B, fx, fy);
        a = Bilinear(p00.A, p10.A, p01.A, p11.A, fx, fy);
        return true;
    }

    private static (byte R, byte G, byte B, byte A) ReadPixel(byte[] rgba, int width, int x, int y)
    {
        var idx = (y * width + x) * 4;
        return (rgba[idx + 0], rgba[idx + 1], rgba[idx + 2], rgba[idx + 3]);
    }

    /// <summary>
    /// Example: corners 0, 100, 0, 100 at fx 0.25 give 25 for any fy.
    /// </summary>
    private static double Bilinear(double c00, double c10, double c01, double c11, double fx, double fy)
    {
        var top = c00 * (1.0 - fx) + c10 * fx;
        var bottom = c01 * (1.0 - fx) + c11 * fx;
        return top * (1.0 - fy) + bottom * fy;
    }

    /// <summary>
    /// Returns twice the signed area of the triangle spanned by vectors a and b.
    /// </summary>
    private static double Cross(double ax, double ay, double bx, double by)
    {
        return ax * by - ay * bx;
    }

    private static double MinDistanceToEdges(
        double px,
        double py,
        double x0,
        double y0,
        double x1,
        double y1,
        double x2,
        double y2)
    {
        var d01 = DistancePointToSegment(px, py, x0, y0, x1, y1);
        var d12 = DistancePointToSegment(px, py, x1, y1, x2, y2);
        var d20 = DistancePointToSegment(px, py, x2, y2, x0, y0);
        return Math.Min(d01, Math.Min(d12, d20));
    }

    /// <summary>
    /// Projects the point onto the segment and clamps the projection parameter to [0, 1], so beyond
    /// the ends the distance is to the nearest endpoint. Zero-length segments fall back to plain
    /// point distance.
    /// </summary>
    private static double DistancePointToSegment(double px, double py, double x0, double y0, double x1, double y1)
    {
        var dx = x1 - x0;
        var dy = y1 - y0;
        var len2 = dx * dx + dy * dy;
        if (len2 <= 1e-12)
        {
            var ox = px - x0;
            var oy = py - y0;
            return Math.Sqrt(ox * ox + oy * oy);
        }

        var t = ((px - x0) * dx + (py - y0) * dy) / len2;
        t = Math.Clamp(t, 0.0, 1.0);
        var projX = x0 + t * dx;
        var projY = y0 + t * dy;
        var vx = px - projX;
        var vy = py - projY;
        return Math.Sqrt(vx * vx + vy * vy);
    }

    /// <summary>
    /// Cubic ease 3t²−2t³ on t clamped to [0, 1]. Example: 0.5 maps to 0.5, and 0.25 maps to
    /// 0.15625.
    /// </summary>
    private static double SmoothStep(double x)
    {
        var t = Math.Clamp(x, 0.0, 1.0);
        return t * t * (3.0 - 2.0 * t);
    }

    private static byte ClampByte(double value)
    {
        // Math.Round uses round-half-to-even, so 2.5 becomes 2. The result is then clamped to
        // 0..255.
        return (byte)Math.Clamp((int)Math.Round(value), 0, 255);
    }

    private static async Task<(byte[] Rgba, int Width, int Height)> DecodePngToRgbaAsync(string path)
    {
        using var image = await SixLabors.ImageSharp.Image.LoadAsync<SixLabors.ImageSharp.PixelFormats.Rgba32>(path);
        var rgba = new byte[image.Width * image.Height * 4];
        image.CopyPixelDataTo(rgba);
        return (rgba, image.Width, image.Height);
    }

    private static async Task SaveRgbaAsPngAsync(byte[] rgba, int width, int height, string path)
    {
        using var image = SixLabors.ImageSharp.Image.LoadPixelData<SixLabors.ImageSharp.PixelFormats.Rgba32>(rgba, width, height);
        await SixLabors.ImageSharp.ImageExtensions.SaveAsPngAsync(image, path);
    }

    /// <summary>
    /// X and Z are stored after aspect scaling. HasUv is true only when both u and v were numbers.
    /// </summary>
    private readonly record struct LandmarkData(int Index, float X, float Y, float Z, float U, float V, bool HasUv);

    /// <summary>
    /// One loaded pose. Pixels are row-major RGBA with 4 bytes per pixel, and Landmarks has 468
    /// slots indexed by landmark index. The gains stay 1 until ApplyColorCorrection replaces them.
    /// </summary>
    private sealed record PoseSample(
        string PoseName,
        string JsonPath,
        string ImagePath,
        byte[] Rgba8888,
        int Width,
        int Height,
        LandmarkData[] Landmarks,
        float YawDegrees,
        float PitchDegrees,
        double MeanR,
        double MeanG,
        double MeanB,
        float GainR,
        float GainG,
        float GainB);

    private readonly record struct TriangleCandidate(PoseSample Sample, SourceTriangle Source, double Score);

    /// <summary>
    /// The paths are set only when Success is true.
    /// </summary>
    public sealed record BakeResult(bool Success, string Message, string? AtlasPngPath, string? AtlasJsonPath);

    private readonly record struct UvPoint(double U, double V);

    /// <summary>
    /// The X and Y fields are vertex positions in source pixels. The P fields are the normalized
    /// landmark coordinates used for the facing normal.
    /// </summary>
    private readonly record struct SourceTriangle(
        double X0,
        double Y0,
        float P0X,
        float P0Y,
        float P0Z,
        double X1,
        double Y1,
        float P1X,
        float P1Y,
        float P1Z,
        double X2,
        double Y2,
        float P2X,
        float P2Y,
        float P2Z);

    private readonly record struct TriangleAssignment(int TriangleIndex, string PoseName, double Score)
    {
        /// <summary>
        /// Index −1 marks a triangle that received no bake; such triangles are filtered out of the
        /// report.
        /// </summary>
        public static TriangleAssignment Empty => new(-1, string.Empty, 0.0);
    }
}
