/*
 * Renders the scene at chosen clock times and keeps a frame only when RbfxBridge.SaveVisualProof
 * returns 0 and the proof image exists, copying it into an output folder. PoseSweep repeats this
 * over azimuths to collect pose arrays per time, which PoseDeviation compares element by element
 * against a reference sweep. VideoCapture walks a list of times, saves frames and folds per-frame
 * garment, skin, ornament, hand, pick and exposure diagnostics into logged extremes and a closing
 * summary. The remaining classes are small holders that carry the page, culture, skin, layers and
 * masks into helpers for formatting, bone lookup and hidden-body checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NorroRia.Bake;
using NorroRia.Motion;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Utilities;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    private sealed partial class PoseSweep
    {
        /// <summary>
        /// For each azimuth it frames "full_body" at that angle with zero elevation and waits
        /// 512 ms, then for each time sets scope.page._clock, waits 150 ms and stores
        /// scope.readPose() under that time. The dictionary is keyed by time alone, so every azimuth
        /// writes the same keys and the returned map holds the last azimuth's values. The image
        /// file names carry both time and azimuth, so images from every azimuth are kept.
        /// </summary>
        internal async Task<Dictionary<double, float[]>> CapturePosesAsync(string tag)
        {
            var captured = new Dictionary<double, float[]>();
            foreach (double az in azs)
            {
                scope.page.FrameCut("full_body", (float)az, 0f);
                await Task.Delay(512);
                foreach (double t in times)
                {
                    scope.page._clock = t;
                    await Task.Delay(150);
                    captured[t] = scope.readPose();
                    if (RbfxBridge.SaveVisualProof() == 0 && File.Exists(scope.source))
                    {
                        // With t = 1.5, az = 90 and tag "ref", the name is "t01.50_az90_ref.png";
                        // an existing file of that name is replaced.
                        File.Copy(scope.source, Path.Combine(scope.root, $"t{t.ToString("00.00", scope.inv)}_az{az:0}_{tag}.png"), overwrite: true);
                    }
                }
            }
            return captured;
        }
    }

    private sealed class PoseDeviation
    {
        internal Dictionary<double, float[]> poses;

        internal PoseSweep sweep;

        /// <summary>
        /// Takes the largest absolute element difference at time t; for example reference [0, 1]
        /// against [0.5, 0.8] gives 0.5. Zip stops at the shorter array, a missing key throws
        /// KeyNotFoundException, and an empty pair of arrays makes Max throw.
        /// </summary>
        internal float MaxDifference(double t)
        {
            return sweep.reference[t].Zip(poses[t], (float x, float y) => Math.Abs(x - y)).Max();
        }
    }

    private sealed class ValueParsing
    {
        /// <summary>
        /// Culture used by both parsers, so decimal separators do not depend on the machine's
        /// locale.
        /// </summary>
        internal CultureInfo inv;

        internal DemoPage page;

        internal double ParseDouble(string x)
        {
            return double.Parse(x, inv);
        }

        internal float ParseFloat(string x)
        {
            return float.Parse(x, inv);
        }

        /// <summary>
        /// Returns the midpoint of slice k when the clip is cut into six equal slices: for a 12 s
        /// clip, k = 0..5 gives 1, 3, 5, 7, 9 and 11 s.
        /// </summary>
        internal double SampleTime(int k)
        {
            return page._player.LengthSeconds * (k + 0.5) / 6.0;
        }
    }

    private sealed class PokeReport
    {
        internal BodySeedSkin.Result skin;

        internal BodyPoses poses;

        internal List<BakeCheck.Layer> layers;

        internal bool[] hiddenBody;

        internal ValueParsing parsing;

        internal BakeCheck.Result Measure()
        {
            return BakeCheck.Measure(skin, poses, layers, 2, null, hiddenBody);
        }

        /// <summary>
        /// Turns a frame index into seconds after the lead-in: with LeadIn 10 and Dt 0.02, frame 40
        /// gives "0.60". A negative index gives an empty string, so a missing worst frame leaves
        /// the parentheses in PokeLine empty.
        /// </summary>
        internal string FrameSeconds(int f)
        {
            if (f >= 0)
            {
                return ((f - poses.LeadIn) * poses.Dt).ToString("0.00", parsing.inv);
            }
            return "";
        }

        /// <summary>
        /// One log line per poke statistic: frames with pokes over all frames, the total count, the
        /// worst count and its time, and the deepest depth in cm.
        /// </summary>
        internal string PokeLine((string secs, BakeCheck.Poke stat) c)
        {
            return $"{c.secs}: 時刻 {c.stat.FramesWithPoke}/{c.stat.Frames} 延べ {c.stat.Total} 最大 {c.stat.WorstCount}（{FrameSeconds(c.stat.WorstFrame)}秒）最深 {c.stat.WorstDepthCm:0.00}cm";
        }
    }

    private sealed class VideoCapture
    {
        internal CultureInfo inv;

        internal double from;

        internal double fps;

        internal DemoPage page;

        internal string fixedFrame;

        internal List<double> times;

        internal int waitMs;

        internal float az;

        internal string source;

        internal bool vtNames;

        /// <summary>
        /// Both parsers read with the stored culture; a malformed string throws FormatException.
        /// </summary>
        internal double ParseFirst(string x)
        {
            return double.Parse(x, inv);
        }

        internal double ParseSecond(string x)
        {
            return double.Parse(x, inv);
        }

        /// <summary>
        /// Time of frame i counted from the start time: from = 2, fps = 30 and i = 15 give 2.5 s.
        /// </summary>
        internal double FrameTime(int i)
        {
            return from + i / fps;
        }

        /// <summary>
        /// For each time it sets the page clock, waits, optionally reframes on a tracked actor,
        /// waits again after a camera cut, then saves the frame and gathers diagnostics. Maxima are
        /// tracked together with the time they occurred and logged once after the loop.
        /// </summary>
        internal async Task SaveFramesAsync(string outDir, string label)
        {
            int saved = 0;
            long exposedSum = 0L;
            int exposedMax = 0;
            double exposedMaxAt = 0.0;
            float sinkMax = 0f;
            float floatMax = 0f;
            double sinkAt = 0.0;
            double floatAt = 0.0;
            int insideMax = 0;
            int vertexCount = 0;
            int detailFrames = 0;
            var lowest = new Dictionary<string, (float MinCm, double AtTime, string Line)>();
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Clearing _lastCut lets a cut chosen during the very first wait count as a change and
            // get the extra load delay.
            page._lastCut = null;
            // Tracking needs both the "portrait" frame and ATOI_VIDEO_TRACK set to "1"; when
            // ATOI_VIDEO_ACTOR is set, only its first comma-separated id is kept.
            bool track = fixedFrame == "portrait" && Environment.GetEnvironmentVariable("ATOI_VIDEO_TRACK") == "1";
            if (track)
            {
                string actor = Environment.GetEnvironmentVariable("ATOI_VIDEO_ACTOR");
                if (actor != null && actor.Length > 0)
                {
                    page._hatActorId = actor.Split(',')[0].Trim();
                }
            }
            foreach (double t in times)
            {
                page._running = false;
                ScenePlayer.CameraCut previousCut = page._lastCut;
                page._clock = t;
                await Task.Delay(waitMs);
                if (track)
                {
                    // Reframes on the azimuth the tracked target faces plus the az offset; a null
                    // facing counts as 0, which leaves only az. A second wait follows the new cut.
                    page.FrameCut(fixedFrame, page.FacingAzimuthDeg(page.HatTarget()).GetValueOrDefault() + az, 0f);
                    await Task.Delay(waitMs);
                }
                // This is a reference comparison, so any new cut object set during the waits earns
                // the extra 512 ms delay, even if its values match the previous
                // cut.
                if (!ReferenceEquals(previousCut, page._lastCut))
                {
                    await Task.Delay(512);
                }
                // A frame that fails here is skipped entirely: no file, no diagnostics, and saved
                // stays unchanged.
                if (RbfxBridge.SaveVisualProof() == 0 && File.Exists(source))
                {
                    // With vtNames the name comes from the time (t = 1.5 gives "t01.50.png");
                    // otherwise it comes from the saved count, so skipped frames leave no gaps in
                    // f_00000.png, f_00001.png and so on.
                    File.Copy(source, Path.Combine(outDir, vtNames ? ("t" + t.ToString("00.00", inv) + ".png") : $"f_{saved:D5}.png"), overwrite: true);
                    saved++;
                    string liveNote = page._scene.LiveNote;
                    // Without vtNames the live note is logged only when saved modulo
                    // 10 is 1, which thins it out over long runs.
                    if (liveNote != null && liveNote.Length > 0 && (vtNames || saved % 10 == 1))
                    {
                        Log($"[Video] t={t:0.00} 揺れ骨：{liveNote}");
                    }
                    // Item1 and Item2 keep their largest values together with their times, Item3
                    // keeps its maximum, and Item5 is overwritten, so the summary shows the last
                    // frame's vertex count.
                    if (page._scene.JacketDetailsStats() is { } stats)
                    {
                        if (stats.Item1 > sinkMax)
                        {
                            sinkMax = stats.Item1;
                            sinkAt = t;
                        }
                        if (stats.Item2 > floatMax)
                        {
                            floatMax = stats.Item2;
                            floatAt = t;
                        }
                        insideMax = Math.Max(insideMax, stats.Item3);
                        vertexCount = stats.Item5;
                        detailFrames++;
                        if (vtNames)
                        {
                            Log($"[Video] t={t:0.00} 上着の細部：{page._scene.JacketDetailsMeasure()}");
                        }
                        string parts = page._scene.JacketDetailsParts();
                        if (parts != null && parts.Length > 0)
                        {
                            if (vtNames)
                            {
                                Log($"[Video] t={t:0.00} 上着の細部（部位）：{parts}");
                            }
                            // Each '／'-separated part is keyed by the text before its first space,
                            // and "最小 <n>cm" gives its minimum: "A 最小 -0.35cm" yields key "A" and
                            // -0.35. Only a strictly lower value replaces an entry, so on ties the
                            // earliest time wins.
                            foreach (string part in parts.Split('／'))
                            {
                                string key = part.Split(' ')[0];
                                Match match = Regex.Match(part, "最小 (-?[0-9.]+)cm");
                                if (match.Success && float.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float cm) && (!lowest.TryGetValue(key, out var prior) || cm < prior.MinCm))
                                {
                                    lowest[key] = (cm, t, part);
                                }
                            }
                        }
                    }
                    if (vtNames)
                    {
                        string ornamentNote = page.OrnamentBodyNote();
                        if (ornamentNote != null && ornamentNote.Length > 0)
                        {
                            Log($"[Video] t={t:0.00} 飾りと体：{ornamentNote}");
                        }
                    }
                    if (vtNames)
                    {
                        string puffNote = page.PuffBodyNote(t, null, "");
                        if (puffNote != null && puffNote.Length > 0)
                        {
                            Log($"[Video] t={t:0.00} パフと体：{puffNote}");
                        }
                    }
                    if (vtNames && PuffAllActors)
                    {
                        foreach (ExtraActor item in page._crowd)
                        {
                            string actorPuffNote = page.PuffBodyNote(t, item.Scene, "（" + item.Id + "）");
                            if (actorPuffNote != null && actorPuffNote.Length > 0)
                            {
                                Log($"[Video] t={t:0.00} パフと体（{item.Id}）：{actorPuffNote}");
                            }
                        }
                    }
                    if (vtNames)
                    {
                        string handNote = page.HandTierNote();
                        if (handNote != null && handNote.Length > 0)
                        {
                            Log($"[Video] t={t:0.00} 手と段：{handNote}");
                        }
                    }
                    if (vtNames && SkinDiag)
                    {
                        page.SkinShowLog(t, page._scene, "a1");
                        foreach (ExtraActor item in page._crowd)
                        {
                            page.SkinShowLog(t, item.Scene, item.Id);
                        }
                    }
                    if (vtNames && SkirtGapOn)
                    {
                        page.SkirtGapLog(t);
                    }
                    if (vtNames)
                    {
                        string pick = Environment.GetEnvironmentVariable("ATOI_PICK");
                        if (pick != null && pick.Length > 0)
                        {
                            // ATOI_PICK holds ";"-separated "x,y" integer pairs such as
                            // "100,200;640,360"; a malformed pair makes int.Parse throw.
                            List<(int, int)> targets = pick.Split(';', StringSplitOptions.RemoveEmptyEntries).Select((string x) => x.Split(',')).Select((string[] x) => (int.Parse(x[0]), int.Parse(x[1]))).ToList();
                            if (RbfxBridge.NodeGetWorldPosition(page.MainCameraNodeHandle, out var position) == 0 && RbfxBridge.NodeGetWorldRotation(page.MainCameraNodeHandle, out var rotation) == 0)
                            {
                                // Falls back to aspect 1.5 while the surface has no size; the
                                // default width 2556 then gives a height of round(2556 / 1.5) =
                                // 1704.
                                float aspect = (page.Demo3DSurface.Width > 0.0 && page.Demo3DSurface.Height > 0.0) ? ((float)(page.Demo3DSurface.Width / page.Demo3DSurface.Height)) : 1.5f;
                                int w = int.TryParse(Environment.GetEnvironmentVariable("ATOI_PICK_W"), out var pickWidth) ? pickWidth : 2556;
                                int h = (int)MathF.Round(w / aspect);
                                float fov = 40f;
                                if (RbfxBridge.CameraGetFov(page.MainCameraNodeHandle, out var cameraFov) == 0 && cameraFov > 1f)
                                {
                                    fov = cameraFov;
                                }
                                if (RbfxBridge.CameraGetZoom(page.MainCameraNodeHandle, out var zoom) == 0 && zoom > 0f && MathF.Abs(zoom - 1f) > 0.0001f)
                                {
                                    // Narrows the field of view for zoom with
                                    // 2·atan(tan(fov/2)/zoom): 40° at zoom 2 becomes about 20.6°.
                                    fov = 2f * MathF.Atan(MathF.Tan(fov * MathF.PI / 360f) / zoom) * 180f / MathF.PI;
                                }
                                // A valid viewport aspect replaces the surface aspect, and the
                                // pick height is recomputed from it.
                                if (RbfxBridge.CameraGetViewportAspect(page.MainCameraNodeHandle, out var viewportAspect) == 0 && viewportAspect > 0f)
                                {
                                    aspect = viewportAspect;
                                    h = (int)MathF.Round(w / aspect);
                                }
                                // Picks run for the main actor, labelled "a1", and then for each
                                // crowd actor; lines ending in "布なし" are dropped.
                                foreach (var (id, sceneAssembler) in new (string, SceneAssembler)[1] { ("a1", page._scene) }.Concat(page._crowd.Select((ExtraActor c) => (c.Id, c.Scene))))
                                {
                                    if (sceneAssembler.PickGarment(new Vector3(position.X, position.Y, position.Z), new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W), fov, aspect, w, h, targets) is List<string> list)
                                    {
                                        foreach (string line in list.Where((string l) => !l.EndsWith("布なし")))
                                        {
                                            Log($"[Pick] t={t:0.00} {id}（{w}×{h}・画角 {fov:0.0}°）{line}");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (vtNames)
                    {
                        foreach (ExtraActor item in page._crowd)
                        {
                            string actorLiveNote = item.Scene.LiveNote;
                            if (actorLiveNote != null && actorLiveNote.Length > 0)
                            {
                                // Crowd live notes are cut to their first 1600 characters to keep
                                // each log line bounded.
                                Log($"[Video] t={t:0.00} 揺れ骨（{item.Id}）：{((actorLiveNote.Length > 1600) ? actorLiveNote.Substring(0, 1600) : actorLiveNote)}");
                            }
                        }
                    }
                    // Frames where MeasureExposure returns nothing add nothing to the sum, yet the
                    // average below still divides by saved, so they count as zero.
                    if (page.MeasureExposure(480, false) is ExposureMeter.Result exposure)
                    {
                        exposedSum += exposure.ExposedPixels;
                        if (exposure.ExposedPixels > exposedMax)
                        {
                            exposedMax = exposure.ExposedPixels;
                            exposedMaxAt = t;
                        }
                    }
                }
            }
            // times must not be empty, since First and Last throw on an empty list; when nothing
            // was saved the average prints as 0.
            Log($"[Video] {label}{saved} 枚を {outDir} に保存（{times.First():0.##}〜{times.Last():0.##} 秒、{stopwatch.Elapsed.TotalSeconds:0} 秒）／{page._scene.BakeNote}／露出（前腕と手を除く）最大 {exposedMax} 画素（{exposedMaxAt:0.00} 秒）・平均 {((saved > 0) ? ((double)exposedSum / (double)saved) : 0.0):0.0} 画素");
            // The jacket detail summary appears only when at least one saved frame returned stats.
            if (detailFrames > 0)
            {
                Log($"[Video] {label}上着の細部（{detailFrames} 枚・頂点 {vertexCount}）：設計の高さより沈む 最大 {sinkMax:F2}cm（{sinkAt:0.00} 秒）・浮く 最大 {floatMax:F2}cm（{floatAt:0.00} 秒）・布より内の頂点 最大 {insideMax}");
            }
            foreach (KeyValuePair<string, (float MinCm, double AtTime, string Line)> item in lowest)
            {
                Log($"[Video] {label}上着の細部 {item.Key}：布からの高さがいちばん低い時刻 {item.Value.AtTime:0.00} 秒：{item.Value.Line}");
            }
        }
    }

    private sealed class SkinRowNote
    {
        internal SceneAssembler sc;

        internal BodySeedSkin.Result skin;

        /// <summary>
        /// Y of the triangle's first vertex, with one decimal in the invariant culture.
        /// </summary>
        internal string FirstVertexY(int tri)
        {
            int index = (int)skin.Indices[tri * 3];
            return skin.Vertices[index].Y.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A non-finite depth prints as "-". The depth uses the current culture while the Y value
        /// uses the invariant one.
        /// </summary>
        internal string Describe((int tri, int n, string a, string layer, float inside) x)
        {
            return $"△{x.tri} {x.n} {x.a} 布{x.layer}{RowNote(sc, x.layer)} 奥{(float.IsFinite(x.inside) ? x.inside.ToString("0.0") : "-")} y{FirstVertexY(x.tri)}";
        }
    }

    private sealed class SkinTriangleNote
    {
        internal BodySeedSkin.Result skin;

        internal (SceneAssembler sc, HashSet<int> seen) seen;

        /// <summary>
        /// Each vertex has four weight slots at v*4 to v*4+3, and the heaviest one wins. Ties keep
        /// the lower slot, so [0.2, 0.5, 0.5, 0.1] picks slot 1; the name comes from that slot's
        /// bone index.
        /// </summary>
        internal string DominantBone(int v)
        {
            int best = 0;
            for (int i = 1; i < 4; i++)
            {
                if (skin.BoneWeights[v * 4 + i] > skin.BoneWeights[v * 4 + best])
                {
                    best = i;
                }
            }
            return skin.Bones[skin.BoneIndices[v * 4 + best]].Name;
        }

        /// <summary>
        /// Triangles covering at least 3 pixels add their three vertices to the shared seen set, so
        /// the caller can gather vertices across calls. The coordinates shown are those of the
        /// first vertex in the A pose.
        /// </summary>
        internal string DescribeTriangle((int tri, int n, string a, float inside) x)
        {
            int v0 = (int)skin.Indices[x.tri * 3];
            int v1 = (int)skin.Indices[x.tri * 3 + 1];
            int v2 = (int)skin.Indices[x.tri * 3 + 2];
            if (x.n >= 3)
            {
                seen.seen.Add(v0);
                seen.seen.Add(v1);
                seen.seen.Add(v2);
            }
            return $"△{x.tri} {x.n}画素（#{v0},#{v1},#{v2} {DominantBone(v0)}/{DominantBone(v1)}/{DominantBone(v2)} A姿勢 x{skin.Vertices[v0].X:0.0} y{skin.Vertices[v0].Y:0.0} z{skin.Vertices[v0].Z:0.0}・奥の布 {x.a} 差 {x.inside:0.00}cm）";
        }
    }

    private sealed class SkinHolder
    {
        internal BodySeedSkin.Result skin;
    }

    private sealed class HiddenBodyFilter
    {
        internal List<BakeCheck.Layer> layers;

        internal bool[] hidden;

        internal SkinHolder holder;

        /// <summary>
        /// Delegates to BakeCheck.HiddenBody with the holder's skin; IsHidden and IsVisible read
        /// the hidden array, so it must be assigned first, and an out-of-range index throws.
        /// </summary>
        internal (bool[] hidden, string ok) ComputeHiddenBody()
        {
            return BakeCheck.HiddenBody(holder.skin, layers);
        }

        internal bool IsHidden(int t)
        {
            return hidden[t];
        }

        internal bool IsVisible(int t)
        {
            return !hidden[t];
        }
    }

    private sealed class NearestBoneLookup
    {
        internal Vector3[] bp;

        internal Vector3[] bodyVertices;

        internal BodySeedSkin.Result bodySkin;

        internal Vector3 PointAt(int i)
        {
            return bp[i];
        }

        /// <summary>
        /// Returns "?" when either lookup array is missing. Otherwise it scans bodyVertices linearly for the
        /// point closest to w, using squared distance, which orders points the same way without a
        /// square root, and keeps the first point on ties. It then returns that vertex's heaviest
        /// bone as in DominantBone. An empty bodyVertices leaves index 0.
        /// </summary>
        internal string NearestBone(Vector3 w)
        {
            if (bodyVertices == null || bodySkin == null)
            {
                return "?";
            }
            int nearest = 0;
            float bestDist = float.MaxValue;
            for (int i = 0; i < bodyVertices.Length; i++)
            {
                float dist = ScalarVector3.DistanceSquared(bodyVertices[i], w);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    nearest = i;
                }
            }
            int best = 0;
            for (int j = 1; j < 4; j++)
            {
                if (bodySkin.BoneWeights[nearest * 4 + j] > bodySkin.BoneWeights[nearest * 4 + best])
                {
                    best = j;
                }
            }
            return bodySkin.Bones[bodySkin.BoneIndices[nearest * 4 + best]].Name;
        }
    }

    private sealed partial class BarLabels
    {
        internal ScenePlayer.Song song;

        /// <summary>
        /// Formats the bar number with BarTime(n, 1) to three decimals, for example "4:6.500",
        /// using the current culture.
        /// </summary>
        internal string BarLabel(int n)
        {
            return $"{n}:{song.BarTime(n, 1):0.000}";
        }
    }
}
