/*
 * Developer probes on the studio host page. WriteMeadowSceneAsync rewrites a packaged narrated
 * scene to use the meadow set and seats its first actor on a log. OutdoorProbeAsync generates sky,
 * ground and leaf-card tree assets with the noise helpers, then runs each planned variant in turn:
 * it rewrites the probe set file, reloads the set catalog, rebuilds the stage, measures and
 * captures it. It shares page state (_uiSet, _running, _cameraFollowsScene, the catalogs) with the
 * renderer, and it always clears that state and deletes its probe folders at the end. MdBrightest
 * measures the brightest spot in a captured PNG.
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Services;

namespace NorroRia.Pages;

public partial class DemoPage : Rbfx.RbfxHostPage
{
    /// <summary>いちばん明るい画素の集まり：明るさ・中心（画の中心から -0.5〜0.5）・画素数。広がりは MdLastSpread に残す。</summary>
    static (float max, float cx, float cy, int count) MdBrightest(string png)
    {
        // Brightness is the plain sum R+G+B (0 to 765), not a weighted luminance.
        using var img = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(png);
        int w = img.Width, h = img.Height;
        var lum = new float[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var p = img[x, y];
                lum[y * w + x] = p.R + p.G + p.B;
            }
        float max = lum.Max();
        double sx = 0, sy = 0, sxx = 0, syy = 0;
        int n = 0;
        for (int i = 0; i < lum.Length; i++)
        {
            // Pixels within 6 of the maximum form the cluster. The maximum pixel always passes, so
            // n is at least 1.
            if (lum[i] < max - 6f) continue;
            sx += i % w; sy += i / w;
            sxx += (double)(i % w) * (i % w);
            syy += (double)(i / w) * (i / w);
            n++;
        }
        double mx = sx / n, my = sy / n;
        // Spread is the standard deviation, taken as E[x²] − mean², clamped at zero against
        // rounding and divided by image size. Example: cluster columns 10 and 12 in width 100 give
        // mean 11, E[x²] 122, variance 1 and spread 0.01.
        MdLastSpread = ((float)(Math.Sqrt(Math.Max(0, sxx / n - mx * mx)) / w),
                        (float)(Math.Sqrt(Math.Max(0, syy / n - my * my)) / h));
        // The centre is normalized around the image middle, so mean column 11 of width 100 gives
        // 0.11 − 0.5 = −0.39.
        return (max, (float)mx / w - 0.5f, (float)my / h - 0.5f, n);
    }

    async Task WriteMeadowSceneAsync()
    {
        string json;
        await using (var s = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync("scenes/demo_narrated.scene.json"))
        using (var r = new StreamReader(s)) json = await r.ReadToEndAsync();
        // The packaged scene may contain comments and trailing commas. AsObject requires the root
        // to be a JSON object.
        JsonObject scene = JsonNode.Parse(json, null, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
        }).AsObject();
        scene["schema"] = "atoi-scene-2";
        // The scene now points at the meadow set. Its set overrides and lights are dropped so the
        // set supplies the lighting.
        scene["set"] = new JsonObject { ["id"] = MdSetId };
        scene.Remove("set_overrides");
        scene.Remove("lights"); // 室内の試しの明かりをそのまま持ち込まない（セットの朝光を使う）
        JsonObject actor = scene["actors"][0].AsObject(); // 声の設定・台詞はそのまま
        // 丸太（幹）に腰かける
        actor["place"] = JsonNode.Parse("{ \"at_m\": [-1.2, -1.6], \"yaw_deg\": 0 }");
        // The actor gets a single slow move that sits on the log seat at time 1.0.
        actor["moves"] = JsonNode.Parse("[ { \"at\": 1.0, \"sit\": \"log/seat\", \"speed\": \"slow\" } ]");
        actor["garment_motion"] = "light";
        string path = SceneFilePath(MdScene);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The scene folder is created before the indented JSON is written, and the narration WAV
        // is copied next to it as narration.wav.
        await File.WriteAllTextAsync(path, scene.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        await using var w = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync("scenes/demo_narrated.narration.wav");
        await using (var dst = File.Create(Path.Combine(Path.GetDirectoryName(path), "narration.wav"))) await w.CopyToAsync(dst);
    }

    void OpLog(string m) => Log("[Outdoor] " + m);

    // ============================================================ 屋外の試し O-0
    //
    // 試しの空・草・葉の板の木を試し専用の置き場に作り、セットの組み方ごとに
    // fps・三角形・メモリを量って画を撮る。終わったら片づける。
    async Task OutdoorProbeAsync()
    {
        OpLog("===== 屋外の試し O-0 開始 =====");
        var inv = CultureInfo.InvariantCulture;
        string setDir = Path.Combine(Storage.AppStoragePaths.Sets, ProbeSetId);
        string treeDir = Path.Combine(Storage.AppStoragePaths.Props, ProbeTreeId);
        string shots = FreshShotDirectory("atoi_outdoor_probe");
        try
        {
            var sw = Stopwatch.StartNew();
            // The sky width comes from an environment variable and falls back to 4096 when it is
            // unset or not an integer. The sky image is skyW by skyW/2.
            int skyW = int.TryParse(Environment.GetEnvironmentVariable("ATOI_OUTDOOR_SKY"), out var w) ? w : 4096;
            await Task.Run(() =>
            {
                // Asset generation runs on the thread pool, off the UI thread.
                MakeProbeAssets(setDir, treeDir, skyW);
            });
            OpLog($"素材を作った：空 {skyW}×{skyW / 2}（{new FileInfo(Path.Combine(setDir, "sky.jpg")).Length / 1024} KB）・草 {new FileInfo(Path.Combine(setDir, "ground.jpg")).Length / 1024} KB・葉の板の木 glb {new FileInfo(Path.Combine(treeDir, "model.glb")).Length / 1024} KB・葉 {new FileInfo(Path.Combine(treeDir, "leaves.png")).Length / 1024} KB（{sw.ElapsedMilliseconds} ms）");

            // A prop-less version-1 probe set is written before the catalogs load, so the probe
            // set id is already in the set catalog.
            WriteProbeSet(setDir, "none", 0, version: 1);
            _propCatalog = await Motion.PropCatalog.LoadAsync(Log);
            _setCatalog = await Motion.StageSetCatalog.LoadAsync(Log);
            _uiSet = "room_plain";
            if (!await OpenSceneAsync()) { OpLog("NG 場面を開けなかった：" + StatusLabel.Text); return; }
            OpLog("場面 " + DefaultSceneId + " を開いた：" + Utilities.ProcessMemory.Describe());

            string cases = Environment.GetEnvironmentVariable("ATOI_OUTDOOR_CASES");
            // Each case is "kind[:count[:shared]]". An unset or empty variable uses the default
            // plan. Example: "card:40:shared" means kind card, 40 trees and shared prop materials.
            string[] plan = (cases != null && cases.Length > 0
                    ? cases
                    : "room_plain,studio_white,sky,heavy:10,heavy:20,heavy:40,card:10,card:20,card:40,card:80,card:40:shared")
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // Each rewrite of set.json carries a higher version than the previous one, starting
            // after the initial version 1.
            int ver = 2;
            var summary = new List<string>();
            foreach (var c in plan)
            {
                string[] k = c.Split(':');
                // The flag is set for every case, so any case without a third "shared" field turns
                // it off.
                Rbfx.StageSetBuilder.SharePropMaterials = k.Length > 2 && k[2] == "shared";
                double fps; int tris; int nParts;
                // Built-in sets are selected directly and the probe set file is left unchanged.
                if (k[0] is "room_plain" or "studio_white") { _uiSet = k[0]; }
                else
                {
                    // "sky" becomes kind "none". Without a count it writes zero props, leaving
                    // only sky and ground.
                    string kind = k[0] == "sky" ? "none" : k[0];
                    // A malformed count throws here, and the outer catch ends the whole probe.
                    int n = k.Length > 1 ? int.Parse(k[1], inv) : 0;
                    WriteProbeSet(setDir, kind, n, ver++);
                    _setCatalog = await Motion.StageSetCatalog.LoadAsync();
                    _uiSet = ProbeSetId;
                }
                var t0 = Stopwatch.StartNew();
                var warns = await ApplyStageSetAsync(_player?.Source);
                double buildMs = t0.Elapsed.TotalMilliseconds;
                foreach (var wn in warns) OpLog($"注（{c}）：" + wn);
                // Playback restarts from clock 0 with the scene camera, no remembered cut and no
                // user view, so every case starts the same way.
                _clock = 0;
                _cameraFollowsScene = true;
                _lastCut = null;
                _uiView = null;
                _running = true;
                // The first 2 s are not counted. FPS is the frame delta over the measured elapsed
                // time: 290 frames in 5.02 s gives 57.8.
                await Task.Delay(2000);
                long f0 = _frameCount;
                var fs = Stopwatch.StartNew();
                await Task.Delay(5000);
                double fps5 = (_frameCount - f0) / fs.Elapsed.TotalSeconds;
                (fps, tris, nParts) = (fps5, _scene.StageSet?.Triangles ?? 0, _scene.StageSet?.Parts.Count ?? 0);
                var mem = Utilities.ProcessMemory.Describe();
                string line = $"{c}：{fps:0.0} fps（5 秒）・組む {buildMs:0} ms・部品 {nParts}・セットの三角形 {tris}・{mem}";
                OpLog(line);
                summary.Add(line);
                // 固まりを抜けた見え方を残す（画面が止まった後）
                _running = false; await Task.Delay(300);
                foreach (var (tag, az, el) in new[] {
                        ("front", 0f, 6f), ("side", 70f, 12f), ("wide", 180f, 25f)})
                {
                    // With no stage set there is nothing to look at, so no shots are taken.
                    if (_scene.StageSet == null) break;
                    ProbeLookFrom(az, el);
                    // The new camera view must be rendered before capture, hence the frame wait
                    // and the extra delay.
                    await WaitFramesAsync(3, 3000);
                    await Task.Delay(512);
                    // Colons become underscores in the file name, for example
                    // card_40_shared_side.png.
                    string png = System.IO.Path.Combine(shots, c.Replace(':', '_') + "_" + tag + ".png");
                    // A failed capture is only logged, and the remaining views still run.
                    if (PcProof(png) == null) OpLog($"NG 画を撮れない（{c} {tag}）");
                }
                _cameraFollowsScene = true;
            }
            // After all cases the shared-material flag returns to its environment default, which
            // is on only for "1".
            Rbfx.StageSetBuilder.SharePropMaterials = Environment.GetEnvironmentVariable("ATOI_PROP_SHARED_MAT") == "1";
            OpLog("----- まとめ -----");
            foreach (var s in summary) OpLog(s);
            OpLog("画：" + shots);
        }
        catch (Exception ex) { OpLog($"NG 止まった：{ex}"); }
        finally
        {
            // Playback is stopped and the UI set cleared even after an exception. A folder that
            // cannot be deleted is only logged.
            _running = false;
            _uiSet = null;
            Rbfx.StageSetBuilder.SharePropMaterials = Environment.GetEnvironmentVariable("ATOI_PROP_SHARED_MAT") == "1";
            try
            {
                if (Directory.Exists(setDir)) Directory.Delete(setDir, recursive: true);
                if (Directory.Exists(treeDir)) Directory.Delete(treeDir, recursive: true);
                OpLog("試しのセットと物を消した");
            }
            catch (Exception ex) { OpLog("試しのセットと物を消せない：" + ex.Message); }
            OpLog("===== 屋外の試し O-0 終わり =====");
        }
    }

    /// <summary>
    /// The camera's current horizontal direction from the target is kept, and straight down −Z is
    /// used when the camera is above it. That direction is tilted by the elevation and the camera
    /// is set 9 m out. Example: at 25°, height = 1.2 + 9·sin25° ≈ 5.0 m. Elevation is already in
    /// the position, so ApplyPose gets 0.
    /// </summary>
    void ProbeLookFrom(float azDeg, float elDeg)
    {
        // カメラの方位・仰角へ見る。高さ1.2mの点を9m離れて見つめる。
        _cameraFollowsScene = false;
        var target = new Vector3(0, 1.2f, 0);
        var p = CurrentPose();
        var toward = new Vector3(p.Position.X - target.X, 0, p.Position.Z - target.Z);
        toward = toward.LengthSquared() > 1e-6f ? Vector3.Normalize(toward) : new Vector3(0, 0, -1);
        float el = elDeg * MathF.PI / 180f;
        var dir = toward * MathF.Cos(el) + new Vector3(0, MathF.Sin(el), 0);
        ApplyPose(new SceneCamera.Pose(target + dir * 9f, target), dAz: azDeg, dEl: 0f);
    }

    /// <summary>
    /// The fixed seed 51 makes layouts repeat across runs. Because each tree uses only earlier
    /// draws, the 20-tree layout is the first 20 trees of the 40-tree one.
    /// </summary>
    static void WriteProbeSet(string dir, string kind, int n, int version)
    {
        var props = new JsonObject();
        var rnd = new Random(51);
        // 丸い葉の板の木（並べて評価する）
        string item = kind == "heavy" ? "plant_large" : ProbeTreeId;
        float size = kind == "heavy" ? 1.12f : 1.0f;
        for (int i = 0; i < n; i++)
        {
            float x, z;   // 前景に1本は置く（視界が空だけになる比較をしない）
            if (i == 0) { x = -3; z = 4; }
            else
                // リングに散らす：内側（目線にかかる範囲）には置かない。くぐり抜けないように。
                while (true)
                {
                    // Candidates are drawn on a ring 4 to 25 m from the origin. Those inside the
                    // |x|<4, |z|<3 box or in the band z<−6, |x|<6 are redrawn. Example: r 10 at
                    // 180° gives x≈0, z=−10, which is rejected.
                    float r = 4f + (float)rnd.NextDouble() * 21f;
                    float th = (float)(rnd.NextDouble() * Math.PI * 2);
                    x = r * MathF.Sin(th);
                    z = r * MathF.Cos(th);
                    if (MathF.Abs(x) < 4f && MathF.Abs(z) < 3f) continue;   // 内側にはかからない
                    if (!(z < -6f && MathF.Abs(x) < 6f)) break;            // カメラの前はよける
                }
            // Keys run t00, t01, and so on, and positions are rounded to centimetres.
            props[$"t{i:00}"] = new JsonObject
            {
                ["item"] = item, ["at_m"] = new JsonArray(MathF.Round(x, 2), MathF.Round(z, 2)),
                ["yaw_deg"] = rnd.Next(0, 360), ["size"] = size > 1.1f ? "large" : "standard"
            };
        }
        // The set is an 80 m ground plane with the grass texture tiled every 200 cm, a 40 m radius
        // sky photo and no backdrop.
        var set = new JsonObject
        {
            ["schema"] = "atoi-set-2", ["id"] = ProbeSetId, ["version"] = version,
            ["display"] = new JsonObject { ["ja"] = "屋外の試し", ["en"] = "Outdoor probe" },
            ["lights"] = new JsonObject { ["default"] = "bright_studio" },   // 真昼の光で合わせて見る
            ["floor"] = new JsonObject
            {
                ["kind"] = "plane", ["size_m"] = new JsonArray(80, 80), ["color"] = new JsonArray(1.0, 1.0, 1.0),
                ["texture"] = "ground.jpg", ["repeat_cm"] = 200, ["roughness"] = 0.95
            },
            ["background"] = new JsonObject { ["kind"] = "none" },
            ["sky"] = new JsonObject
            {
                 ["photo"] = "sky.jpg",  ["radius_m"] = 40, ["horizon"] = 0.50, ["brightness"] = 1.0
            },
            ["props"] = props
        };
        Directory.CreateDirectory(dir);
        File.WriteAllText(System.IO.Path.Combine(dir, "set.json"), set.ToJsonString(StageSet.WriteOptions));
    }

    /// <summary>屋外の試しが使う素材（空の写真・草の写真・葉の板の木とその prop.json）を作る。</summary>
    static void MakeProbeAssets(string setDir, string treeDir, int skyW)
    {
        // The tree's prop.json marks the leaf texture as alpha-masked and two-sided, so the
        // cut-out cards render from both faces.
        Directory.CreateDirectory(setDir);
        Directory.CreateDirectory(treeDir);
        MakeProbeSky(Path.Combine(setDir, "sky.jpg"), skyW);
        MakeProbeGround(Path.Combine(setDir, "ground.jpg"));
        MakeProbeLeaves(Path.Combine(treeDir, "leaves.png"));
        File.WriteAllBytes(Path.Combine(treeDir, "model.glb"), MakeProbeTreeGlb());
        var prop = new JsonObject
        {
            ["schema"] = "atoi-prop-1", ["id"] = ProbeTreeId, ["version"] = 1,
            ["display"] = new JsonObject { ["ja"] = "試しの木", ["en"] = "Probe tree" },
            ["model"] = "model.glb", ["texture"] = "leaves.png", ["to_meters"] = 1.0,
            ["front_yaw_deg"] = 0,   // 葉の板は薄い——表から見る
            ["sizes"] = new JsonObject { ["small"] = 0.8, ["standard"] = 1.0, ["large"] = 1.2 },
            ["alpha_mask"] = true, ["two_sided"] = true
        };
        File.WriteAllText(Path.Combine(treeDir, "prop.json"), prop.ToJsonString(StageSet.WriteOptions));
    }

    /// <summary>
    /// The hash is deterministic per (x, y, seed) and wraps inside unchecked. The &gt;&gt;&gt;
    /// shifts are logical, so the sign bit is not smeared. The low 24 bits map to 0 to 1.
    /// </summary>
    static float Hash(int x, int y, int seed)
    {
        unchecked
        {
            int h = x * 374761393 + y * 668265263 + seed * 2147483647;
            h = (h ^ (h >>> 13)) * 1274126177; h ^= h >>> 16;
            return (h & 0xFFFFFF) / (float)0xFFFFFF;
        }
    }

    /// <summary>格子の値ノイズ（px・py は繰り返しの周期、0 以下なら繰り返さない）。</summary>
    static float Noise(float x, float y, int px, int py, int seed)
    {
        // W wraps an index into 0 to p−1, including negative ones: i = −1 with p = 4 gives 3. A
        // period of 0 or less means no wrap.
        static int W(int i, int p) => p <= 0 ? i : ((i % p) + p) % p;
        int ix = (int)MathF.Floor(x), iy = (int)MathF.Floor(y);
        float fx = x - ix, fy = y - iy;
        // The smoothstep fade keeps the slope continuous across cell edges.
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        float a = Hash(W(ix, px), W(iy, py), seed), b = Hash(W(ix + 1, px), W(iy, py), seed);
        float c = Hash(W(ix, px), W(iy + 1, py), seed), d = Hash(W(ix + 1, px), W(iy + 1, py), seed);
        // This is bilinear interpolation: the top edge is lerped, then it moves toward the lerped
        // bottom edge by fy. The result stays in 0 to 1.
        return a + (b - a) * fx + (c + (d - c) * fx - (a + (b - a) * fx)) * fy;
    }

    /// <summary>オクターブを重ねたノイズ（0〜1）。</summary>
    static float Fbm(float x, float y, int px, int py, int seed, int oct = 5)
    {
        // Each octave doubles the frequency and the period, which keeps tiling intact, and halves
        // the amplitude. Its seed is offset by the octave index. Dividing by the amplitude sum
        // (0.96875 for 5 octaves) keeps the result in 0 to 1.
        float sum = 0, amp = 0.5f, norm = 0;
        for (int o = 0; o < oct; o++)
        {
            sum += amp * Noise(x, y, px, py, seed + o);
            norm += amp;
            x *= 2; y *= 2; px *= 2; py *= 2;
            amp *= 0.5f;
        }
        return sum / norm;
    }

    static float Lerp(float a, float b, float t) => a + (b - a) * t;
    static float Smooth(float e0, float e1, float x)
    {
        // This is a clamped smoothstep: x halfway between e0 and e1 gives 0.5, and x outside the
        // range gives 0 or 1.
        float t = Math.Clamp((x - e0) / (e1 - e0), 0, 1);
        return t * t * (3 - 2 * t);
    }
}
