/*
 * Imports a walking clip from a reference model and turns it into a studio motion.
 * ImportSampleAsync finds the .ani file and has SampleSourceAsync load the reference model into
 * the scene. That model plays the clip frozen, and the bone poses are read at every key time. From
 * the rest pose it measures which way the feet face and which source side maps to our _L and _R.
 * It then builds the bone-name map, arm direction pairs and leg adduction, and hands everything to
 * MotionImporter.Build. The .ani and .motion.json outputs go under the app data folder, and
 * _importedAni, _retargeted, _motions and the motion buttons are updated. MeasureTorsoAsync
 * separately slices the body mesh into a torso outline, or returns null when it can't.
 */
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Utilities;
using RbfxMauiHost.Native;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;

namespace NorroRia.Pages;

public partial class MotionPage : RbfxHostPage
{

    #region 取り込み元の標本から動きを取り込む

    // 体の頂点を腰→首の軸で段に分け、段ごとに胴の半幅・前・後ろの厚みを測る。
    // 肩の内側より外の頂点（腕）は数えない。
    private async Task<MotionImporter.TorsoClearance> MeasureTorsoAsync()
    {
        // The Root-to-Head1 span is split into this many slices, indexed 0 to 15.
        const int slices = 16;
        // Vertices are kept only if they are at least this far inside the narrower shoulder, so
        // the arms don't widen the torso.
        const float shoulderInset = 2f;

        await Wait(0.3);
        // Bones whose world position TryWorld can't give are left out. Only the four bones checked
        // below are required.
        var bones = new Dictionary<string, Vector3>();
        foreach (string name in _scene.BoneNodes.Keys)
        {
            if (TryWorld(name, out Vector3 world))
            {
                bones[name] = world;
            }
        }

        _scene.EnsureBodyPose();
        Vector3[] vertices = _scene.BodyPoseWorld();
        // Without vertices or any of these four bones there is no frame to measure in, and null
        // means no torso clearance.
        if (vertices == null || !bones.ContainsKey("Root") || !bones.ContainsKey("Head1") || !bones.ContainsKey("Upper_arm_L") || !bones.ContainsKey("Upper_arm_R"))
        {
            Log("[MotionImport] 胴との当たり：体の頂点か骨の位置が無いので掛けない");
            return null;
        }

        Vector3 root = bones["Root"];
        Vector3 spine = bones["Head1"] - root;
        float spineLength = spine.Length();
        Vector3 up = spine / spineLength;
        // Takes world X, removes its component along the spine and normalizes it, giving a
        // sideways axis perpendicular to up.
        Vector3 side = Vector3.Normalize(Vector3.UnitX - Vector3.Dot(Vector3.UnitX, up) * up);
        Vector3 depthAxis = Vector3.Cross(up, side);
        // Flips the depth axis so its Z is never negative. Front and back then keep the same
        // meaning whichever way the cross product points.
        if (depthAxis.Z < 0f)
        {
            depthAxis = -depthAxis;
        }
        // The smaller lateral distance of the two upper arms, so one cutoff serves both sides.
        float shoulder = MathF.Min(
            MathF.Abs(Vector3.Dot(bones["Upper_arm_L"] - root, side)),
            MathF.Abs(Vector3.Dot(bones["Upper_arm_R"] - root, side)));

        var bins = new List<(float Side, float Depth)>[slices];
        for (int s = 0; s < slices; s++)
        {
            bins[s] = new List<(float Side, float Depth)>();
        }

        foreach (Vector3 vertex in vertices)
        {
            Vector3 rel = vertex - root;
            // Runs 0 at Root and 1 at Head1. With a 50cm spine, vertices from -1.5cm to 51.5cm
            // along it are kept.
            float along = Vector3.Dot(rel, up) / spineLength;
            if (along < -0.03f || along > 1.03f)
            {
                continue;
            }
            // Projects the offset onto the plane across the spine, so side and depth ignore
            // height.
            Vector3 flat = rel - Vector3.Dot(rel, up) * up;
            float across = Vector3.Dot(flat, side);
            float depth = Vector3.Dot(flat, depthAxis);
            if (MathF.Abs(across) > shoulder - shoulderInset)
            {
                continue;
            }
            // Maps along onto a slice by rounding: along 0.2 gives 0.2 × 15 = 3, so slice 3. The
            // clamp catches the small overhang past either end.
            bins[Math.Clamp((int)MathF.Round(along * (slices - 1)), 0, slices - 1)].Add((across, depth));
        }

        float[] half = new float[slices];
        float[] front = new float[slices];
        float[] back = new float[slices];
        for (int s = 0; s < slices; s++)
        {
            List<(float Side, float Depth)> sorted = bins[s].OrderBy(p => p.Side).ToList();
            // Slices with fewer than 8 points are marked -1 as unmeasured.
            if (sorted.Count < 8)
            {
                half[s] = front[s] = back[s] = -1f;
                continue;
            }

            // 中心（横 0）を含む、隙間 6cm 以下で続く塊だけを胴とみなす。
            int start = 0;
            int first = 0;
            int last = sorted.Count - 1;
            // Splits the sorted side values into runs wherever the gap exceeds 6. For example,
            // -12, -5, 1, 4, 15 gives [-12], [-5, 1, 4] and [15], and only the middle run spans 0.
            // If no run spans 0, first and last keep the whole slice.
            for (int k = 1; k <= sorted.Count; k++)
            {
                if (k == sorted.Count || sorted[k].Side - sorted[k - 1].Side > 6f)
                {
                    if (sorted[start].Side <= 0f && sorted[k - 1].Side >= 0f)
                    {
                        first = start;
                        last = k - 1;
                    }
                    start = k;
                }
            }
            List<(float Side, float Depth)> core = sorted.GetRange(first, last - first + 1);
            half[s] = core.Max(p => MathF.Abs(p.Side));
            // Front is the farthest point against depthAxis and back the farthest along it. Both
            // are floored at 0.
            front[s] = MathF.Max(0f, -core.Min(p => p.Depth));
            back[s] = MathF.Max(0f, core.Max(p => p.Depth));
            // A core narrower than 7cm, or with under 8 points, is marked unmeasured. Its front
            // and back are overwritten from the fill below.
            if (half[s] < 7f || core.Count < 8)
            {
                half[s] = -1f;
            }
        }

        // 測れなかった段は、いちばん近い測れた段の値で埋める。
        for (int i = 0; i < slices; i++)
        {
            if (half[i] >= 0f)
            {
                continue;
            }
            // Slices filled earlier in this loop already count as measured, so the value spreads
            // slice by slice. Ties take the lower index. With slices 2 and 8 measured, slices 3 to
            // 7 all end up with slice 2's values. A leading gap takes the first measured slice.
            int nearest = Enumerable.Range(0, slices)
                .Where(k => half[k] >= 0f)
                .OrderBy(k => Math.Abs(k - i))
                .FirstOrDefault(-1);
            // Not a single slice was measured, so there is nothing to fill from.
            if (nearest < 0)
            {
                Log("[MotionImport] 胴との当たり：胴の輪郭が測れない");
                return null;
            }
            half[i] = half[nearest];
            front[i] = front[nearest];
            back[i] = back[nearest];
        }

        CultureInfo inv = CultureInfo.InvariantCulture;
        // Formats each value as a whole number for the log line.
        string Join(float[] values) => string.Join("/", values.Select(x => x.ToString("0", inv)));
        Log($"[MotionImport] 胴の輪郭（腰→首 {spineLength:F1}cm を {slices} 段、肩の内側 {shoulder - shoulderInset:F1}cm まで）：半幅 {Join(half)}・前 {Join(front)}・後ろ {Join(back)}cm、骨 {bones.Count}");

        // The margin comes from the environment, parsed with invariant culture, and defaults to 1
        // when unset or unparsable.
        float margin = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_IMPORT_CLEAR_MARGIN"), NumberStyles.Float, inv, out float parsed) ? parsed : 1f;
        return new MotionImporter.TorsoClearance(bones, half, front, back, margin, 2);
    }

    private async void OnImportSampleClicked(object sender, EventArgs e)
    {
        // The empty prefix means source bone names are used without a prefix. The clip is imported
        // as non-looping.
        await ImportSampleAsync("Models/Kachujin", "Kachujin_Walk", "", HumanSourceModel, "clip_walk_human", false);
    }

    private async Task<bool> ImportSampleAsync(string folder, string sourceClip, string prefix, string modelResource, string outName, bool loop)
    {
        try
        {
            // A rooted clip path is used only if that file exists. A relative one is looked up
            // among the bundled data folders. aniResource is the name later passed to the player.
            bool rooted = Path.IsPathRooted(sourceClip);
            string aniResource = rooted ? sourceClip : folder + "/" + sourceClip + ".ani";
            string aniPath = rooted
                ? (File.Exists(sourceClip) ? sourceClip : null)
                : FindBundledDataFile(folder + "/" + sourceClip + ".ani");
            if (aniPath == null)
            {
                SetStatus("取り込み元が見つからない（Data/" + aniResource + "）。", false);
                return false;
            }

            var (rig, referenceHip) = await MotionLibrary.LoadRigAsync();
            var sampled = await SampleSourceAsync(modelResource, aniResource, aniPath);
            if (!sampled.HasValue)
            {
                return false;
            }
            var (rest, frames) = sampled.Value;

            // Facing is measured from the rest pose, not from the animated frames. A positive
            // sideSign means the source's Left bones drive our _R bones.
            var (facing, sideSign, _, facingReport) = MotionImporter.MeasureFacing(rest, prefix + "LeftFoot", prefix + "LeftToeBase", prefix + "LeftFoot", prefix + "RightFoot");
            bool sourceLeftIsOurR = sideSign > 0f;
            Log($"[MotionImport] {facingReport} → 取り込み元の Left は我々の {(sourceLeftIsOurR ? "_R" : "_L")} 側");
            // Our right foot is named by whichever source side maps to _R. For example, when the
            // sides are swapped it is LeftFoot.
            string ourRightFoot = prefix + (sourceLeftIsOurR ? "Left" : "Right") + "Foot";
            string ourLeftFoot = prefix + (sourceLeftIsOurR ? "Right" : "Left") + "Foot";

            // The adduction angle defaults to 9 degrees and is parsed with invariant culture.
            // In-place import is on only for the value 1. Elbow twist is on unless the value is 0.
            var options = new MotionImporter.Options(
                outName,
                "clip",
                loop,
                BuildMixamoMap(sourceLeftIsOurR, prefix),
                prefix + "Hips",
                ourRightFoot,
                ourLeftFoot,
                facing,
                BuildDirectionMatch(sourceLeftIsOurR, prefix),
                BuildLegAdduction(float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_ADDUCTION"), NumberStyles.Float, CultureInfo.InvariantCulture, out float adduction) ? adduction : 9f),
                referenceHip,
                2f,
                20f,
                Environment.GetEnvironmentVariable("EVSALIA_IMPORT_INPLACE") == "1",
                _torsoClearance,
                Environment.GetEnvironmentVariable("EVSALIA_IMPORT_ELBOW_TWIST") != "0");

            MotionImporter.Result result = MotionImporter.Build(rig, rest, frames, options);
            string dir = Path.Combine(FileSystem.AppDataDirectory, "motion_import");
            Directory.CreateDirectory(dir);
            string aniOut = Path.Combine(dir, outName + ".ani");
            result.Ani.Write(aniOut);

            // The repeat check runs only when EVSALIA_IMPORT_REPEAT parses to a positive integer.
            if (int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_IMPORT_REPEAT"), out int importRepeat) && importRepeat > 0)
            {
                Log("[ImportRepeat] スカラー版と組み込みの突き合わせ：" + ScalarVector3.SelfCheck(200000, 20261019));

                // The fingerprint covers rest bones in ordinal name order, then each frame's time
                // and bones in the same order. The hash therefore doesn't depend on dictionary
                // order.
                ulong sourcePrint = 1469598103934665603ul;
                void MixBone((Quaternion, Vector3) pose)
                {
                    var (rotation, position) = pose;
                    MixHash(rotation.X, ref sourcePrint);
                    MixHash(rotation.Y, ref sourcePrint);
                    MixHash(rotation.Z, ref sourcePrint);
                    MixHash(rotation.W, ref sourcePrint);
                    MixHash(position.X, ref sourcePrint);
                    MixHash(position.Y, ref sourcePrint);
                    MixHash(position.Z, ref sourcePrint);
                }

                foreach (var bone in rest.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    MixBone(bone.Value);
                }
                foreach (MotionImporter.Frame frame in frames)
                {
                    MixHash(frame.Time, ref sourcePrint);
                    foreach (var bone in frame.Bones.OrderBy(k => k.Key, StringComparer.Ordinal))
                    {
                        MixBone(bone.Value);
                    }
                }
                Log($"[ImportRepeat] 取り込み元の標本の指紋 {sourcePrint:x16}（{frames.Count} フレーム）");

                byte[] bytes0 = File.ReadAllBytes(aniOut);
                string json0 = result.Json;
                ulong print = 1469598103934665603ul;
                // Each output byte is XORed in and then multiplied. The ulong product wraps on
                // overflow.
                foreach (byte value in bytes0)
                {
                    print ^= value;
                    print *= 1099511628211ul;
                }
                var repeat = new ImportRepeatCheck
                {
                    Dir = dir,
                    OutName = outName,
                    Rig = rig,
                    Data = (rest, frames),
                    ImportRepeat = importRepeat,
                    Options = options,
                    Bytes0 = bytes0,
                    Json0 = json0,
                };
                // Format arguments are evaluated left to right, so the same-thread check finishes
                // before the background-thread check starts.
                Log(string.Format(
                    "[ImportRepeat] {0}：.ani {1:N0} バイト・指紋 {2:x16}：{3}／{4}",
                    outName,
                    bytes0.Length,
                    print,
                    repeat.Run("同じスレッド"),
                    await Task.Run(repeat.RunInBackground)));
            }

            File.WriteAllText(Path.Combine(dir, outName + ".motion.json"), result.Json);
            // The key count is taken from the first track.
            Log($"[MotionImport] {sourceClip} → {outName}：キー {result.Ani.Tracks[0].Keys.Count}・トラック {result.Ani.Tracks.Count}\n{result.Report}書き出し先 {dir}");
            _importedAni[outName] = aniOut;
            // Drops any cached retarget for this name, so the new clip is retargeted afresh.
            _retargeted.Remove(outName);
            MotionLibrary.Info info = MotionLibrary.Parse(result.Json);
            // Replaces any motion with the same name instead of adding a duplicate, then rebuilds
            // the buttons from the new list.
            _motions = _motions.Where(m => m.Name != outName).Append(info).ToList();
            BuildMotionButtons();
            SetStatus($"{sourceClip} を取り込んだ → 「{outName}」。書き出し先 {dir}", true);
            return true;
        }
        catch (Exception ex)
        {
            SetStatus("取り込みで例外: " + ex.Message, false);
            Log($"[MotionImport] 例外 {ex}");
            return false;
        }
    }

    private static Dictionary<string, string> BuildMixamoMap(bool sourceLeftIsOurR, string prefix)
    {
        // Keys are our bone names and values are source names. The three spine bones map in
        // reverse order, so our Spine2 takes the source Spine and our Spine takes Spine2.
        var m = new Dictionary<string, string>
        {
            ["Root"] = prefix + "Hips",
            ["Spine2"] = prefix + "Spine",
            ["Spine1"] = prefix + "Spine1",
            ["Spine"] = prefix + "Spine2",
            ["Head1"] = prefix + "Neck",
            ["Head"] = prefix + "Head",
        };
        string forLeft = sourceLeftIsOurR ? "_R" : "_L";
        string forRight = sourceLeftIsOurR ? "_L" : "_R";

        // When sideSign was positive, Pair("Upper_arm", "Arm") maps Upper_arm_R to LeftArm and
        // Upper_arm_L to RightArm.
        void Pair(string ourBase, string srcBase)
        {
            m[ourBase + forLeft] = prefix + "Left" + srcBase;
            m[ourBase + forRight] = prefix + "Right" + srcBase;
        }

        Pair("Chest2", "Shoulder");
        Pair("Upper_arm", "Arm");
        Pair("Lower_arm", "ForeArm");
        Pair("Thigh", "UpLeg");
        Pair("Shin", "Leg");
        Pair("Foot1", "Foot");
        Pair("Foot2", "ToeBase");
        return m;
    }

    private static Dictionary<string, (string, string)> BuildDirectionMatch(bool sourceLeftIsOurR, string prefix)
    {
        var match = new Dictionary<string, (string, string)>();
        string forLeft = sourceLeftIsOurR ? "_R" : "_L";
        string forRight = sourceLeftIsOurR ? "_L" : "_R";
        foreach (var (ourSuffix, srcSide) in new[] { (forLeft, "Left"), (forRight, "Right") })
        {
            // Each arm bone is given the source bone at its start and the one at its end, for
            // example Arm and ForeArm for the upper arm. The side swap is the same as in
            // BuildMixamoMap.
            match["Upper_arm" + ourSuffix] = (prefix + srcSide + "Arm", prefix + srcSide + "ForeArm");
            match["Lower_arm" + ourSuffix] = (prefix + srcSide + "ForeArm", prefix + srcSide + "Hand");
        }
        return match;
    }

    private static Dictionary<string, float> BuildLegAdduction(float degrees)
    {
        // Right leg bones get the negated angle and left ones the angle as given. With 9, Thigh_R
        // gets -9 and Thigh_L gets 9.
        return new Dictionary<string, float>
        {
            ["Thigh_R"] = -degrees,
            ["Shin_R"] = -degrees,
            ["Thigh_L"] = degrees,
            ["Shin_L"] = degrees,
        };
    }

    // 取り込み元のモデルに .ani を当て、キーの時刻ごとに骨の姿勢を読み取る。
    private async Task<(Dictionary<string, (Quaternion, Vector3)>, List<MotionImporter.Frame>)?> SampleSourceAsync(string modelResource, string aniResource, string aniFilePath)
    {
        // Removes the current body and jack nodes before the source model is created. The handles
        // are zeroed so later validity checks see them as gone.
        DestroyBody();
        if (RbfxSceneUtilities.IsHandleValid(_jackNode))
        {
            RbfxBridge.DestroyNode(_jackNode);
            _jackNode = 0ul;
            _jackModel = 0ul;
        }

        if (!WigAttacher.TryCreateAnimatedBodyNode("MotionImportSource", modelResource, out ulong node, out ulong model, Log))
        {
            SetStatus("取り込み元のモデルを読めなかった（" + modelResource + "）。", false);
            return null;
        }

        // The finally block destroys the source node on every exit, including the early null
        // returns and exceptions.
        try
        {
            RbfxBridge.AnimatedModelGetBoneCount(model, out uint boneCount);
            var boneNodes = new Dictionary<string, ulong>();
            for (uint index = 0u; index < boneCount; index++)
            {
                RbfxBridge.AnimatedModelGetBoneNameByIndex(model, index, out string boneName);
                // Bones with an empty name, or no node found under the model, are skipped. Their
                // poses are then never read.
                if (!string.IsNullOrEmpty(boneName) && WigAttacher.TryFindNodeByName(node, boneName, out ulong boneNode, 24))
                {
                    boneNodes[boneName] = boneNode;
                }
            }

            // The rest pose is read before any clip is played.
            Dictionary<string, (Quaternion, Vector3)> rest = ReadBoneWorld(boneNodes);

            AniFile source;
            using (FileStream stream = File.OpenRead(aniFilePath))
            {
                source = AniFile.Read(stream);
            }

            // Sample times come from the track with the most keys.
            List<float> times = source.Tracks
                .OrderByDescending(t => t.Keys.Count)
                .First()
                .Keys.Select(k => k.Time)
                .ToList();
            // Adds the clip length when the last key falls short of it. For example, with length
            // 1.0 and a last key of 0.9667, a frame at 1.0 is added.
            if (source.Length - times[times.Count - 1] > 0.0001f)
            {
                times.Add(source.Length);
            }

            Log($"[MotionImport] 取り込み元 {aniResource}：長さ {source.Length:F3}秒・トラック {source.Tracks.Count}・キー {times.Count}（最後 {times[times.Count - 1]:F4}秒。トラックごとのキー数 {string.Join("/", source.Tracks.Select(t => t.Keys.Count).Distinct().OrderBy(x => x))}）"
                + $"・骨のノード {boneNodes.Count}");

            // Playing at speed 0 freezes the clip, so only SetTime moves the pose.
            RbfxApiResult rc = RbfxBridge.AnimationControllerPlay(model, aniResource, 0, 1);
            RbfxBridge.AnimationControllerSetSpeed(model, aniResource, 0, 0f);
            if (rc != RbfxApiResult.Ok)
            {
                SetStatus($"取り込み元を再生できなかった rc={rc} err={RbfxBridge.GetLastError()}", false);
                return null;
            }

            var frames = new List<MotionImporter.Frame>();
            foreach (float t in times)
            {
                // Passes the time as a fraction of the clip length. With t 0.5 and length 1.2 that
                // is 0.4167, clamped to 0 to 1.
                RbfxBridge.AnimationControllerSetTime(model, aniResource, 0, Math.Clamp(t / source.Length, 0f, 1f));
                await Wait(0.05);
                // The pose is applied explicitly before the bones are read, so each frame reflects
                // the time just set.
                RbfxBridge.AnimatedModelApplyPoseNow(model);
                frames.Add(new MotionImporter.Frame(t, ReadBoneWorld(boneNodes)));
            }
            RbfxBridge.AnimationControllerStop(model, aniResource, 0, 0f);
            return (rest, frames);
        }
        finally
        {
            RbfxBridge.DestroyNode(node);
        }
    }

    private static string FindBundledDataFile(string relative)
    {
        // Tries each base folder with each of three data subfolders, in that order, and returns
        // the first existing file. It returns null when none exists.
        foreach (string baseDir in new[]
        {
            AppContext.BaseDirectory,
            Path.Combine(AppContext.BaseDirectory, ".."),
            Path.Combine(AppContext.BaseDirectory, "..", ".."),
            Environment.CurrentDirectory,
        })
        {
            foreach (string dataDir in new[] { "Data", Path.Combine("Resources", "Data"), Path.Combine("Contents", "Resources", "Data") })
            {
                string candidate = Path.GetFullPath(Path.Combine(baseDir, dataDir, relative));
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        return null;
    }

    #endregion
}
