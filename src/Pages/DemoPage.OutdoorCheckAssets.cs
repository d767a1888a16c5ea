/*
 * Generates the procedural assets for an outdoor stage-set check and provides the helpers that
 * judge the built result. MakeOutdoorCheckAssets writes a sky panorama, a ground texture and a
 * tree prop (bark and leaf texture, GLB model, prop.json) into one set folder. The leaf layout and
 * the tree cards use fixed Random seeds, so they repeat from run to run. Once a set is built,
 * OsCheckBuilt inspects _scene.StageSet and tallies pass and fail through OsJudge. OsLookAsync
 * turns the camera, OsZoneFog reads the fog range, OsRowJumps measures banding in a screenshot,
 * and OsCopyDir and OsRewriteJson copy and edit set folders on disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NorroRia.Motion;
using NorroRia.Rbfx;
using Microsoft.Maui.Controls;
using RbfxMauiHost.Native;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    // 外出先チェック用の背景素材。手作業・写真は使わず、すべて手続きで作る。

    /// <summary>空の全周画像（2:1）。上半球は空と雲と遠景の稜線、下半球は地面色。方位の目印に赤と黄の縦線を入れる。</summary>
    private static void MakeProbeSky(string path, int w)
    {
        // Height is half the width for the 2:1 panorama, so w = 4096 gives a 4096×2048 image.
        int h = w / 2;
        using var img = new Image<Rgb24>(w, h);
        img.ProcessPixelRows(acc =>
        {
            for (int y = 0; y < h; y++)
            {
                Span<Rgb24> row = acc.GetRowSpan(y);
                float v = (y + 0.5f) / h;
                // v is the row centre in 0..1. Elevation runs linearly from +90 at the top,
                // through 0 at the middle row, to -90 at the bottom. For example, v = 0.25 gives
                // 45 and v = 0.75 gives -45.
                float elev = v < 0.5f ? (1f - v / 0.5f) * 90f : -(v - 0.5f) / 0.5f * 90f;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w;
                    float r, g, b;
                    // ridge is a horizon height in degrees. Its noise input depends only on u, so
                    // each column gets a single silhouette height.
                    float ridge = 1.2f + 3.2f * Fbm(u * 8f, 0.5f, 8, 0, 7, 4);
                    if (elev >= 0f)
                    {
                        // t rises from 0 at the horizon to 1 at the zenith. The 0.55 exponent
                        // pushes it up early: elevation 45 gives t ≈ 0.68 rather than 0.5.
                        float t = MathF.Pow(elev / 90f, 0.55f);
                        r = Lerp(0.82f, 0.26f, t);
                        g = Lerp(0.88f, 0.46f, t);
                        b = Lerp(0.95f, 0.86f, t);
                        float cloud = Fbm(u * 24f, v * 12f, 24, 0, 3, 5);
                        // Cloud cover is weighted by the noise over the 0.55–0.72 band and by
                        // elevation over 2–12 degrees, then scaled by 0.85. Because of that
                        // factor, cover never reaches the full cloud colour.
                        float cover = Smooth(0.55f, 0.72f, cloud) * Smooth(2f, 12f, elev) * 0.85f;
                        r = Lerp(r, 0.97f, cover);
                        g = Lerp(g, 0.97f, cover);
                        b = Lerp(b, 0.98f, cover);
                        // Below the ridge height the sky and cloud colour is replaced outright, so
                        // the distant tree line sits in front of any clouds.
                        if (elev < ridge)
                        {
                            // 地平の稜線（遠景の森）
                            float shade = 0.85f + 0.15f * Fbm(u * 200f, elev, 0, 0, 11, 3);
                            r = Lerp(0.4f, 0.74f, 0.45f) * shade;
                            g = Lerp(0.5f, 0.82f, 0.45f) * shade;
                            b = Lerp(0.42f, 0.9f, 0.45f) * shade;
                        }
                    }
                    else
                    {
                        float grain = 0.8f + 0.25f * Fbm(u * 300f, v * 150f, 0, 0, 5, 4);
                        // Under the horizon the ground colour carries fine grain, and haze blends
                        // it toward a pale colour across the first 8 degrees below the horizon.
                        float haze = Smooth(-8f, 0f, elev) * 0.5f;
                        r = Lerp(0.34f * grain, 0.7f, haze);
                        g = Lerp(0.44f * grain, 0.78f, haze);
                        b = Lerp(0.22f * grain, 0.8f, haze);
                    }
                    // Azimuth markers are drawn only from 1 degree below to 14 degrees above the
                    // horizon, and they override sky, ridge and ground there. Red sits at the
                    // image centre u = 0.5; yellow sits one twelfth of the width further on (30
                    // degrees). A half-width of 0.0015 is about 6 px each side at w = 4096.
                    if (elev > -1f && elev < 14f)
                    {
                        if (MathF.Abs(u - 0.5f) < 0.0015f)
                        {
                            r = 0.9f;
                            g = 0.1f;
                            b = 0.1f;
                        }
                        else if (MathF.Abs(u - 0.5833333f) < 0.0015f)
                        {
                            r = 0.95f;
                            g = 0.85f;
                            b = 0.1f;
                        }
                    }
                    // Each channel is clamped to 0..255 before the byte cast, and the cast
                    // truncates: 0.5 × 255 = 127.5 becomes 127.
                    row[x] = new Rgb24(
                        (byte)Math.Clamp(r * 255f, 0f, 255f),
                        (byte)Math.Clamp(g * 255f, 0f, 255f),
                        (byte)Math.Clamp(b * 255f, 0f, 255f));
                }
            }
        });
        img.SaveAsJpeg(path, new JpegEncoder { Quality = 85 });
    }

    /// <summary>地面のテクスチャ（1024 四方、継ぎ目なし）。草地と土の斑。</summary>
    private static void MakeProbeGround(string path)
    {
        using var img = new Image<Rgb24>(1024, 1024);
        img.ProcessPixelRows(acc =>
        {
            for (int y = 0; y < 1024; y++)
            {
                Span<Rgb24> row = acc.GetRowSpan(y);
                for (int x = 0; x < 1024; x++)
                {
                    // Unlike the sky, u and v have no half-pixel offset, so column 0 sits at
                    // exactly 0 and the last column falls just short of 1.
                    float u = x / 1024f;
                    float v = y / 1024f;
                    float patch = Fbm(u * 4f, v * 4f, 4, 4, 21, 3);
                    float detail = Fbm(u * 64f, v * 64f, 64, 64, 22, 2);
                    // dirt switches toward soil colour where the patch noise passes the 0.62–0.75
                    // band and stays grass elsewhere. detail then scales both by a shade factor
                    // starting at 0.75.
                    float dirt = Smooth(0.62f, 0.75f, patch);
                    float shade = 0.75f + 0.45f * detail;
                    float r = Lerp(0.3f, 0.45f, dirt) * shade;
                    float g = Lerp(0.46f, 0.38f, dirt) * shade;
                    float b = Lerp(0.18f, 0.25f, dirt) * shade;
                    row[x] = new Rgb24(
                        (byte)Math.Clamp(r * 255f, 0f, 255f),
                        (byte)Math.Clamp(g * 255f, 0f, 255f),
                        (byte)Math.Clamp(b * 255f, 0f, 255f));
                }
            }
        });
        img.SaveAsJpeg(path, new JpegEncoder { Quality = 85 });
    }

    /// <summary>木のテクスチャ（512 四方）。左 1/4 が樹皮、残りが透過付きの葉の塊。</summary>
    private static void MakeProbeLeaves(string path)
    {
        using var img = new Image<Rgba32>(512, 512);
        // A fixed seed keeps the 320 leaves in the same places on every run.
        var rnd = new Random(52);
        var leaves = Enumerable.Range(0, 320).Select(_ =>
        {
            double ang = rnd.NextDouble() * Math.PI * 2d;
            // Taking the square root of a uniform value spreads leaves evenly over the disc area
            // instead of crowding the centre. The disc has radius 165 around (320, 256) and spans
            // x 155–485, so it stays right of the bark strip.
            double rad = Math.Sqrt(rnd.NextDouble()) * 165d;
            return (X: 320f + (float)(rad * Math.Cos(ang)),
                    Y: 256f + (float)(rad * Math.Sin(ang)),
                    R: 7f + (float)rnd.NextDouble() * 9f,
                    Rot: (float)(rnd.NextDouble() * Math.PI),
                    Tone: 0.7f + (float)rnd.NextDouble() * 0.5f);
        }).ToArray();
        img.ProcessPixelRows(acc =>
        {
            for (int y = 0; y < 512; y++)
            {
                Span<Rgba32> row = acc.GetRowSpan(y);
                for (int x = 0; x < 512; x++)
                {
                    // Columns 0–127 are the opaque bark strip that the trunk UVs (u 0–0.25) map
                    // onto.
                    if (x < 128)
                    {
                        float bark = 0.7f + 0.5f * Fbm(x / 16f, y / 128f, 8, 4, 31, 3);
                        row[x] = new Rgba32((byte)(92f * bark), (byte)(66f * bark), (byte)(44f * bark), (byte)255);
                        continue;
                    }
                    // Pixels that no leaf covers stay fully transparent black.
                    var color = new Rgba32((byte)0, (byte)0, (byte)0, (byte)0);
                    foreach (var leaf in leaves)
                    {
                        float dx = x - leaf.X;
                        float dy = y - leaf.Y;
                        // A bounding-circle test rejects most leaves cheaply before the ellipse
                        // test.
                        if (dx * dx + dy * dy > leaf.R * leaf.R) continue;
                        float cos = MathF.Cos(leaf.Rot);
                        float sin = MathF.Sin(leaf.Rot);
                        float along = dx * cos + dy * sin;
                        float across = -dx * sin + dy * cos;
                        // The leaf is an ellipse with semi-axis R along Rot and R/2 across it,
                        // since R·R·0.25 is (R/2)². A later leaf in the array overwrites an
                        // earlier one, so the last hit wins.
                        if (along * along / (leaf.R * leaf.R) + across * across / (leaf.R * leaf.R * 0.25f) > 1f) continue;
                        color = new Rgba32((byte)(60f * leaf.Tone), (byte)(110f * leaf.Tone), (byte)(40f * leaf.Tone), (byte)255);
                    }
                    row[x] = color;
                }
            }
        });
        img.SaveAsPng(path);
    }

    /// <summary>木のモデル（GLB）。8 分割の幹と、葉を貼った 48 枚の板。</summary>
    private static byte[] MakeProbeTreeGlb()
    {
        var pos = new List<float>();
        var nor = new List<float>();
        var uv = new List<float>();
        // V appends one vertex to three parallel lists: 3 position floats, 3 normal floats and 2
        // UV floats. A vertex's index is therefore pos.Count / 3.
        void V(Vector3 p, Vector3 n, float u, float v)
        {
            pos.Add(p.X);
            pos.Add(p.Y);
            pos.Add(p.Z);
            nor.Add(n.X);
            nor.Add(n.Y);
            nor.Add(n.Z);
            uv.Add(u);
            uv.Add(v);
        }
        var idx = new List<uint>();

        // 幹：テクスチャの左 1/4（樹皮）を巻く
        for (int i = 0; i <= 8; i++)
        {
            // There are nine rings (i = 0..8), so the seam has two vertices at the same position,
            // with u 0 and u 0.25. Each step adds a bottom vertex (index 2i, radius 0.13, y 0, v
            // 1) and a top vertex (2i+1, radius 0.07, y 3.2, v 0).
            float a = i * MathF.PI * 2f / 8f;
            var dir = new Vector3(MathF.Cos(a), 0f, MathF.Sin(a));
            V(dir * 0.13f, dir, 0.25f * i / 8f, 1f);
            V(dir * 0.07f + new Vector3(0f, 3.2f, 0f), dir, 0.25f * i / 8f, 0f);
        }
        for (int i = 0; i < 8; i++)
        {
            // Each quad joins steps i and i+1 with triangles (2i, 2i+1, 2i+2) and (2i+2, 2i+1,
            // 2i+3). Eight quads give 48 indices over 18 vertices.
            uint b0 = (uint)(i * 2);
            idx.AddRange(new uint[] { b0, b0 + 1u, b0 + 2u, b0 + 2u, b0 + 1u, b0 + 3u });
        }

        // 葉の板：テクスチャの右 3/4
        var rnd = new Random(53);
        for (int i = 0; i < 48; i++)
        {
            // Card centres lie within ±1.2 in x and z and between 2.6 and 4.8 in y.
            var center = new Vector3(
                (float)(rnd.NextDouble() * 2d - 1d) * 1.2f,
                3.7f + (float)(rnd.NextDouble() * 2d - 1d) * 1.1f,
                (float)(rnd.NextDouble() * 2d - 1d) * 1.2f);
            float yaw = (float)(rnd.NextDouble() * Math.PI * 2d);
            float tilt = (float)((rnd.NextDouble() * 2d - 1d) * 0.7);
            var right = new Vector3(MathF.Cos(yaw), 0f, MathF.Sin(yaw)) * 0.7f;
            // up stays perpendicular to right and 0.7 long for any yaw and tilt. tilt, within ±0.7
            // rad, rotates the card about the right axis, and tilt 0 leaves it vertical.
            var up = new Vector3(-MathF.Sin(yaw) * MathF.Sin(tilt), MathF.Cos(tilt), MathF.Cos(yaw) * MathF.Sin(tilt)) * 0.7f;
            var normal = Vector3.Normalize(Vector3.Cross(right, up));
            // b0 is read before this card's vertices are added, so the first card starts at index
            // 18, after the trunk. Each card is a 1.4 × 1.4 square.
            uint b0 = (uint)(pos.Count / 3);
            // UV u runs from 0.25 to 1, so cards only ever sample the leaf region, never the bark
            // strip.
            V(center - right - up, normal, 0.25f, 1f);
            V(center + right - up, normal, 1f, 1f);
            V(center - right + up, normal, 0.25f, 0f);
            V(center + right + up, normal, 1f, 0f);
            idx.AddRange(new uint[] { b0, b0 + 1u, b0 + 2u, b0 + 2u, b0 + 1u, b0 + 3u });
        }
        // The mesh totals 18 + 48×4 = 210 vertices and 48 + 48×6 = 336 indices.
        return GlbWriter.Write(pos.ToArray(), nor.ToArray(), uv.ToArray(), idx.ToArray());
    }

    private static void OsLog(string m)
    {
        Log("[OutdoorSet] " + m);
    }

    private void OsJudge(bool ok, string what)
    {
        // _osOk and _osNg accumulate across calls and are never reset here.
        if (ok) _osOk++;
        else _osNg++;
        OsLog((ok ? "OK" : "NG") + " " + what);
    }

    private void OsCheckBuilt(string what, int trees)
    {
        // With no set, parts is empty, the tree count is 0 and stump is false, so the parts
        // judgement fails.
        var set = _scene.StageSet;
        var parts = set?.Parts.Select(p => p.Name).ToList() ?? new List<string>();
        int treeCount = set != null ? set.Props.Count(p => p.Item.Id == OsTreeId) : 0;
        bool stump = set != null && set.Props.Any(p => p.Key == "stump" && p.Item.Id == "chair_wood");
        string setId = set?.Set.Id;
        // && binds tighter than ||, so this passes for any non-null id starting with "set_", or
        // for an id equal to OsSetId.
        OsJudge(setId != null && setId.StartsWith("set_") || setId == OsSetId, what + "：セット " + setId);
        // trees is the expected number of OsTreeId props. The stump must be a prop keyed "stump"
        // using chair_wood, and SkyStats must be present.
        bool ok = parts.Contains("Sky") && parts.Contains("Floor") && treeCount == trees && stump && set?.SkyStats != null;
        OsJudge(ok, $"{what}：部品 {string.Join("・", parts.Where(p => !p.StartsWith("Prop_")))}＋物 {set?.Props.Count}（木 {treeCount}・椅子 {stump}）・三角形 {set?.Triangles}");
    }

    private async Task OsLookAsync(float azDeg, float elDeg)
    {
        // Camera following is switched back on and _lastCut and _uiView are cleared before waiting
        // frames. Only then does ProbeLookFrom apply the azimuth and elevation in degrees.
        _cameraFollowsScene = true;
        _lastCut = null;
        _uiView = null;
        await WaitFramesAsync(3, 3000);
        ProbeLookFrom(azDeg, elDeg);
    }

    /// <summary>シーンの Zone の霧の開始・終了距離。Zone が無ければ NaN。</summary>
    private static (float Start, float End) OsZoneFog()
    {
        // A nonzero return is treated as no Zone and yields NaN for both values. Only the Zone at
        // index 0 is read, and the return codes of the two fog getters are ignored.
        if (RbfxBridge.SceneGetComponentByTypeAt("Zone", 0u, out ulong zone) != 0)
            return (float.NaN, float.NaN);
        RbfxBridge.ZoneGetFogStart(zone, out float start);
        RbfxBridge.ZoneGetFogEnd(zone, out float end);
        return (start, end);
    }

    /// <summary>画面の左右の帯（中央を除く）の行平均色を取り、隣り合う行の段差の大きいものを報告する。</summary>
    private static string OsRowJumps(string png)
    {
        using var img = SixLabors.ImageSharp.Image.Load<Rgba32>(png);
        int w = img.Width;
        int h = img.Height;
        var rows = new (float R, float G, float B)[h];
        for (int y = 0; y < h; y++)
        {
            double r = 0d, g = 0d, b = 0d;
            int n = 0;
            for (int x = 0; x < w; x++)
            {
                // Columns strictly between 30% and 70% of the width are skipped. With w = 1000,
                // columns 0–300 and 700–999 are averaged, 602 in all.
                if (x > w * 0.3 && x < w * 0.7) continue;
                var px = img[x, y];
                r += px.R;
                g += px.G;
                b += px.B;
                n++;
            }
            rows[y] = ((float)(r / n), (float)(g / n), (float)(b / n));
        }
        var jumps = new List<(float Jump, int Row)>();
        for (int y = 0; y + 1 < h; y++)
        {
            // jump is the largest per-channel difference between the mean colours of rows y and
            // y+1, in 0–255 units. Row records the upper row of the pair.
            float jump = MathF.Max(MathF.Abs(rows[y + 1].R - rows[y].R),
                MathF.Max(MathF.Abs(rows[y + 1].G - rows[y].G), MathF.Abs(rows[y + 1].B - rows[y].B)));
            jumps.Add((jump, y));
        }
        var top = jumps.OrderByDescending(j => j.Jump).Take(3).ToList();
        // The report gives the three largest jumps and the count above 6. Invariant culture keeps
        // the decimal point fixed.
        return string.Create(CultureInfo.InvariantCulture,
            $"{w}×{h}・段差の上 3 つ {string.Join("・", top.Select(t => $"{t.Jump:0.0}（行 {t.Row}）"))}・6 を超える段 {jumps.Count(j => j.Jump > 6f)}");
    }

    private static void OsCopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Existing target files are overwritten, and subfolders are copied recursively. Files
        // already in the target that are absent from the source are left alone.
        foreach (string file in Directory.EnumerateFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        foreach (string dir in Directory.EnumerateDirectories(from))
            OsCopyDir(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    private static void OsRewriteJson(string path, Action<JsonObject> mutate)
    {
        // AsObject throws InvalidOperationException when the top-level JSON is not an object.
        // mutate edits the tree in place before it is written back.
        JsonObject obj = JsonNode.Parse(File.ReadAllText(path)).AsObject();
        mutate(obj);
        File.WriteAllText(path, obj.ToJsonString(NorroRia.Motion.StageSet.WriteOptions));
    }

    /// <summary>室外セットの素材（空・地面・木の物）を setDir の下に書き出す。</summary>
    private static void MakeOutdoorCheckAssets(string setDir)
    {
        // One CreateDirectory call creates setDir, props and the tree folder together.
        string propDir = Path.Combine(setDir, "props", OsTreeId);
        Directory.CreateDirectory(propDir);
        MakeProbeSky(Path.Combine(setDir, "sky.jpg"), 4096);
        MakeProbeGround(Path.Combine(setDir, "ground.jpg"));
        MakeProbeLeaves(Path.Combine(propDir, "leaves.png"));
        File.WriteAllBytes(Path.Combine(propDir, "model.glb"), MakeProbeTreeGlb());
        // The manifest names the model and texture by bare file name, matching the files written
        // beside it in propDir.
        var prop = new JsonObject
        {
            ["schema"] = "atoi-prop-1",
            ["id"] = OsTreeId,
            ["version"] = 1,
            ["display"] = new JsonObject
            {
                ["ja"] = "試しの木",
                ["en"] = "Check tree",
            },
            ["model"] = "model.glb",
            ["texture"] = "leaves.png",
            ["to_meters"] = 1.0,
            ["front_yaw_deg"] = 0,
            ["sizes"] = new JsonObject
            {
                ["small"] = 0.8,
                ["standard"] = 1.0,
                ["large"] = 1.2,
            },
            ["alpha_mask"] = true,
            ["two_sided"] = true,
        };
        File.WriteAllText(Path.Combine(propDir, "prop.json"), prop.ToJsonString(NorroRia.Motion.StageSet.WriteOptions));
    }
}
