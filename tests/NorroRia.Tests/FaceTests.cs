// Tests of the face part: face regions, makeup composing and settings, frontalizing, the pose
// atlas, face-shape fitting, expression morphs, mouth interior, head contour and collar band.
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Morph;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Image = SixLabors.ImageSharp.Image;
using Xunit;

namespace NorroRia.Tests;

/// <summary>
/// Builds small inputs in memory or in temp folders (uniform images, the canonical landmarks,
/// rotated copies, toy meshes) and checks the face classes against them. Raw resources are found by
/// walking up from the test binaries.
/// </summary>
public class FaceTests
{
    /// <summary>
    /// Climbs from the test binary folder one parent at a time until src/Resources/Raw holds the
    /// file. If the file system root is passed without a match, it throws FileNotFoundException
    /// with the file name.
    /// </summary>
    internal static string RawFile(string name)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, "src", "Resources", "Raw", name);
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException(name);
    }

    /// <summary>
    /// Parses face_regions.json anew on each call, so no test shares a table instance.
    /// </summary>
    private static FaceRegionTable Table() => FaceRegionTable.Parse(File.ReadAllText(RawFile("face_regions.json")));

    /// <summary>
    /// Fails the calling test if the landmark has no UV, rather than returning a default.
    /// </summary>
    private static Vector2 Uv(int landmark)
    {
        Assert.True(FaceMeshUvTable.TryGetUv(landmark, out float u, out float v));
        return new Vector2(u, v);
    }

    /// <summary>
    /// Flips v, since image rows count downward. For uv (0.5, 0.25) on a 256×256 image: x = 128, y
    /// = (1 − 0.25)·256 = 192.
    /// </summary>
    private static Rgba32 PixelAt(Image<Rgba32> image, Vector2 uv)
        => image[(int)(uv.X * image.Width), (int)((1f - uv.Y) * image.Height)];

    /// <summary>The canonical face as landmarks in image-like axes (x right, y down).</summary>
    internal static Vector3[] CanonicalLandmarks()
    {
        // The neutral landmarks are a flat array of x, y, z triples. Landmark i is at flat[3i],
        // flat[3i+1], flat[3i+2], and only the first 468 are read.
        var doc = JsonNode.Parse(File.ReadAllText(RawFile("standard_expressions.json")))!;
        var flat = doc["neutral"]!["landmarks"]!.AsArray().Select(n => n!.GetValue<float>()).ToArray();
        return Enumerable.Range(0, 468).Select(i => new Vector3(flat[i * 3], flat[i * 3 + 1], flat[i * 3 + 2])).ToArray();
    }

    [Fact]
    public void FaceTablesCoverEveryLandmarkOfTheMesh()
    {
        // Each triangle contributes three indices, and every index must name one of landmarks
        // 0–467.
        Assert.Equal(FaceMeshTopology.TriangleCount * 3, FaceMeshTopology.TriangleIndices.Length);
        Assert.All(FaceMeshTopology.TriangleIndices, i => Assert.InRange(i, 0, 467));
        // Index 468 is one past the last landmark, so it has no UV.
        Assert.False(FaceMeshUvTable.TryGetUv(468, out _, out _));
        // v points up: the forehead (10) is above the chin (152).
        Assert.True(Uv(10).Y > Uv(152).Y);
    }

    [Fact]
    public void RegionTableAnswersPolygonRingAndDisc()
    {
        var table = Table();
        // The midpoint of landmarks 0 and 13 lies on the upper lip. The midpoint of 13 and 14 lies
        // in the mouth gap, which counts as lips_outer but not as lips.
        var upperLip = (Uv(0) + Uv(13)) / 2;
        var mouth = (Uv(13) + Uv(14)) / 2;
        Assert.True(table.Contains("lips", upperLip.X, upperLip.Y));
        Assert.False(table.Contains("lips", mouth.X, mouth.Y));
        Assert.True(table.Contains("lips_outer", mouth.X, mouth.Y));
        // A point at u 0.71 is in cheek_left, and its mirror at u 0.29 is not.
        Assert.True(table.Contains("cheek_left", 0.71f, 0.46f));
        Assert.False(table.Contains("cheek_left", 0.29f, 0.46f));
        Assert.False(table.Contains("no_such_region", 0.5f, 0.5f));
        // lips_outer and lips report the same bounds.
        Assert.Equal(table.BoundsUv("lips_outer"), table.BoundsUv("lips"));
        // An unknown region yields (1, 1, 0, 0): minimum above maximum, so the box holds no point.
        Assert.Equal((1f, 1f, 0f, 0f), table.BoundsUv("no_such_region"));
    }

    [Fact]
    public void ComposeLipstickChangesTheLipsAndNothingElse()
    {
        // A single skin colour everywhere makes any changed pixel show where the layer painted.
        using var skin = new Image<Rgba32>(256, 256, new Rgba32(210, 170, 150, 255));
        var setting = new MakeupSetting
        {
            Name = "t",
            Layers = [new MakeupLayer { Id = "lip", Type = MakeupLayer.TypeLipstick, Color = "#B0304A", Opacity = 0.8f }],
        };
        var result = MakeupComposer.Compose(skin, Table(), setting);
        using var composite = result.Composite;
        Assert.Single(result.Layers);
        // A point 70% of the way from landmark 0 to landmark 13 is on the lip, so it must differ
        // from the skin. The mouth gap, landmark 9 and the corner pixel (2, 2) must stay
        // unchanged.
        Assert.NotEqual(new Rgba32(210, 170, 150, 255), PixelAt(composite, (Uv(0) * 0.3f + Uv(13) * 0.7f)));
        Assert.Equal(new Rgba32(210, 170, 150, 255), PixelAt(composite, (Uv(13) + Uv(14)) / 2));
        Assert.Equal(new Rgba32(210, 170, 150, 255), PixelAt(composite, Uv(9)));
        Assert.Equal(new Rgba32(210, 170, 150, 255), composite[2, 2]);
    }

    [Fact]
    public void ComposeBlushStaysOnTheCheeksAndADisabledLayerDoesNothing()
    {
        using var skin = new Image<Rgba32>(256, 256, new Rgba32(210, 170, 150, 255));
        var setting = new MakeupSetting
        {
            Layers =
            [
                new MakeupLayer { Id = "cheek", Type = MakeupLayer.TypeBlush, Color = "#E0404A", Opacity = 0.6f },
                new MakeupLayer { Id = "off", Type = MakeupLayer.TypeEyebrow, Color = "#000000", Enabled = false },
            ],
        };
        var result = MakeupComposer.Compose(skin, Table(), setting);
        using var composite = result.Composite;
        Assert.NotEqual(new Rgba32(210, 170, 150, 255), PixelAt(composite, new Vector2(0.71f, 0.46f)));
        // Landmark 1 and the point between landmarks 70 and 46 lie outside the cheek, so blush
        // must leave them as skin.
        Assert.Equal(new Rgba32(210, 170, 150, 255), PixelAt(composite, Uv(1)));
        Assert.Equal(new Rgba32(210, 170, 150, 255), PixelAt(composite, (Uv(70) + Uv(46)) / 2));
        Assert.Equal(0, result.Layers[1].Pixels);
    }

    [Fact]
    public void SettingsAndStrokesRoundTripWithStableCacheKeys()
    {
        var dir = Directory.CreateTempSubdirectory("makeup").FullName;
        // The record is copied with a fixed SettingId, so the JSON and the cache key do not depend
        // on a generated id.
        var setting = MakeupSetting.CreateDefault() with { SettingId = "s1" };
        var json = MakeupSettingIo.ToJson(setting);
        // Serialising, parsing and serialising again must give the same text.
        Assert.Equal(json, MakeupSettingIo.ToJson(MakeupSettingIo.Parse(json)));

        var face = Path.Combine(dir, "face.png");
        File.WriteAllBytes(face, [1, 2, 3]);
        // The key is computed from the face file and the setting. A parsed copy gives the same
        // key, and renaming the setting gives a different one.
        var key = MakeupSettingIo.ComputeCacheKey(face, setting);
        Assert.Equal(key, MakeupSettingIo.ComputeCacheKey(face, MakeupSettingIo.Parse(json)));
        Assert.NotEqual(key, MakeupSettingIo.ComputeCacheKey(face, setting with { Name = "other" }));

        var mask = new byte[16 * 16];
        // The mask is 16×16 bytes, with one nonzero value at index 17. The stroke must read back
        // with exactly these bytes.
        mask[17] = 200;
        var stroke = Path.Combine(dir, "stroke.png");
        MakeupSettingIo.WriteStroke(stroke, mask);
        Assert.Equal(mask, MakeupSettingIo.ReadStroke(stroke));
        // A 10-byte mask is not a full 16×16 mask, and WriteStroke throws ArgumentException for
        // it.
        Assert.Throws<ArgumentException>(() => MakeupSettingIo.WriteStroke(stroke, new byte[10]));
    }

    /// <summary>Face mesh positions (one vertex per corner) in the mesh axes, in cm.</summary>
    private static float[] FacePositions(Vector3[] landmarks)
    {
        // One vertex is written per triangle corner rather than per landmark, so a landmark shared
        // by several triangles appears several times. The vertex count equals
        // TriangleIndices.Length.
        var tri = FaceMeshTopology.TriangleIndices;
        var pos = new float[tri.Length * 3];
        for (int i = 0; i < tri.Length; i++)
        {
            // Each landmark is converted to mesh axes and then multiplied by 30.
            var p = FaceMorphBuilder.ToFaceMeshAxes(landmarks[tri[i]].X, landmarks[tri[i]].Y, landmarks[tri[i]].Z) * 30f;
            pos[i * 3] = p.X; pos[i * 3 + 1] = p.Y; pos[i * 3 + 2] = p.Z;
        }
        return pos;
    }

    [Fact]
    public void StandardMouthOpenMorphDropsTheChinAndKeepsTheForehead()
    {
        var expressions = StandardExpressions.Parse(File.ReadAllText(RawFile("standard_expressions.json")));
        var open = expressions.Single(e => e.Name == "mouthOpen");
        var pos = FacePositions(open.Neutral);
        // An identity index list matches the per-corner vertex layout of FacePositions.
        var indices = Enumerable.Range(0, FaceMeshTopology.TriangleIndices.Length).ToArray();
        var morph = FaceMorphBuilder.BuildOnFace("mouthOpen", open.Neutral, open.Target, pos, indices,
            new FaceMorphBuilder.FaceMorphOptions(), open.Extras);
        // Deltas are per corner, so the test takes the first corner that uses landmark 17, and for
        // the brow the first corner that uses landmark 9.
        int chin = Array.IndexOf(FaceMeshTopology.TriangleIndices, 17);
        int brow = Array.IndexOf(FaceMeshTopology.TriangleIndices, 9);
        // The chin corner must move more than 0.3 downward in y, while the brow corner's delta
        // stays under 0.01 in length.
        Assert.True(morph.FaceMeshDeltas[chin][1] < -0.3f);
        Assert.True(new Vector3(morph.FaceMeshDeltas[brow][0], morph.FaceMeshDeltas[brow][1], morph.FaceMeshDeltas[brow][2]).Length() < 0.01f);
        Assert.True(morph.NonZeroCount > 0);

        // the body under the chin follows the opened jaw; the body far away does not
        int chinLandmark = Array.IndexOf(FaceMeshTopology.TriangleIndices, 152);
        // Two body vertices are used. One is 1.5 below the chin corner (landmark 152); the other
        // is at (0, −60, 0).
        float[] body = [pos[chinLandmark * 3], pos[chinLandmark * 3 + 1] - 1.5f, pos[chinLandmark * 3 + 2], 0, -60, 0];
        var attached = FaceMorphBodyParts.Attach([morph], body, pos, out _);
        // Only body vertex 0, the one under the chin, gets the morph.
        Assert.Equal([0], attached[0].BodyIndices!);
    }

    [Fact]
    public void StandardExpressionsRejectAWrongPointCount()
    {
        // A single point where 468 are expected must be rejected with InvalidDataException.
        var bad = """{"neutral":{"landmarks":[0,0,0]},"expressions":[{"name":"x","landmarks":[0,0,0]}]}""";
        Assert.Throws<InvalidDataException>(() => StandardExpressions.Parse(bad));
    }

    [Fact]
    public void MouthInteriorMapsLipPointsIntoItsRectAndStampsIt()
    {
        var interior = MouthInterior.Parse(File.ReadAllText(RawFile("mouth_interior.json")));
        // Lip landmark 13 maps inside the mouth interior rectangle. Landmark 1 has no entry there.
        Assert.True(interior.TryGetUv(13, out float u, out float v));
        Assert.InRange(u, MouthInterior.UvRect.U0, MouthInterior.UvRect.U1);
        Assert.InRange(v, MouthInterior.UvRect.V0, MouthInterior.UvRect.V1);
        Assert.False(interior.TryGetUv(1, out _, out _));

        using var texture = new Image<Rgba32>(512, 512, new Rgba32(200, 160, 140, 255));
        using var mouth = Image.Load<Rgba32>(RawFile("mouth_interior.png"));
        MouthInterior.StampInto(texture, mouth);
        // After stamping, the texture pixel at landmark 13's uv (with v flipped) must equal the
        // mouth image's top-left pixel. The pixel at (400, 100) must keep the base colour.
        Assert.Equal(mouth[0, 0], texture[(int)(u * 512), (int)((1 - v) * 512)]);
        Assert.Equal(new Rgba32(200, 160, 140, 255), texture[400, 100]);
    }

    /// <summary>
    /// Builds a capture record holding each landmark's index, position and uv, a 256×256 frame, and
    /// the 16 matrix elements from M11 to M44 in row order. The matrix defaults to identity.
    /// </summary>
    private static JsonObject CaptureJson(Vector3[] landmarks, Matrix4x4? rotation = null)
    {
        var list = new JsonArray();
        for (int i = 0; i < landmarks.Length; i++)
        {
            FaceMeshUvTable.TryGetUv(i, out float u, out float v);
            list.Add(new JsonObject { ["index"] = i, ["x"] = landmarks[i].X, ["y"] = landmarks[i].Y, ["z"] = landmarks[i].Z, ["u"] = u, ["v"] = v });
        }
        var m = rotation ?? Matrix4x4.Identity;
        return new JsonObject
        {
            ["landmarks"] = list,
            ["frameWidth"] = 256, ["frameHeight"] = 256,
            ["facialTransformationMatrix"] = new JsonArray(
                m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
                m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44),
        };
    }

    [Fact]
    public async Task FrontalizerTurnsAYawedScanBackToTheFront()
    {
        var dir = Directory.CreateTempSubdirectory("front").FullName;
        // Turns the canonical face 25° about the y axis around (0.5, 0.5, 0) and records the same
        // rotation as the capture's matrix.
        var rot = Matrix4x4.CreateRotationY(25f * MathF.PI / 180f);
        var center = new Vector3(0.5f, 0.5f, 0f);
        var turned = CanonicalLandmarks().Select(p => Vector3.Transform(p - center, rot) + center).ToArray();
        var front = Path.Combine(dir, "Front.json");
        File.WriteAllText(front, CaptureJson(turned, rot).ToJsonString());
        var result = await FrontFrontalizer.TryGenerateFromFrontJsonAsync(front, Path.Combine(dir, "out.json"));
        Assert.True(result.Success, result.Message);
        var outPoints = JsonNode.Parse(File.ReadAllText(result.OutputPath!))!["landmarks"]!.AsArray();
        float Z(int i) => outPoints[i]!["z"]!.GetValue<float>();
        // Landmarks 33 and 263 differ in depth on a turned face. After frontalizing, that
        // difference must shrink to under a third of the turned value.
        Assert.True(MathF.Abs(Z(33) - Z(263)) < MathF.Abs(turned[33].Z - turned[263].Z) / 3);

        // A missing input file is reported through Success false rather than by throwing.
        var missing = await FrontFrontalizer.TryGenerateFromFrontJsonAsync(Path.Combine(dir, "none.json"), Path.Combine(dir, "x.json"));
        Assert.False(missing.Success);
    }

    [Fact]
    public async Task FiveViewsBakeAFaceAtlasAndAMissingViewFails()
    {
        var dir = Directory.CreateTempSubdirectory("atlas").FullName;
        var json = CaptureJson(CanonicalLandmarks());
        // All five poses share the same landmarks and one uniform photo colour, so the baked cheek
        // should come out near that colour.
        foreach (var pose in new[] { "Front", "Left45", "Right45", "Up20", "Down20" })
        {
            File.WriteAllText(Path.Combine(dir, pose + ".json"), json.ToJsonString());
            using var photo = new Image<Rgba32>(256, 256, new Rgba32(180, 120, 100, 255));
            photo.SaveAsPng(Path.Combine(dir, pose + ".png"));
        }
        // With a size of 256, the atlas must be 256 pixels wide.
        var result = await PoseTextureBaker.TryBakeAsync(dir, 256);
        Assert.True(result.Success, result.Message);
        using var atlas = Image.Load<Rgba32>(result.AtlasPngPath!);
        Assert.Equal(256, atlas.Width);
        var cheek = PixelAt(atlas, Uv(205));
        Assert.InRange(cheek.R, 170, 190);
        Assert.InRange(cheek.G, 110, 130);

        // With one pose image gone, the bake fails instead of building a partial atlas.
        File.Delete(Path.Combine(dir, "Up20.png"));
        Assert.False((await PoseTextureBaker.TryBakeAsync(dir, 256)).Success);
    }

    [Fact]
    public async Task FrontPhotoBakesAFaceTexture()
    {
        var dir = Directory.CreateTempSubdirectory("frontbake").FullName;
        File.WriteAllText(Path.Combine(dir, "Front.json"), CaptureJson(CanonicalLandmarks()).ToJsonString());
        using (var photo = new Image<Rgba32>(256, 256, new Rgba32(200, 150, 130, 255)))
            photo.SaveAsPng(Path.Combine(dir, "Front.png"));
        var outDir = Path.Combine(dir, "out");
        var (result, texturePath, summary) = await FrontTextureBaker.BakeCaptureDirectoryAsync(dir, outDir, new FrontTextureBaker.Options(TextureSize: 256));
        // More than 20% of the texture must be covered. The summary text is shown if this fails.
        Assert.True(result.CoveredFraction > 0.2, summary);
        Assert.True(File.Exists(Path.Combine(outDir, FrontTextureBaker.DecisionFileName)));
        using var texture = Image.Load<Rgba32>(texturePath);
        var cheek = PixelAt(texture, Uv(205));
        Assert.InRange(cheek.R, 190, 210);
        Assert.InRange(cheek.B, 120, 140);
        // The output folder holds no capture, so using it as the input throws
        // FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => FrontTextureBaker.BakeCaptureDirectoryAsync(outDir, dir, new FrontTextureBaker.Options()));
    }

    [Fact]
    public void KabschFitRecoversScaleRotationAndShift()
    {
        var a = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 2, 0), new Vector3(0, 0, 3), new Vector3(1, 1, 1) };
        var q = Quaternion.CreateFromYawPitchRoll(0.4f, -0.2f, 0.1f);
        // b = 2·R·a + (5, −1, 2). The fit must recover scale 2 to three decimals and map every a
        // within 1e-3 of its b.
        var b = a.Select(p => 2f * Vector3.Transform(p, q) + new Vector3(5, -1, 2)).ToArray();
        var fit = Similarity.Fit(a, b);
        Assert.Equal(2f, fit.Scale, 3);
        for (int i = 0; i < a.Length; i++) Assert.True(Vector3.Distance(b[i], fit.Apply(a[i])) < 1e-3f);
    }

    [Fact]
    public void FaceShapeFitMovesTheNoseAndRejectsAWrongMesh()
    {
        var lm = CanonicalLandmarks();
        var seed = FacePositions(lm);
        var normals = new float[seed.Length];
        // Every normal is set to +z, the third component of each triple.
        for (int i = 2; i < normals.Length; i += 3) normals[i] = 1f;
        var indices = Enumerable.Range(0, FaceMeshTopology.TriangleIndices.Length).ToArray();
        // Landmarks 1, 4 and 5 are moved 0.05 in −z. The nose corner's z in the result must then
        // differ from the seed by more than 0.3.
        var longNose = lm.Select((p, i) => i is 1 or 4 or 5 ? p with { Z = p.Z - 0.05f } : p).ToArray();
        var result = FaceShapeReplacer.Build(seed, normals, indices, longNose, new FaceShapeReplacer.Options());
        int nose = Array.IndexOf(FaceMeshTopology.TriangleIndices, 1);
        Assert.True(MathF.Abs(result.Positions[nose * 3 + 2] - seed[nose * 3 + 2]) > 0.3f);
        // A seed of only 30 floats does not match the topology, and Build throws
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => FaceShapeReplacer.Build(seed[..30], normals[..30], indices, lm, new FaceShapeReplacer.Options()));
    }

    [Fact]
    public void HeadContourMovesOnlyVerticesNearTheOval()
    {
        // a 3×1 strip of quads along x, the first column on the oval
        var pos = new List<float>();
        var tri = new List<int>();
        // Each column adds 4 vertices and 2 triangles, so column x spans x·10 to x·10 + 10 and the
        // strip covers x from 0 to 30.
        for (int x = 0; x < 3; x++)
        {
            float x0 = x * 10, x1 = x0 + 10;
            int b = pos.Count / 3;
            pos.AddRange([x0, 0, 0, x1, 0, 0, x1, 10, 0, x0, 10, 0]);
            tri.AddRange([b, b + 1, b + 2, b, b + 2, b + 3]);
        }
        var positions = pos.ToArray();
        var normals = Enumerable.Range(0, positions.Length).Select(i => i % 3 == 2 ? 1f : 0f).ToArray();
        // Both oval points lie on x = 0, at the first column's left edge, and each is pushed 1
        // toward +z.
        var oval = new[] { new Vector3(0, 0, 0), new Vector3(0, 10, 0) };
        var shift = new[] { new Vector3(0, 0, 1), new Vector3(0, 0, 1) };
        var result = HeadContourDeformer.Apply(positions, normals, tri.ToArray(), oval, shift, null, null, new HeadContourDeformer.Options(RadiusCm: 5f));
        // Vertex 0 sits on the oval and takes the full shift to z = 1. The last vertex, at x = 20,
        // is outside the 5 cm radius and keeps z = 0.
        Assert.Equal(1f, result.Positions[2], 3);
        Assert.Equal(0f, result.Positions[positions.Length - 1], 3);
        Assert.True(result.SeamCorners > 0);
    }

    [Fact]
    public void CollarBandFollowsTheFaceEdgeAndTakesItsSkin()
    {
        var lm = CanonicalLandmarks();
        var flat = FacePositions(lm);
        var face = Enumerable.Range(0, flat.Length / 3).Select(i => new Vector3(flat[i * 3], flat[i * 3 + 1], flat[i * 3 + 2])).ToList();
        var faceIndices = Enumerable.Range(0, face.Count).ToList();
        // UVs are given per corner to match the per-corner face vertices, with v flipped back to 1
        // − v.
        var uvs = FaceMeshTopology.TriangleIndices.Select(i => { var uv = Uv(i); return new Vector2(uv.X, 1f - uv.Y); }).ToList();
        // body: one triangle just outside the chin and one far away
        var chin = face[Array.IndexOf(FaceMeshTopology.TriangleIndices, 152)];
        // The first body triangle sits 2–3 below the chin corner, the second 80–81 below it. Only
        // the first triangle's three vertices must be within reach.
        var body = new List<Vector3> { chin + new Vector3(0, -2, 0), chin + new Vector3(1, -2, 0), chin + new Vector3(0, -3, 0),
            chin + new Vector3(0, -80, 0), chin + new Vector3(1, -80, 0), chin + new Vector3(0, -81, 0) };
        var unwrap = HeadCollarUnwrap.Build(body, [0, 1, 2, 3, 4, 5], face, faceIndices, new HeadCollarUnwrap.Options());
        // The ring is expected to hold exactly 36 points.
        Assert.Equal(36, unwrap.RingPoints);
        Assert.Equal(3, unwrap.VerticesInReach);

        var ring = HeadCollarUnwrap.RingUv(face, uvs, faceIndices);
        using var skin = new Image<Rgba32>(128, 128, new Rgba32(200, 150, 130, 255));
        // The band texture must be 64 wide when baked from the uniform skin.
        var baked = HeadCollarTextureBaker.Bake(skin, ring, 64, 16, new HeadCollarTextureBaker.Options());
        using var band = baked.Texture;
        Assert.Equal(64, band.Width);
        // BaseSkin.X is compared with the skin's red value 200. A value of 1 or less is first
        // scaled by 255, so a 0–1 or 0–255 result both pass.
        Assert.Equal(200f, baked.BaseSkin.X * (baked.BaseSkin.X <= 1f ? 255f : 1f), 0);
        // A ring of only two points throws ArgumentException.
        Assert.Throws<ArgumentException>(() => HeadCollarTextureBaker.Bake(skin, ring.Take(2).ToList(), 64, 16, new HeadCollarTextureBaker.Options()));
    }

    [Fact]
    public void MouthPartsBuildTeethThatFollowTheJaw()
    {
        var lm = CanonicalLandmarks();
        // Rest positions use the same axis change and ×30 scale as FacePositions.
        Vector3 Rest(int i) => FaceMorphBuilder.ToFaceMeshAxes(lm[i].X, lm[i].Y, lm[i].Z) * 30f;
        var picture = MouthParts.Picture.Parse(File.ReadAllText(RawFile("mouth_teeth.json")));
        var mouth = new MouthParts(i => Rest(i), picture);
        Assert.NotEmpty(mouth.Teeth.Indices);
        Assert.All(mouth.Teeth.Uv, t => Assert.InRange(t, 0f, 1f));
        // The jaw landmark is lowered by one unit in y while every other landmark stays at rest.
        // This must give a jaw drop over 0.5.
        mouth.Fill(i => i == MouthParts.JawLandmark ? Rest(i) - Vector3.UnitY : Rest(i));
        Assert.True(mouth.JawDropCm > 0.5f);
        // A null position for landmark 61 makes the constructor throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => new MouthParts(i => i == 61 ? null : Rest(i), picture));
    }

    [Fact]
    public void SpeedProbeTimesTheRegionTable()
    {
        // Only checks that the returned line mentions BoundsUv. No timing value is asserted.
        var line = SpeedProbe.Describe(Table());
        Assert.Contains("BoundsUv", line);
    }
}
