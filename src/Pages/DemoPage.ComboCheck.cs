/*
 * Runs one combination check end to end, or a cleanup when the combo name is "clean". Settings
 * come from environment variables: a song and lyric pair, a cast spec and optional limits. It
 * edits each actor's appearance and builds and opens the scene, then writes the choreography.
 * While the scene plays it copies every actor's shape and measures it on a background task, then
 * writes the sample and summary files. Any value over its line gets scene-camera and close-up
 * screenshots. Playback state (_clock, _running, _cameraFollowsScene) is shared with the render
 * loop, so steps here are paced with delays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Maui.Devices;
using NorroRia.Appearance;
using NorroRia.Audio;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using NorroRia.Utilities;
using NorroRia.Diagnostics;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// Errors are caught and logged rather than thrown. The closing marker is logged on every exit
    /// path, including the early returns after an NG line.
    /// </summary>
    private async Task RunComboCheckAsync()
    {
        var inv = CultureInfo.InvariantCulture;
        // The combo name picks the cleanup branch when it is "clean". Otherwise it becomes the
        // scene id, so running the same name twice targets the same "combo_<name>" scene.
        string combo = EnvOr("ATOI_COMBO", "combo");
        Log($"[Combo] ===== 組み合わせの確かめ 開始（{combo}）=====");
        try
        {
            if (combo == "clean")
            {
                // The scene root is taken as the parent of the directory for a dummy id. If that
                // parent is missing, nothing is deleted and the count logged is 0.
                string? root = Path.GetDirectoryName(SceneTemplate.SceneDir("x"));
                string[] old = Directory.Exists(root) ? Directory.GetDirectories(root, "combo_*") : Array.Empty<string>();
                foreach (string dir in old)
                {
                    Directory.Delete(dir, true);
                }
                Log($"[Combo] 片付け：場面 {old.Length} 個を消した（{string.Join("・", old.Select(Path.GetFileName))}）");
                return;
            }

            // ATOI_BRING_SONG has the form "song|lyrics", split at the first '|' only. With no
            // '|', the lyric path is empty, it resolves to ShotRoot itself, and File.Exists below
            // rejects it.
            string[] pair = EnvOr("ATOI_BRING_SONG", "").Split('|', 2);
            string song = pair[0];
            string lyr = pair.Length > 1 ? pair[1] : "";
            // Relative paths are resolved under ShotRoot; rooted paths are used as given.
            if (!Path.IsPathRooted(song))
            {
                song = Path.Combine(ShotRoot, song);
            }
            if (!Path.IsPathRooted(lyr))
            {
                lyr = Path.Combine(ShotRoot, lyr);
            }
            if (!File.Exists(song) || !File.Exists(lyr))
            {
                Log($"[Combo] NG 曲か歌詞が無い（{song}・{lyr}）");
                return;
            }

            bool measure = EnvOr("ATOI_COMBO_MEASURE", "1") != "0";
            // An absent or unparsable limit becomes infinity, so Math.Min later plays the whole
            // song.
            double seconds = double.TryParse(EnvOr("ATOI_COMBO_SECONDS", ""), NumberStyles.Float, inv, out double parsed) ? parsed : double.PositiveInfinity;
            string outDir = FreshShotDirectory("atoi_demo_bringcombo");
            // Each cast entry is "actorId" or "actorId:key=value,key=value". For example,
            // "sample_a2:wig=long,color=#FF0000" loads sample_a2, sets wig to "wig_long_headlocal"
            // and paints every garment #FF0000.
            string[] castSpecs = EnvOr("ATOI_COMBO_CAST", "sample_a1;sample_a2;sample_a3;sample_a4")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // Sample packs are only ensured when at least one entry names a sample_ actor. A
            // failed ensure stops the run before any actor lookup.
            bool needsSamples = castSpecs.Any(c => c.StartsWith("sample_", StringComparison.Ordinal));
            if (needsSamples && !await PackPrompt.EnsureSamplesAsync(this, null, Log))
            {
                Log("[Combo] NG 見本の 2 本目（男性）が無い");
                return;
            }

            var cast = new List<JsonObject>();
            var castNames = new List<string>();
            foreach (string spec in castSpecs)
            {
                // The spec splits at the first ':' only, so option values may contain further
                // colons.
                string[] parts = spec.Split(':', 2);
                ActorStore.Actor? actor = await ActorStore.FindAsync(parts[0]);
                if (actor == null)
                {
                    Log($"[Combo] NG 元のアクター「{parts[0]}」が無い");
                    return;
                }

                // The stored appearance is deep-cloned, so the edits below change only this run's
                // cast and not the saved actor.
                var look = (JsonObject)actor.Appearance.DeepClone();
                string? color = null;
                if (parts.Length > 1)
                {
                    foreach (string field in parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // A field without '=' gets an empty value. For example, "body" alone sets
                        // body to "".
                        string[] kv = field.Split('=', 2);
                        (string key, string value) = kv.Length == 2 ? (kv[0].Trim(), kv[1].Trim()) : (field.Trim(), "");
                        switch (key)
                        {
                            case "body":
                                look["body"] = value;
                                break;
                            case "wig":
                                // A bare wig name is wrapped into the wig_<name>_headlocal form. A
                                // name already ending in _headlocal is kept as is.
                                look["wig"] = value.EndsWith("_headlocal", StringComparison.Ordinal) ? value : $"wig_{value}_headlocal";
                                break;
                            case "garments":
                                // Garments are given with '+', as in "shirt+skirt". This replaces
                                // the whole garment list.
                                look["garments"] = new JsonArray(value.Split('+').Select(g => (JsonNode?)g).ToArray());
                                break;
                            case "drop":
                                // Removal runs over a ToList copy because items is changed while
                                // looping. If the appearance has no items array, drop does
                                // nothing.
                                if (look["items"] is JsonArray items)
                                {
                                    var ids = value.Split('+').ToHashSet();
                                    foreach (JsonNode? item in items.ToList())
                                    {
                                        if (ids.Contains(AppearanceItem.IdOf(item)))
                                        {
                                            items.Remove(item);
                                        }
                                    }
                                }
                                break;
                            case "color":
                                color = value;
                                break;
                            default:
                                Log($"[Combo] 知らない欄 {key}（読み飛ばす）");
                                break;
                        }
                    }
                }

                // Garment colours are rebuilt for exactly the final garment list, so colours of
                // garments no longer worn are discarded. Each garment takes the override colour
                // first, then its own old colour, then the fallback. The fallback is the first
                // non-empty old colour, else #C0C0C0.
                List<string> garments = (look["garments"] as JsonArray)?.Select(g => g?.GetValue<string>() ?? "").ToList() ?? new List<string>();
                var colors = look["garment_colors"] as JsonObject;
                string fallback = color
                    ?? colors?.Select(c => c.Value?.GetValue<string>()).FirstOrDefault(c => !string.IsNullOrEmpty(c))
                    ?? "#C0C0C0";
                var garmentColors = new JsonObject();
                foreach (string g in garments)
                {
                    garmentColors[g] = color ?? colors?[g]?.GetValue<string>() ?? fallback;
                }
                look["garment_colors"] = garmentColors;
                cast.Add(look);
                castNames.Add($"{parts[0]}（{look["body"]}・{look["wig"]}・{string.Join("+", garments)}）");
            }
            Log($"[Combo] 歌う人 {cast.Count} 人：{string.Join("／", castNames)}");

            // The lyric file's section marks are counted and checked against the cast size before
            // any scene is built; a mismatch stops the run.
            string? problem = SingerCountProblem(LyricSections.MarkCount(LyricSections.Parse(await File.ReadAllTextAsync(lyr))), cast.Count);
            if (problem != null)
            {
                Log($"[Combo] NG 歌う人：{problem}");
                return;
            }

            string id = "combo_" + combo;
            var swAll = Stopwatch.StartNew();
            // The scene is built on a pool thread, keeping the UI thread free during the long
            // build.
            BringSongOutcome outcome = await Task.Run(() => BringSongBuildAsync(song, lyr, id, null, null, null, cast));
            if (outcome.Stopped != null)
            {
                Log($"[Combo] NG 場面を作れない {outcome.Stopped}・{outcome.StoppedDetail}");
                return;
            }
            Log($"[Combo] 場面「{id}」を作った {swAll.Elapsed.TotalSeconds:0.0} 秒：{outcome.Scene.LengthSeconds:0.0} 秒・雰囲気 {outcome.Scene.ChoreoMood}・種 {outcome.Scene.ChoreoSeed}・並びの替え {string.Join("・", outcome.Scene.FormationSwaps)}");

            var swOpen = Stopwatch.StartNew();
            if (!await OpenSceneAsync(id))
            {
                Log($"[Combo] NG 場面を開けなかった：{StatusLabel.Text}");
                return;
            }
            // The logged head count is the crowd plus the main player.
            Log($"[Combo] 場面を開いた {swOpen.Elapsed.TotalSeconds:0.0} 秒（{_crowd.Count + 1} 人・{ModeLabel}）：{ProcessMemory.Describe()}");
            if (_player == null)
            {
                Log("[Combo] NG 場面が無い");
                return;
            }

            // The main player always comes first, followed by the crowd in order. Every later
            // per-time check requires one shape from each entry in this list.
            var actors = new List<(string Id, SceneAssembler Scene, ScenePlayer Player)> { (_player.ActorId, _scene, _player) };
            actors.AddRange(_crowd.Select(x => (x.Id, x.Scene, x.Player)));

            // Written with invariant culture and tabs, one row per segment, sorted by start time
            // within each actor.
            var choreo = new List<string> { "actor\tstart\tend\tmotion\tmirror\ttrack" };
            foreach (var (actorId, _, player) in actors)
            {
                foreach (ScenePlayer.Segment seg in player.Segments.OrderBy(x => x.Start))
                {
                    choreo.Add(string.Create(inv, $"{actorId}\t{seg.Start:0.000}\t{seg.End:0.000}\t{seg.Motion}\t{(seg.Mirror ? 1 : 0)}\t{seg.Track}"));
                }
            }
            await File.WriteAllLinesAsync(Path.Combine(outDir, "choreo.tsv"), choreo);

            // Playback length is the song length capped by ATOI_COMBO_SECONDS.
            double length = Math.Min(_player.LengthSeconds, seconds);
            // Camera follow is turned on and the cached cut, pose and view are cleared, so
            // playback starts from the scene camera at clock 0.
            _cameraFollowsScene = true;
            _lastCut = null;
            _lastScenePose = null;
            _uiView = null;
            _frameDts.Clear();
            var works = actors.Select(_ => new ComboProbe.Work()).ToList();
            var rows = new List<ComboProbe.Row>();
            int samples = 0;
            int skipped = 0;
            double copyMs = 0;
            // At most one measurement task runs at a time. While it is unfinished, new ticks are
            // counted as skipped, so rows is never added to from two tasks at once.
            Task? pending = null;
            _clock = 0;
            await Task.Delay(500);

            BeginFrameStats();
            _running = true;
            var swPlay = Stopwatch.StartNew();
            double played = 0;
            // Progress is logged each time scene time passes the next threshold, which then moves
            // forward by the same step.
            double nextReport = LiveSlidesFaceDeg;
            while (_running)
            {
                await Task.Delay(100);
                double t = _clock;
                // The loop ends when any of these holds: the clock is within 0.05 s of the end,
                // the clock has jumped back by more than 1 s, or wall time passes length + 60 s.
                if (t >= length - 0.05 || t < played - 1 || swPlay.Elapsed.TotalSeconds > length + 60)
                {
                    break;
                }
                played = t;
                if (t >= nextReport)
                {
                    Log(string.Create(inv, $"[Combo] {t:0} 秒・数えた {samples}・飛ばした {skipped}・{ProcessMemory.Describe()}"));
                    nextReport += LiveSlidesFaceDeg;
                }
                if (!measure)
                {
                    continue;
                }
                if (pending != null && !pending.IsCompleted)
                {
                    skipped++;
                    continue;
                }

                var sw = Stopwatch.StartNew();
                var shapes = new List<ComboProbe.Shape>();
                // Shape copies are taken on this thread, between frames, and timed as copyMs. The
                // slower measuring is then done off-thread on these copies.
                foreach (var (actorId, scene, _) in actors)
                {
                    ComboProbe.Shape? shape = scene.ComboShape(actorId, out string? why);
                    if (why != null)
                    {
                        Log($"[Combo] 形 {actorId}：{why}");
                    }
                    if (shape != null)
                    {
                        shapes.Add(shape);
                    }
                }
                copyMs += sw.Elapsed.TotalMilliseconds;
                // A tick counts only when every actor produced a shape; one missing shape skips
                // the whole tick.
                if (shapes.Count != actors.Count)
                {
                    skipped++;
                }
                else
                {
                    samples++;
                    // t and shapes are locals of this iteration, so the task measures exactly the
                    // snapshot just taken.
                    pending = Task.Run(() => rows.AddRange(ComboProbe.Measure(shapes, works, t)));
                }
            }

            _running = false;
            var stats = EndFrameStats();
            // The last measurement is awaited before rows is read below.
            if (pending != null)
            {
                await pending;
            }
            double[] dts = _frameDts.ToArray();
            (double memNow, double memPeak) = ProcessMemory.Read();
            // Frame times are in seconds. The 95% point is element (int)(n × 0.95) of the sorted
            // list, converted to ms. For n = 20 that is index 19, the slowest frame. With no
            // frames the result is NaN.
            double p95 = dts.Length == 0 ? double.NaN : dts.OrderBy(d => d).ElementAt((int)(dts.Length * 0.95)) * 1000;
            Log(string.Create(inv, $"[Combo] 流した {swPlay.Elapsed.TotalSeconds:0.0} 秒（場面 {played:0.0} 秒）：刻み 平均 {stats.Item5:0.0}ms（{(stats.Item5 > 0 ? 1000 / stats.Item5 : 0):0.0} fps）・95%点 {p95:0.0}ms・50ms 超え {dts.Count(d => d > 0.05)} 回・Tick 平均 {stats.Item2:0.00}ms／メモリ いま {memNow:0}MB・最大 {memPeak:0}MB"));
            Log("[Combo] " + DescribeTickDistribution());
            if (measure)
            {
                Log(string.Create(inv, $"[Combo] 数えた時刻 {samples}・飛ばした {skipped}・写す 1 回 平均 {(samples > 0 ? copyMs / samples : 0):0.0}ms・数える 1 人 平均 {(rows.Count > 0 ? rows.Average(r => r.Ms) : 0):0.0}ms"));
            }
            while (ComboProbe.DebugLines.TryDequeue(out string? line))
            {
                Log("[Combo] 調べ " + line);
            }

            // Rows are sorted by time, then actor. This makes the TSV stable, and MaxBy ties below
            // resolve to the earliest time.
            rows = rows.OrderBy(r => r.T).ThenBy(r => r.Actor, StringComparer.Ordinal).ToList();
            await File.WriteAllLinesAsync(
                Path.Combine(outDir, "samples.tsv"),
                rows.Select(ComboProbe.Tsv).Prepend("t\tactor\thair\thair_depth\thair_part\tcloth\tcloth_depth\tcloth_where\tstretch\tstretch_max\tstretch_garment\tarm\tarm_depth\tarm_where\tneighbor\tneighbor_depth\tneighbor_who\tms"));

            var overLine = new List<(string Actor, string Kind, ComboProbe.Row Row, double Value, Vector3 At, string Where)>();
            var perActor = new Dictionary<string, object>();
            foreach (var group in rows.GroupBy(r => r.Actor))
            {
                var list = group.ToList();
                // MaxBy returns the first maximum in list order, which here is the earliest time.
                ComboProbe.Row Worst(Func<ComboProbe.Row, double> key) => list.MaxBy(key)!;

                // Samples before 1 s form the standing baseline. Hair and cloth counts are judged
                // as rises above the lowest early value, or above 0 if there were no early
                // samples.
                var standing = list.Where(r => r.T < 1.0).ToList();
                int hairBase = standing.Count > 0 ? standing.Min(r => r.Hair) : 0;
                int clothBase = standing.Count > 0 ? standing.Min(r => r.Cloth) : 0;
                var hair = Worst(r => r.Hair);
                var cloth = Worst(r => r.Cloth);
                var stretch = Worst(r => r.Stretch);
                var arm = Worst(r => r.Arm);
                var neighbor = Worst(r => r.Neighbor);
                var clothDeep = Worst(r => r.ClothDepth);

                // Hair is flagged when its peak is at least 40 above baseline. For example,
                // baseline 12 and peak 55 gives 43.
                if (hair.Hair - hairBase >= 40)
                {
                    overLine.Add((group.Key, "H髪", hair, hair.Hair - hairBase, hair.HairAt, hair.HairPart));
                }
                // Cloth adds at most one entry per actor. A count rise of 40 or more wins;
                // otherwise a depth of 3 or more is reported.
                if (cloth.Cloth - clothBase >= 40)
                {
                    overLine.Add((group.Key, "C布", cloth, cloth.Cloth - clothBase, cloth.ClothAt, cloth.ClothWhere));
                }
                else if (clothDeep.ClothDepth >= 3f)
                {
                    overLine.Add((group.Key, "C布の深さ", clothDeep, clothDeep.ClothDepth, clothDeep.ClothAt, clothDeep.ClothWhere));
                }

                // The stretch median is element Count/2 of the sorted counts, the upper middle for
                // even counts. For [2,3,5,9], index 2 gives 5. Stretch is flagged by its jump
                // above this median, not by its raw value.
                int stretchMedian = list.Select(r => r.Stretch).OrderBy(s => s).ElementAt(list.Count / 2);
                var stretchJump = Worst(r => r.Stretch - stretchMedian);
                if (stretchJump.Stretch - stretchMedian >= StreamMaxFill)
                {
                    overLine.Add((group.Key, "S伸び", stretchJump, stretchJump.Stretch - stretchMedian, stretchJump.StretchAt, stretchJump.StretchGarment));
                }
                // Arm and neighbour use absolute thresholds (20 and 1) with no baseline.
                if (arm.Arm >= 20)
                {
                    overLine.Add((group.Key, "A腕", arm, arm.Arm, arm.ArmAt, arm.ArmWhere));
                }
                if (neighbor.Neighbor >= 1)
                {
                    overLine.Add((group.Key, "N隣", neighbor, neighbor.Neighbor, neighbor.NeighborAt, neighbor.NeighborWho));
                }

                // Per-actor figures for summary.json. Depths are rounded to 2 places and the
                // stretch ratio to 3.
                perActor[group.Key] = new Dictionary<string, object>
                {
                    ["hair_base"] = hairBase,
                    ["hair_max"] = hair.Hair,
                    ["hair_max_t"] = hair.T,
                    ["hair_depth_max"] = Math.Round((double)list.Max(r => r.HairDepth), 2),
                    ["cloth_base"] = clothBase,
                    ["cloth_max"] = cloth.Cloth,
                    ["cloth_max_t"] = cloth.T,
                    ["cloth_depth_max"] = Math.Round((double)clothDeep.ClothDepth, 2),
                    ["cloth_depth_t"] = clothDeep.T,
                    ["cloth_where"] = clothDeep.ClothWhere,
                    ["stretch_median"] = stretchMedian,
                    ["stretch_max_edges"] = stretch.Stretch,
                    ["stretch_t"] = stretch.T,
                    ["stretch_ratio_max"] = Math.Round((double)list.Max(r => r.StretchMax), 3),
                    ["arm_max"] = arm.Arm,
                    ["arm_t"] = arm.T,
                    ["arm_where"] = arm.ArmWhere,
                    ["neighbor_max"] = neighbor.Neighbor,
                    ["neighbor_t"] = neighbor.T,
                    ["neighbor_who"] = neighbor.NeighborWho,
                };

                Log(string.Create(inv, $"[Combo] {group.Key}：髪 立ち {hairBase}→最大 {hair.Hair}（{hair.T:0.0} 秒 {hair.HairPart}）・布 立ち {clothBase}→最大 {cloth.Cloth}（{cloth.T:0.0} 秒）深さ最大 {clothDeep.ClothDepth:0.0}cm（{clothDeep.ClothWhere}）・伸び {stretch.Stretch} 本（{stretch.T:0.0} 秒 {stretch.StretchGarment} 最大 {list.Max(r => r.StretchMax):0.00} 倍）・腕 {arm.Arm}（{arm.T:0.0} 秒 {arm.ArmWhere}）・隣 {neighbor.Neighbor}（{neighbor.T:0.0} 秒 {neighbor.NeighborWho}）"));
            }

            foreach (var o in overLine)
            {
                Log(string.Create(inv, $"[Combo] 線を越えた {o.Actor} {o.Kind}：{o.Value:0.#}（{o.Row.T:0.0} 秒・{o.Where}）"));
            }

            // Values are plain objects and lists, so JsonSerializer writes them as nested JSON.
            var summary = new Dictionary<string, object>
            {
                ["combo"] = combo,
            };
            summary["where"] = $"{DeviceInfo.Current.Model}・{DeviceInfo.Current.Platform} {DeviceInfo.Current.VersionString}";
            summary["cast"] = castNames;
            summary["scene_id"] = id;
            summary["length_s"] = Math.Round(_player.LengthSeconds, 2);
            summary["played_s"] = Math.Round(played, 2);
            summary["mood"] = outcome.Scene.ChoreoMood;
            summary["seed"] = outcome.Scene.ChoreoSeed;
            summary["measure"] = measure;
            summary["frame_avg_ms"] = Math.Round(stats.Item5, 2);
            // fps is derived from the mean frame time and is 0 when that mean is not positive.
            summary["fps"] = stats.Item5 > 0 ? Math.Round(1000 / stats.Item5, 1) : 0d;
            summary["frame_p95_ms"] = double.IsNaN(p95) ? 0d : Math.Round(p95, 1);
            summary["frames_over_50ms"] = dts.Count(d => d > 0.05);
            summary["tick_avg_ms"] = Math.Round(stats.Item2, 2);
            summary["memory_peak_mb"] = Math.Round(memPeak);
            summary["memory_end_mb"] = Math.Round(memNow);
            summary["samples"] = samples;
            summary["skipped"] = skipped;
            summary["actors"] = perActor;
            summary["over_line"] = overLine.Select(o => new Dictionary<string, object>
            {
                ["actor"] = o.Actor,
                ["kind"] = o.Kind,
                ["t"] = o.Row.T,
                ["value"] = o.Value,
                ["where"] = o.Where,
            }).ToList();

            await File.WriteAllTextAsync(
                Path.Combine(outDir, "summary.json"),
                JsonSerializer.Serialize(summary, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));

            // Shots are on unless ATOI_COMBO_SHOTS is "0". One group of shots is taken per
            // over-line entry, up to the limit given to Take.
            if (EnvOr("ATOI_COMBO_SHOTS", "1") != "0")
            {
                foreach (var o in overLine.Take(VideoTickMs))
                {
                    var owner = actors.First(a => a.Id == o.Actor);
                    string name = string.Create(inv, $"{o.Actor}_{o.Kind}_{o.Row.T:000.0}");
                    // Playback is stopped and the clock set to the sample time. The wait lets the
                    // frame at that moment render with the scene camera before it is saved.
                    _running = false;
                    _clock = o.Row.T;
                    _cameraFollowsScene = true;
                    _lastCut = null;
                    _lastScenePose = null;
                    _uiView = null;
                    await Task.Delay(900);
                    SaveShot(outDir, name + "_場面のカメラ");

                    // Anchors are taken shifted to that time, or the current ones if none. With no
                    // anchors there is no pose, and a fixed direction is used below.
                    SceneCamera.Anchors? anchors = Shifted(_player.ActorId, _camAnchors, o.Row.T) ?? AnchorsNow;
                    SceneCamera.Pose? pose = anchors == null
                        ? null
                        : _player.CameraAt(o.Row.T, anchors, _views, FrameAspect, CurrentBackdrop());
                    // The point is stored local to its owner and converted to world space. If
                    // conversion fails, only the scene-camera shot is kept for this entry.
                    Vector3? at = owner.Scene.ComboLocalToWorldM(o.At);
                    if (at is not Vector3 target)
                    {
                        continue;
                    }

                    _cameraFollowsScene = false;
                    // toward points from the look point back to the camera, so the first close-up
                    // comes in along the scene camera's own line of sight.
                    Vector3 toward = pose is SceneCamera.Pose p
                        ? Vector3.Normalize(p.Position - p.Look)
                        : new Vector3(0f, ArScaleMin, 1f);
                    // (z, 0, -x) lies flat and at right angles to toward in the ground plane,
                    // giving a side view. The other views are raised a little, and the last one
                    // looks from the opposite side.
                    Vector3 side = Vector3.Normalize(new Vector3(toward.Z, 0f, -toward.X));
                    var angles = new[]
                    {
                        ("寄る", toward),
                        ("横から", Vector3.Normalize(side + new Vector3(0f, 0.15f, 0f))),
                        ("後ろから", Vector3.Normalize(-toward + new Vector3(0f, PlaceStepM, 0f))),
                    };
                    // Each view places the camera 0.75 units from the point, looking at it, and
                    // waits 500 ms before saving.
                    foreach (var (label, dir) in angles)
                    {
                        ApplyPose(new SceneCamera.Pose(target + dir * 0.75f, target), 0f, 0f);
                        await Task.Delay(500);
                        SaveShot(outDir, name + "_" + label);
                    }
                }
            }

            // Camera follow is restored so normal viewing resumes after the close-ups.
            _cameraFollowsScene = true;
            MakeShotsReadable();
            Log("[Combo] 出力：" + outDir);
        }
        catch (Exception ex)
        {
            // The stack trace is logged in full; the method itself never throws.
            Log($"[Combo] NG {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        }
        finally
        {
            Log($"[Combo] ===== 組み合わせの確かめ 終了（{combo}）=====");
        }
    }
}
