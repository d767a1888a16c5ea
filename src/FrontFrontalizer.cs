/*
 * Removes head rotation from a saved face scan. It reads landmarks and a 16-value pose matrix,
 * treats the matrix as both row-major and column-major, and tries each reading with and without an
 * X mirror. For every usable candidate it builds a pure rotation from the matrix, rotates the
 * landmarks back about their centroid, and scores the result by how close its estimated yaw, pitch
 * and roll are to zero. The lowest-scoring candidate's points are written out with the input's UV,
 * triangle and metadata fields, plus an identity matrix and the inverse rotation that was applied.
 */
using System.Text.Json;
using System.Numerics;

namespace NorroRia;

internal static class FrontFrontalizer
{
    /// <summary>
    /// On any failure, OutputPath and all three angles are null. On success, the angles are the
    /// chosen candidate's estimates in degrees.
    /// </summary>
    public sealed record GenerateResult(bool Success, string Message, string? OutputPath, float? YawDegrees, float? PitchDegrees, float? RollDegrees);

    public static async Task<GenerateResult> TryGenerateFromFrontJsonAsync(string frontJsonPath, string outputPath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(frontJsonPath))
        {
            return new GenerateResult(false, "Front.json が見つかりません。", null, null, null, null);
        }

        try
        {
            await using var stream = File.OpenRead(frontJsonPath);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            var root = document.RootElement;

            if (!TryReadLandmarks(root, out var landmarks, out var error))
            {
                return new GenerateResult(false, error, null, null, null, null);
            }

            if (!TryReadMatrix(root, out var raw))
            {
                return new GenerateResult(false, "facialTransformationMatrix(16) が取得できません。", null, null, null, null);
            }

            // A missing or non-numeric frame size becomes 0, which turns off aspect scaling in the
            // next step.
            float frameWidth = root.TryGetProperty("frameWidth", out var wElement) && wElement.ValueKind == JsonValueKind.Number
                ? wElement.GetSingle()
                : 0f;

            float frameHeight = root.TryGetProperty("frameHeight", out var hElement) && hElement.ValueKind == JsonValueKind.Number
                ? hElement.GetSingle()
                : 0f;

            // X and Z are scaled by width over height. For a 1280x720 frame both are multiplied by
            // about 1.778, and Y is left alone.
            float xAspectScale = frameWidth > 0f && frameHeight > 0f ? frameWidth / frameHeight : 1f;
            float zAspectScale = xAspectScale;

            bool normalized = false;
            // When the input says normalization was already applied, both scales reset to 1 so the
            // points are not scaled a second time.
            if (root.TryGetProperty("normalization", out var normElement)
                && normElement.ValueKind == JsonValueKind.Object
                && normElement.TryGetProperty("applied", out var appliedElement)
                && appliedElement.ValueKind == JsonValueKind.True)
            {
                normalized = true;
                xAspectScale = 1f;
                zAspectScale = 1f;
            }

            // Points are sorted by Index. The yaw, pitch and roll estimate later looks landmarks
            // up by array position, so position 33 is landmark 33 only when indices run from 0
            // without gaps.
            var src = landmarks
                .OrderBy(l => l.Index)
                .Select(l => new Vector3(l.X * xAspectScale, l.Y, l.Z * zAspectScale))
                .ToArray();

            // The centroid is taken after aspect scaling. TryReadLandmarks has already rejected an
            // empty list, so the division inside cannot be by zero.
            var center = ComputeCenter(src);
            var candidates = BuildCandidates(raw, src, center);

            if (candidates.Count == 0)
            {
                return new GenerateResult(false, "回転行列候補の生成に失敗しました。", null, null, null, null);
            }

            // 正面向き化はYaw/Pitch/Rollを全軸で同時に打ち消した候補（角度ゼロ付近に最も近い候補）を採用する
            var best = candidates
                .OrderBy(c => c.Score)
                .First();

            // The list is sorted again with the same key. OrderBy is stable, so even duplicate
            // indices land in the same order, and position i here pairs with best.Points[i].
            var sourceOrdered = landmarks.OrderBy(l => l.Index).ToArray();
            var outLandmarks = sourceOrdered
                .Select((src, i) => new
                {
                    index = src.Index,
                    x = best.Points[i].X,
                    y = best.Points[i].Y,
                    z = best.Points[i].Z,
                    u = src.U,
                    v = src.V
                })
                .ToArray();

            // When triangleCount is absent, it is derived from the index list. For example, 2694
            // indices give 898.
            var triangleIndices = TryReadIntArray(root, "triangleIndices");
            int triangleCount = root.TryGetProperty("triangleCount", out var triangleCountElement)
                && triangleCountElement.ValueKind == JsonValueKind.Number
                ? triangleCountElement.GetInt32()
                : triangleIndices.Count / 3;

            // GetString, GetInt64 and GetDouble throw if a present field has the wrong JSON kind.
            // That exception reaches the catch below and fails the whole call.
            var payload = new
            {
                pose = "FrontFrontalized",
                sourcePose = root.TryGetProperty("pose", out var poseElement) ? poseElement.GetString() : "Front",
                sourceJsonPath = frontJsonPath,
                timestampMilliseconds = root.TryGetProperty("timestampMilliseconds", out var ts) ? ts.GetInt64() : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                inferenceMilliseconds = root.TryGetProperty("inferenceMilliseconds", out var infer) ? infer.GetDouble() : 0d,
                score = root.TryGetProperty("score", out var scoreElement) ? scoreElement.GetDouble() : 0d,
                estimatedYawDegrees = best.Yaw,
                estimatedPitchDegrees = best.Pitch,
                estimatedRollDegrees = best.Roll,
                acceptedAsFrontal = MathF.Abs(best.Yaw) <= 2f && MathF.Abs(best.Pitch) <= 2f && MathF.Abs(best.Roll) <= 2f,
                uvSource = root.TryGetProperty("uvSource", out var uvSrc) ? uvSrc.GetString() : "MediaPipe canonical_face_model.obj",
                uvLandmarkCount = root.TryGetProperty("uvLandmarkCount", out var uvCount) ? uvCount.GetInt32() : outLandmarks.Length,
                topologySource = root.TryGetProperty("topologySource", out var topoSrc) ? topoSrc.GetString() : "MediaPipe canonical_face_model.obj",
                triangleCount,
                frameWidth,
                frameHeight,
                normalization = new
                {
                    xAspectScale,
                    zAspectScale,
                    applied = xAspectScale != 1f || zAspectScale != 1f,
                    inputAlreadyNormalized = normalized
                },
                landmarks = outLandmarks,
                facialTransformationMatrix = Identity4x4RowMajor(),
                triangleIndices,
                frontalization = new
                {
                    matrixLayout = best.Layout,
                    mirroredX = best.MirroredX,
                    appliedInverseRotationMatrix = MatrixToRowMajor(best.AppliedInverseRotation)
                }
            };

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);

            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(outputPath, json, cancellationToken);

            return new GenerateResult(true, "ok", outputPath, best.Yaw, best.Pitch, best.Roll);
        }
        catch (Exception ex)
        {
            // OperationCanceledException is caught here as well, so cancellation is returned as a
            // failed result rather than thrown.
            return new GenerateResult(false, ex.Message, null, null, null, null);
        }
    }

    /// <summary>
    /// U and V stay null when the source element lacks them or holds a non-number.
    /// </summary>
    private sealed record InputLandmark(int Index, float X, float Y, float Z, float? U, float? V);

    /// <summary>
    /// Fails if "landmarks" is not an array, if any element lacks index, x, y or z, or if the array
    /// is empty. A present but non-numeric coordinate throws instead, and the caller's catch
    /// handles it.
    /// </summary>
    private static bool TryReadLandmarks(JsonElement root, out List<InputLandmark> landmarks, out string error)
    {
        landmarks = new List<InputLandmark>();
        error = string.Empty;

        if (!root.TryGetProperty("landmarks", out var lm) || lm.ValueKind != JsonValueKind.Array)
        {
            error = "landmarks 配列がありません。";
            return false;
        }

        foreach (var el in lm.EnumerateArray())
        {
            if (!el.TryGetProperty("index", out var iElement)
                || !el.TryGetProperty("x", out var xElement)
                || !el.TryGetProperty("y", out var yElement)
                || !el.TryGetProperty("z", out var zElement))
            {
                error = "landmarks の要素に index/x/y/z が不足しています。";
                return false;
            }

            float? u = null;
            float? v = null;
            if (el.TryGetProperty("u", out var uElement) && uElement.ValueKind == JsonValueKind.Number)
            {
                u = uElement.GetSingle();
            }

            if (el.TryGetProperty("v", out var vElement) && vElement.ValueKind == JsonValueKind.Number)
            {
                v = vElement.GetSingle();
            }

            landmarks.Add(new InputLandmark(iElement.GetInt32(), xElement.GetSingle(), yElement.GetSingle(), zElement.GetSingle(), u, v));
        }

        if (landmarks.Count == 0)
        {
            error = "landmarks が空です。";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Non-numeric entries are dropped before counting, so the array must hold exactly 16 numbers.
    /// A failed read leaves values holding whatever numbers were found.
    /// </summary>
    private static bool TryReadMatrix(JsonElement root, out float[] values)
    {
        values = Array.Empty<float>();

        if (!root.TryGetProperty("facialTransformationMatrix", out var mtx) || mtx.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        values = mtx.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.Number)
            .Select(e => e.GetSingle())
            .ToArray();

        return values.Length == 16;
    }

    /// <summary>
    /// Returns an empty list when the property is missing or is not an array. Non-numeric entries
    /// are skipped.
    /// </summary>
    private static List<int> TryReadIntArray(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var node) || node.ValueKind != JsonValueKind.Array)
        {
            return new List<int>();
        }

        return node.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.Number)
            .Select(e => e.GetInt32())
            .ToList();
    }

    /// <summary>
    /// Returns the arithmetic mean of the points. Callers must pass a non-empty list.
    /// </summary>
    private static Vector3 ComputeCenter(IReadOnlyList<Vector3> points)
    {
        var sum = Vector3.Zero;
        for (int i = 0; i < points.Count; i++)
        {
            sum += points[i];
        }

        return sum / points.Count;
    }

    /// <summary>
    /// Points holds the candidate's rotated landmarks. Score is the sum of the absolute angles and
    /// is used to choose the best candidate.
    /// </summary>
    private sealed record CandidateResult(string Layout, bool MirroredX, Matrix4x4 AppliedInverseRotation, IReadOnlyList<Vector3> Points, float Yaw, float Pitch, float Roll, float Score);

    /// <summary>
    /// Candidates are added in a fixed order: row-major, then column-major, each unmirrored and
    /// then mirrored. Because the selection sort is stable, equal scores resolve to the earliest of
    /// these.
    /// </summary>
    private static List<CandidateResult> BuildCandidates(float[] raw16, IReadOnlyList<Vector3> points, Vector3 center)
    {
        var list = new List<CandidateResult>();

        var rowMajor = new Matrix4x4(
            raw16[0], raw16[1], raw16[2], raw16[3],
            raw16[4], raw16[5], raw16[6], raw16[7],
            raw16[8], raw16[9], raw16[10], raw16[11],
            raw16[12], raw16[13], raw16[14], raw16[15]);

        // Transposing the row-major matrix gives the same result as reading the 16 values in
        // column-major order.
        var colMajorAsTransposed = Matrix4x4.Transpose(rowMajor);

        TryAddCandidate(list, "row-major", false, rowMajor, points, center);
        TryAddCandidate(list, "column-major", false, colMajorAsTransposed, points, center);
        TryAddCandidate(list, "row-major", true, rowMajor, points, center);
        TryAddCandidate(list, "column-major", true, colMajorAsTransposed, points, center);

        return list;
    }

    /// <summary>
    /// The candidate is skipped silently if no rotation can be extracted. If all four are skipped,
    /// the caller reports failure.
    /// </summary>
    private static void TryAddCandidate(List<CandidateResult> list, string layout, bool mirroredX, Matrix4x4 raw, IReadOnlyList<Vector3> points, Vector3 center)
    {
        if (!TryExtractOrthonormalRotation(raw, out var rotation))
        {
            return;
        }

        // The extracted rotation is orthonormal, so its transpose is its inverse.
        var inverseRotation = Matrix4x4.Transpose(rotation);
        var transformed = new Vector3[points.Count];

        for (int i = 0; i < points.Count; i++)
        {
            var centered = points[i] - center;
            // Rotation is about the centroid rather than the origin, so the face stays in place
            // and only its orientation changes.
            var restored = Vector3.TransformNormal(centered, inverseRotation) + center;
            if (mirroredX)
            {
                // This reflects X about the centroid. It negates the eye X difference, so a face
                // whose unmirrored roll is near 0 gets a roll near ±180 and a high score.
                restored.X = center.X * 2f - restored.X;
            }

            transformed[i] = restored;
        }

        EstimateYawPitchRoll(transformed, out var yaw, out var pitch, out var roll);

        var score = MathF.Abs(yaw) + MathF.Abs(pitch) + MathF.Abs(roll);
        list.Add(new CandidateResult(layout, mirroredX, inverseRotation, transformed, yaw, pitch, roll, score));
    }

    /// <summary>
    /// Builds a pure rotation from the first two columns of the upper 3x3 using Gram-Schmidt. This
    /// discards scale, shear and translation.
    /// </summary>
    private static bool TryExtractOrthonormalRotation(Matrix4x4 matrix, out Matrix4x4 rotation)
    {
        var c1 = new Vector3(matrix.M11, matrix.M21, matrix.M31);
        var c2 = new Vector3(matrix.M12, matrix.M22, matrix.M32);

        if (!TryNormalize(c1, out c1))
        {
            rotation = Matrix4x4.Identity;
            return false;
        }

        // Removes c1's component from c2 so the two axes are perpendicular before c2 is
        // normalized.
        c2 = c2 - Vector3.Dot(c2, c1) * c1;
        if (!TryNormalize(c2, out c2))
        {
            rotation = Matrix4x4.Identity;
            return false;
        }

        // The cross product of two perpendicular unit vectors gives a third axis that completes a
        // right-handed basis.
        var c3 = Vector3.Cross(c1, c2);
        if (!TryNormalize(c3, out c3))
        {
            rotation = Matrix4x4.Identity;
            return false;
        }

        // c1, c2 and c3 become the matrix columns, and the translation row is zeroed.
        rotation = new Matrix4x4(
            c1.X, c2.X, c3.X, 0f,
            c1.Y, c2.Y, c3.Y, 0f,
            c1.Z, c2.Z, c3.Z, 0f,
            0f, 0f, 0f, 1f);

        return true;
    }

    private static bool TryNormalize(Vector3 input, out Vector3 normalized)
    {
        float len = input.Length();
        // Vectors with length at or below 1e-8 are treated as degenerate, because dividing by that
        // length would blow up.
        if (len <= 1e-8f)
        {
            normalized = Vector3.Zero;
            return false;
        }

        normalized = input / len;
        return true;
    }

    /// <summary>
    /// Gives rough angles from five landmarks in the current point layout. Positive yaw means the
    /// nose is right of the eye midpoint, and positive pitch means it is below the midpoint between
    /// eyes and mouth.
    /// </summary>
    private static void EstimateYawPitchRoll(IReadOnlyList<Vector3> points, out float yaw, out float pitch, out float roll)
    {
        yaw = 0f;
        pitch = 0f;
        roll = 0f;

        // MediaPipe 468点モデルで利用する特徴点
        // 33: 右目外側, 263: 左目外側, 1: 鼻先近傍, 61/291: 口角
        if (points.Count < 292)
        {
            // With fewer points all three angles stay 0. Every candidate then scores 0, and the
            // row-major unmirrored one wins.
            return;
        }

        var eyeRight = points[33];
        var eyeLeft = points[263];
        var nose = points[1];
        var mouthLeft = points[61];
        var mouthRight = points[291];

        var eyeCenter = (eyeRight + eyeLeft) * 0.5f;
        var eyeCenterY = (eyeRight.Y + eyeLeft.Y) * 0.5f;
        var mouthCenterY = (mouthLeft.Y + mouthRight.Y) * 0.5f;

        // If both eye corners share the same X, yaw cannot be normalized, so all angles stay 0.
        float faceWidth = MathF.Abs(eyeLeft.X - eyeRight.X);
        if (faceWidth < 1e-5f)
        {
            return;
        }

        // The nose offset is measured in half eye-widths. For eyes at X 0.4 and 0.6 with the nose
        // at 0.55, yawNorm is 0.05 / 0.1 = 0.5, giving a yaw of 22.5, clamped to ±75.
        float yawNorm = (nose.X - eyeCenter.X) / (faceWidth * 0.5f);
        yaw = Math.Clamp(yawNorm * 45f, -75f, 75f);

        // For eyes at Y 0.4, mouth at 0.7 and nose at 0.5, the middle is 0.55 and pitchNorm is
        // −0.05 / 0.15 ≈ −0.333, giving a pitch of about −11.7. If the mouth is above the eyes,
        // the height floors at 1e-5 and pitch clamps to ±45.
        float faceHeight = MathF.Max(1e-5f, mouthCenterY - eyeCenterY);
        float middleY = (eyeCenterY + mouthCenterY) * 0.5f;
        float pitchNorm = (nose.Y - middleY) / (faceHeight * 0.5f);
        pitch = Math.Clamp(pitchNorm * 35f, -45f, 45f);

        var dx = eyeLeft.X - eyeRight.X;
        var dy = eyeLeft.Y - eyeRight.Y;
        // Roll is the eye line's angle from the X axis, converted from radians to degrees.
        roll = MathF.Atan2(dy, dx) * 57.2957795f;
    }

    /// <summary>
    /// Writes the matrix out as M11 through M44, one row after another.
    /// </summary>
    private static float[] MatrixToRowMajor(Matrix4x4 m)
    {
        return new[]
        {
            m.M11, m.M12, m.M13, m.M14,
            m.M21, m.M22, m.M23, m.M24,
            m.M31, m.M32, m.M33, m.M34,
            m.M41, m.M42, m.M43, m.M44
        };
    }

    /// <summary>
    /// The output carries an identity pose matrix, because the landmarks have already been rotated
    /// to face forward.
    /// </summary>
    private static float[] Identity4x4RowMajor()
    {
        return new[]
        {
            1f, 0f, 0f, 0f,
            0f, 1f, 0f, 0f,
            0f, 0f, 1f, 0f,
            0f, 0f, 0f, 1f
        };
    }
}
