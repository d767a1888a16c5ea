/*
 * Measures and records how motions play on the figure. BoneRange reduces a per-frame bone trace to
 * a min and max over a time window. Small readers pull rotations and positions from the native
 * scene through RbfxBridge. EarsShots and PoseShots move the page's orbit camera, wait, save the
 * visual proof image and copy it into a folder. ImportRepeatCheck rebuilds the same motion many
 * times and compares each written file and its JSON against a baseline captured beforehand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using Microsoft.Maui.Controls;
using RbfxMauiHost.Native;
using Path = System.IO.Path;

namespace NorroRia.Pages;

public partial class MotionPage : RbfxHostPage
{
    private static readonly float[] LightLevels = { 1.8f, 2.6f, 1.2f, 0.8f };

    /// <summary>
    /// Reads comma-separated times from the environment; unparsable or negative entries are
    /// dropped, so "0.5,abc,-2,1.25" gives [0.5, 1.25], and an unset variable gives an empty array.
    /// </summary>
    private static readonly double[] _jointDumpTimes = (Environment.GetEnvironmentVariable("ATOI_JOINT_DUMP_T") ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ? a : -1d)
        .Where(v => v >= 0d)
        .ToArray();

    /// <summary>
    /// 指定した骨の値が区間内でとる最小と最大を返す。該当するフレームがなければ (0, 0)。
    /// </summary>
    internal static (float Min, float Max) BoneRange(List<(double T, Dictionary<string, Vector3> Bones)> trace, string bone, Func<Vector3, float> pick, double from = 0d, double to = 999d)
    {
        // The window is inclusive at both ends, and frames that lack the bone are skipped rather
        // than counted as zero; with values 3, 7 and 5 inside the window the result is (3, 7).
        var values = trace
            .Where(x => x.T >= from && x.T <= to && x.Bones.ContainsKey(bone))
            .Select(x => pick(x.Bones[bone]))
            .ToList();
        if (values.Count != 0)
        {
            return (values.Min(), values.Max());
        }
        // (0, 0) cannot be told apart from a bone that really stayed at zero; callers must accept
        // that.
        return (0f, 0f);
    }

    /// <summary>左手の小指の先と人差し指の付け根の距離。骨が見つからなければ -1。</summary>
    private float LeftHandSpan()
    {
        // The second lookup runs only if the first succeeds, and either failure returns -1, which
        // no real distance can be.
        if (!TryWorld("Little_bone4_L", out Vector3 little) || !TryWorld("Index_bone1_L", out Vector3 index))
        {
            return -1f;
        }
        return Vector3.Distance(little, index);
    }

    private static RbfxQuaternion ReadProbeRotation(ulong probeNode)
    {
        RbfxBridge.NodeGetRotation(probeNode, out RbfxQuaternion rotation);
        return rotation;
    }

    internal static float AngleBetween(RbfxQuaternion a, RbfxQuaternion b)
    {
        // Copies components by name into System.Numerics order (X, Y, Z, W) so the retargeter's
        // angle measure can be reused for native rotations.
        return MotionRetargeter.AngleDeg(new Quaternion(a.X, a.Y, a.Z, a.W), new Quaternion(b.X, b.Y, b.Z, b.W));
    }

    private static void MixHash(float x, ref ulong hash)
    {
        // Folds in the float's raw bit pattern rather than its value, so 0 and -0 hash
        // differently. Each call XORs the bits into the low 32 bits and then multiplies, with
        // wraparound modulo 2^64, so the order of calls changes the hash.
        hash ^= (uint)BitConverter.SingleToInt32Bits(x);
        hash *= 1099511628211ul;
    }

    private static Dictionary<string, (Quaternion Rotation, Vector3 Position)> ReadBoneWorld(Dictionary<string, ulong> boneNodes)
    {
        var result = new Dictionary<string, (Quaternion Rotation, Vector3 Position)>();
        // Takes one world-space snapshot per named node; the result is keyed the same way as the
        // input.
        foreach (var (name, node) in boneNodes)
        {
            RbfxBridge.NodeGetWorldRotation(node, out RbfxQuaternion rotation);
            RbfxBridge.NodeGetWorldPosition(node, out RbfxVector3 position);
            result[name] = (new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W), new Vector3(position.X, position.Y, position.Z));
        }
        return result;
    }

    /// <summary>頭を中心に回り込んで撮り、連番を付けて保存する。</summary>
    private sealed class EarsShots
    {
        public MotionPage Page;
        public string Dir = "";
        public int Count;

        public async Task ShootAsync(string label, float az)
        {
            // If the head position cannot be read, nothing is saved and Count stays unchanged, so
            // numbering has no gaps.
            if (RbfxBridge.NodeGetWorldPosition(Page._scene.HeadNode, out RbfxVector3 head) != RbfxApiResult.Ok)
            {
                return;
            }
            float distance = 45f;
            Page.SetCameraPerspective(distance);
            // Orbits the head at a fixed 45 units with elevation 5, so every ear shot is framed
            // the same way.
            Page.SetOrbitTarget(head, distance, az, 5f);
            // Waits 400 ms after moving the camera, so the capture is taken after the camera
            // change.
            await Task.Delay(400);
            RbfxBridge.NodeGetWorldPosition(Page._scene.BodyNode, out RbfxVector3 body);
            Log($"[EarsCheck] {label}: Head world ({head.X:F1},{head.Y:F1},{head.Z:F1}) 体のノード ({body.X:F1},{body.Y:F1},{body.Z:F1}) 距離 {distance:F0}");
            if (RbfxBridge.SaveVisualProof() != RbfxApiResult.Ok)
            {
                return;
            }
            string proof = VisualProofPath;
            if (File.Exists(proof))
            {
                // Count advances only when a file is copied; for example, the first ear shot at
                // azimuth 90 is saved as "00_<label>_方位90.png".
                File.Copy(proof, Path.Combine(Dir, $"{Count++:D2}_{label}_方位{az:F0}.png"), true);
            }
        }
    }

    /// <summary>体の周りを回って姿勢を撮る。近い距離の撮影も選べる。</summary>
    private sealed class PoseShots
    {
        public MotionPage Page;
        public string Dir = "";
        public bool Close;
        public float CloseMeters;
        public float? CloseHeight;

        public async Task ShootAsync(string file, float az, float meters, float? heightMeters)
        {
            RbfxBridge.NodeGetWorldPosition(Page._scene.BodyNode, out RbfxVector3 body);
            // Metres are scaled by 100 to scene units, so 4.2 m orbits at 420.
            float distance = meters * 100f;
            Page.SetCameraPerspective(distance);
            // A given height means the shot frames the whole body; with no height the camera
            // targets the head, or the body node if the head cannot be read.
            Page._orbitWhole = heightMeters.HasValue;
            RbfxVector3 target;
            if (heightMeters.HasValue)
            {
                // For example, height 0.85 puts the target 85 units above the body node.
                target = new RbfxVector3(body.X, body.Y + heightMeters.GetValueOrDefault() * 100f, body.Z);
            }
            else
            {
                target = RbfxBridge.NodeGetWorldPosition(Page._scene.HeadNode, out RbfxVector3 head) != RbfxApiResult.Ok ? body : head;
            }
            Page.SetOrbitTarget(target, distance, az, 0f);
            await Task.Delay(400);
            if (RbfxBridge.SaveVisualProof() != RbfxApiResult.Ok)
            {
                Log("[PoseShots] " + file + " 撮れず");
                return;
            }
            string proof = VisualProofPath;
            if (File.Exists(proof))
            {
                File.Copy(proof, Path.Combine(Dir, file), true);
            }
        }

        public async Task ShootPoseAsync(string label, float az)
        {
            // The wide shot is always taken; the close shot is skipped only for "pose_stand".
            await ShootAsync($"{label}_方位{az:F0}.png", az, 4.2f, 0.85f);
            if (Close && label != "pose_stand")
            {
                await ShootAsync($"{label}_近_方位{az:F0}.png", az, CloseMeters, CloseHeight);
                // A close shot without a height clears _orbitWhole, so it is set back to true
                // after the close shot.
                Page._orbitWhole = true;
            }
        }
    }

    /// <summary>同じ入力から何度取り込んでも同じファイルと JSON になるかを確かめる。</summary>
    private sealed class ImportRepeatCheck
    {
        public string Dir = "";
        public string OutName = "";
        public IReadOnlyList<MotionImporter.RigBone> Rig;
        public (Dictionary<string, (Quaternion, Vector3)> RestPose, List<MotionImporter.Frame> Frames) Data;
        public int ImportRepeat;
        public MotionImporter.Options Options;
        public byte[] Bytes0 = Array.Empty<byte>();
        public string Json0 = "";

        /// <summary>
        /// Bytes0 and Json0 must already hold the baseline. While they are empty, every non-empty
        /// output counts as different.
        /// </summary>
        public string Run(string where)
        {
            int differing = 0;
            string firstDiff = null;
            // The thread id in the file name keeps a foreground run and a background run from
            // writing the same file.
            string path = Path.Combine(Dir, $"{OutName}.repeat{Environment.CurrentManagedThreadId}.ani");
            for (int run = 0; run < ImportRepeat; run++)
            {
                MotionImporter.Result result = MotionImporter.Build(Rig, Data.RestPose, Data.Frames, Options);
                result.Ani.Write(path);
                byte[] bytes = File.ReadAllBytes(path);
                // at stays -1 when the shared prefix matches, so a difference only in length is
                // reported as byte -1 with the two lengths.
                int at = -1;
                for (int i = 0; i < Math.Min(bytes.Length, Bytes0.Length); i++)
                {
                    if (bytes[i] != Bytes0[i])
                    {
                        at = i;
                        break;
                    }
                }
                if (at >= 0 || bytes.Length != Bytes0.Length || result.Json != Json0)
                {
                    differing++;
                    if (firstDiff == null)
                    {
                        // Only the first differing run is described, for example "バイト 120（全
                        // 4096/4096）・json 同じ"; later runs only raise the count.
                        firstDiff = $"バイト {at}（全 {Bytes0.Length}/{bytes.Length}）・json {(result.Json == Json0 ? "同じ" : "違う")}";
                    }
                }
            }
            File.Delete(path);
            return $"{where} {differing}/{ImportRepeat} 回違う{(firstDiff == null ? "" : "（" + firstDiff + "）")}";
        }

        public string RunInBackground()
        {
            // Only supplies the label for the result; the caller chooses which thread actually
            // runs it.
            return Run("裏のスレッド");
        }
    }
}
