/*
 * Helpers for a demo page: they read settings from environment variables, resolve shot, video and
 * scene paths, and read and write scene JSON and speech files. Node transforms are queried through
 * RbfxBridge, with a fixed value returned when the bridge call fails. Body shells and glasses fits
 * are turned into stable fingerprints or flat per-part float lists, so two runs can be compared
 * bit for bit. Glasses values are captured by temporarily installing a shared static recorder on
 * GlassesBuilder. Recorded poses are written into a binary pose file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NorroRia.Appearance;
using NorroRia.Motion;
using NorroRia.Pattern;
using NorroRia.Pattern.Fabric;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;
using NorroRia.Utilities;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages
{
    public partial class DemoPage : NorroRia.Rbfx.RbfxHostPage
    {
        /// <summary>
        /// Rounds each component to 3 decimals with Math.Round's default to-even midpoint rule, so
        /// 1.23456 becomes 1.235 and small float noise does not show up in JSON output.
        /// </summary>
        internal static JsonArray VecJson(Vector3 v)
        {
            return new JsonArray(
                Math.Round((double)v.X, 3),
                Math.Round((double)v.Y, 3),
                Math.Round((double)v.Z, 3));
        }

        /// <summary>
        /// Builds a one-line summary of per-frame drift values. NaN entries are skipped, and the
        /// result is a fixed placeholder when nothing is left.
        /// </summary>
        internal static string DriftSummary(IEnumerable<double> v)
        {
            // Sorting ascending lets median, percentile and maximum be read straight from indices.
            double[] a = v.Where(x => !double.IsNaN(x)).OrderBy(x => x).ToArray();
            if (a.Length == 0)
            {
                return "なし";
            }
            // With 10 values the median is a[5], the 95% point is a[(int)9.5] = a[9], and the max
            // is a[9]. The summary also counts values at or above 1 and at or above 3 and gives
            // the total. The invariant culture keeps the decimal point fixed.
            return string.Create(CultureInfo.InvariantCulture,
                $"中央 {a[a.Length / 2]:0.00}・95%点 {a[(int)(a.Length * 0.95)]:0.00}・最大 {a[a.Length - 1]:0.00}cm（1cm 以上 {a.Count(x => x >= 1d)}・3cm 以上 {a.Count(x => x >= 3d)}・全 {a.Length} コマ）");
        }

        internal static string ShotPath(string p)
        {
            // An empty string is returned unchanged rather than being resolved against ShotRoot.
            // Rooted paths also pass through as they are.
            if (p.Length != 0 && !Path.IsPathRooted(p))
            {
                return Path.Combine(ShotRoot, p);
            }
            return p;
        }

        /// <summary>
        /// Unset and empty variables both fall back to d. The two helpers below behave identically.
        /// </summary>
        internal static string EnvOr(string n, string d)
        {
            string a = Environment.GetEnvironmentVariable(n);
            return string.IsNullOrEmpty(a) ? d : a;
        }

        internal static string EnvOrFallback(string n, string d)
        {
            string a = Environment.GetEnvironmentVariable(n);
            return string.IsNullOrEmpty(a) ? d : a;
        }

        internal static string EnvOrElse(string n, string d)
        {
            string a = Environment.GetEnvironmentVariable(n);
            return string.IsNullOrEmpty(a) ? d : a;
        }

        /// <summary>
        /// A nonzero bridge result means failure and gives null. On success the position is
        /// converted with ToM.
        /// </summary>
        internal static Vector3? TryWorldPosition(ulong n)
        {
            if (RbfxBridge.NodeGetWorldPosition(n, out RbfxVector3 p) != 0)
            {
                return null;
            }
            return ToM(p);
        }

        /// <summary>
        /// The result is ToM scaled by Cm. On failure every component is NaN, so callers must
        /// filter NaN, as DriftSummary does.
        /// </summary>
        internal static Vector3 WorldPositionCm(ulong n)
        {
            if (RbfxBridge.NodeGetWorldPosition(n, out RbfxVector3 p) != 0)
            {
                return new Vector3(float.NaN);
            }
            return ToM(p) * Cm;
        }

        /// <summary>
        /// On failure this returns identity, which cannot be told apart from a real unrotated node.
        /// </summary>
        internal static Quaternion WorldRotation(ulong n)
        {
            if (RbfxBridge.NodeGetWorldRotation(n, out RbfxQuaternion q) != 0)
            {
                return Quaternion.Identity;
            }
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }

        private void ShowStatus(string s)
        {
            SetStatus(s, false);
        }

        /// <summary>
        /// A relative name is resolved under root/atoi_videofit_in. Rooted paths are kept.
        /// </summary>
        private static string VideoInputPath(string p, string root)
        {
            if (!Path.IsPathRooted(p))
            {
                return Path.Combine(root, "atoi_videofit_in", p);
            }
            return p;
        }

        /// <summary>
        /// Reads a whole file from the app package as text. Both the stream and the reader are
        /// disposed when the method returns.
        /// </summary>
        internal static async Task<string> ReadPackageText(string p)
        {
            await using Stream s = await FileSystem.OpenAppPackageFileAsync(p);
            using StreamReader r = new StreamReader(s);
            return await r.ReadToEndAsync();
        }

        /// <summary>
        /// Counts the outcome into ok or ng and logs one OK/NG line with the description, so a run
        /// can report totals at the end.
        /// </summary>
        private static void Check(bool cond, string what, ref int ok, ref int ng)
        {
            if (cond)
            {
                ok++;
            }
            else
            {
                ng++;
            }
            Log("[Video] " + (cond ? "OK" : "NG") + " " + what);
        }

        /// <summary>
        /// Compares by reference, so even an equal-looking player counts as stale once _player has
        /// been replaced.
        /// </summary>
        private bool IsStalePlayer(ScenePlayer p)
        {
            return !ReferenceEquals(p, _player);
        }

        internal static string MemorySplit()
        {
            return ProcessMemory.Split();
        }

        internal static string SceneDir(string id)
        {
            return Path.GetDirectoryName(SceneFilePath(id));
        }

        internal static string SpeechDir(string id)
        {
            return Path.Combine(SceneDir(id), "speech");
        }

        /// <summary>
        /// Returns an empty list when the speech folder is missing. Otherwise the list is sorted
        /// ordinally, which makes the order the same on every platform and culture.
        /// </summary>
        internal static List<string> SpeechFiles(string id, string glob)
        {
            if (!Directory.Exists(SpeechDir(id)))
            {
                return new List<string>();
            }
            return Directory.GetFiles(SpeechDir(id), glob).OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Recursively removes the whole scene folder, including speech, for two fixed test scene
        /// ids.
        /// </summary>
        internal static void DeleteTestScenes()
        {
            foreach (string c in new[] { "vvt2_a", "vvt2_stop" })
            {
                if (Directory.Exists(SceneDir(c)))
                {
                    Directory.Delete(SceneDir(c), true);
                }
            }
        }

        internal static void WriteScene(string id, JsonNode scene)
        {
            // Creates the scene folder first so that the write succeeds on a fresh id.
            Directory.CreateDirectory(SceneDir(id));
            File.WriteAllText(SceneFilePath(id), scene.ToJsonString());
        }

        /// <summary>
        /// Assumes actors[0].voice exists and is an object. A missing key fails here instead of
        /// returning null.
        /// </summary>
        internal static JsonObject FirstActorVoice(JsonNode scene)
        {
            return scene["actors"][0]["voice"].AsObject();
        }

        internal static JsonArray FirstAudioScript(JsonNode scene)
        {
            return scene["audio"][0]["script"].AsArray();
        }

        /// <summary>
        /// Parses the file and returns the element at index 1 of "lines" as JSON text. A missing
        /// file or a shorter array fails.
        /// </summary>
        internal static string SecondLineJson(string p)
        {
            return JsonNode.Parse(File.ReadAllText(p))["lines"][1].ToJsonString();
        }

        private void OnUnloaded(object sender, EventArgs e)
        {
            OnDemoUnloadedLeaveGate();
        }

        private void ShowError(string m)
        {
            SetStatus(m, true);
        }

        private (float, float, float) PrimaryColor(string id)
        {
            return ColorFor(id, _primaryColors);
        }

        private FabricChoice PrimaryFabric(string id)
        {
            return FabricFor(id, _primaryFabrics);
        }

        internal static string ContentHash(byte[] b)
        {
            // Drops every byte of value 13 before hashing, so inputs differing only in those bytes
            // give the same hash. The result is the first 16 lowercase hex characters of SHA-256.
            return Convert.ToHexString(SHA256.HashData(b.Where(x => x != 13).ToArray())).Substring(0, 16).ToLowerInvariant();
        }

        internal static string FloatsHash(float[] a)
        {
            // Hashes the raw in-memory bytes of the floats, so -0 and 0, or different NaN
            // payloads, hash differently. The hex of the first 8 digest bytes gives 16 uppercase
            // characters.
            return Convert.ToHexString(SHA256.HashData(MemoryMarshal.AsBytes(a.AsSpan())), 0, 8);
        }

        private (float, float, float) ColorOfPrimary(string id)
        {
            return ColorFor(id, _primaryColors);
        }

        private FabricChoice FabricOfPrimary(string id)
        {
            return FabricFor(id, _primaryFabrics);
        }

        /// <summary>
        /// Fingerprints shells from their rest positions and indices only, so differences in
        /// normals, base positions or weights do not change it.
        /// </summary>
        internal static string ShellHash(params BodyShellBuilder.Shell[] ss)
        {
            ulong h = 1469598103934665603ul;

            // Each value is XORed into the running state, which is then multiplied by a fixed odd
            // constant. Order matters, so swapping two shells changes the hash.
            void Mix(long x)
            {
                h ^= (ulong)x;
                h *= 1099511628211ul;
            }

            foreach (BodyShellBuilder.Shell d in ss)
            {
                // A null shell still mixes a marker, so [null, s] and [s] hash differently.
                if (d == null)
                {
                    Mix(-1L);
                    continue;
                }
                foreach (Vec3 g in d.RestCm)
                {
                    Mix(BitConverter.DoubleToInt64Bits(g.X));
                    Mix(BitConverter.DoubleToInt64Bits(g.Y));
                    Mix(BitConverter.DoubleToInt64Bits(g.Z));
                }
                foreach (uint i in d.Indices)
                {
                    Mix(i);
                }
            }
            // Always 16 lowercase hex digits, with leading zeros kept.
            return h.ToString("x16");
        }

        /// <summary>
        /// Splits a fit into named, ordered groups of floats so that FirstDifference can name the
        /// group where two runs diverge. Null pad arrays become empty groups instead of throwing.
        /// </summary>
        internal static List<(string, float[])> GlassesFitParts(GlassesBuilder.Fit f)
        {
            return new List<(string, float[])>
            {
                ("ex・up・fwd・origin", Flatten(f.Ex, f.Up, f.Forward, f.Origin)),
                ("目・中心", Flatten(f.EyeR, f.EyeL, f.CenterR, f.CenterL)),
                ("寸法", new float[] { (float)f.PdCm, (float)f.LensWidthCm, (float)f.BridgeCm, (float)f.TempleHalfWidthCm, (float)f.HeadHalfWidthR, (float)f.HeadHalfWidthL }),
                ("ヒンジ・耳", Flatten(f.HingeR, f.HingeL, f.EarRootR, f.EarRootL, f.EarRestR, f.EarRestL)),
                ("輪郭 右", Flatten(f.OutlineR)),
                ("輪郭 左", Flatten(f.OutlineL)),
                ("テンプル 右", Flatten(f.TemplePathR)),
                ("テンプル 左", Flatten(f.TemplePathL)),
                ("パッド", Flatten(f.PadCenters ?? Array.Empty<Vector3>())),
                ("パッドの法線", Flatten(f.PadNormals ?? Array.Empty<Vector3>())),
            };
        }

        /// <summary>
        /// Lays vectors out as x, y, z in order; two vectors give six floats.
        /// </summary>
        internal static float[] Flatten(params Vector3[] v)
        {
            return v.SelectMany(x => new float[] { x.X, x.Y, x.Z }).ToArray();
        }

        /// <summary>
        /// Walks a's groups and values in order and returns the first position whose float bits
        /// differ. b must have at least as many groups and values as a, and extra values in b are
        /// never checked.
        /// </summary>
        internal static string FirstDifference(List<(string, float[])> a, List<(string, float[])> b)
        {
            for (int d = 0; d < a.Count; d++)
            {
                for (int e = 0; e < a[d].Item2.Length; e++)
                {
                    // Comparing bits instead of values catches -0 versus 0, and it treats
                    // identical NaNs as equal where == would not.
                    if (BitConverter.SingleToInt32Bits(a[d].Item2[e]) != BitConverter.SingleToInt32Bits(b[d].Item2[e]))
                    {
                        return string.Format(CultureInfo.InvariantCulture, "{0} の {1} 個目 {2:R} ≠ {3:R}",
                            a[d].Item1, e, a[d].Item2[e], b[d].Item2[e]);
                    }
                }
            }
            // Null means no differing bit was found.
            return null;
        }

        /// <summary>
        /// The recorder is a shared static. It is set for the duration of build, and the list
        /// filled during the build is returned.
        /// </summary>
        private static List<(string, float[])> RecordGlassesBuild(Action build)
        {
            GlassesBuilder.Rec = new List<(string, float[])>();
            try
            {
                build();
                return GlassesBuilder.Rec;
            }
            finally
            {
                // Cleared even when build throws, so later builds outside a recording do not
                // append to a stale list.
                GlassesBuilder.Rec = null;
            }
        }

        /// <summary>
        /// Unlike ShellHash, this dumps every shell array, including base positions, normals and
        /// bone weights, as raw bit patterns for exact comparison.
        /// </summary>
        internal static long[] ShellBits(BodyShellBuilder.Shell[] ss)
        {
            List<long> a = new List<long>();
            foreach (BodyShellBuilder.Shell d in ss)
            {
                // Null shells add a -1 marker so the positions of later shells stay aligned.
                if (d == null)
                {
                    a.Add(-1L);
                    continue;
                }
                foreach (Vec3 g in d.RestCm)
                {
                    a.Add(BitConverter.DoubleToInt64Bits(g.X));
                    a.Add(BitConverter.DoubleToInt64Bits(g.Y));
                    a.Add(BitConverter.DoubleToInt64Bits(g.Z));
                }
                foreach (Vec3 g in d.BaseCm)
                {
                    a.Add(BitConverter.DoubleToInt64Bits(g.X));
                    a.Add(BitConverter.DoubleToInt64Bits(g.Y));
                    a.Add(BitConverter.DoubleToInt64Bits(g.Z));
                }
                foreach (Vec3 g in d.Normals)
                {
                    a.Add(BitConverter.DoubleToInt64Bits(g.X));
                    a.Add(BitConverter.DoubleToInt64Bits(g.Y));
                    a.Add(BitConverter.DoubleToInt64Bits(g.Z));
                }
                foreach (uint k in d.Indices)
                {
                    a.Add(k);
                }
                // Weights are floats, so their 32-bit patterns are widened to long.
                foreach (float m in d.BoneWeights)
                {
                    a.Add(BitConverter.SingleToInt32Bits(m));
                }
            }
            return a.ToArray();
        }

        /// <summary>
        /// Returns a dash for an empty list, since Min, Max and Average would throw on it.
        /// </summary>
        internal static string MinAvgMax(List<double> v)
        {
            if (v.Count == 0)
            {
                return "—";
            }
            return string.Format(CultureInfo.InvariantCulture, "最低 {0:F2}・平均 {1:F2}・最大 {2:F2}", v.Min(), v.Average(), v.Max());
        }

        /// <summary>
        /// Always logs through Log. A failed append to logPath is ignored, so file logging never
        /// interrupts the run.
        /// </summary>
        private static void LogToFile(string m, string logPath)
        {
            Log(m);
            try
            {
                File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} {m}\n");
            }
            catch (Exception)
            {
            }
        }

        private byte[] PoseFileBytes(int leadIn, int frames, BodySeedSkin.Result bodySkin)
        {
            using MemoryStream ms = new MemoryStream();
            using BinaryWriter w = new BinaryWriter(ms);
            // Header: an 8-byte ASCII tag, the total frame count (lead-in plus frames), the
            // lead-in count, the bone count and the constant 1/60 as a float.
            w.Write(Encoding.ASCII.GetBytes("ATPOSE1\0"));
            w.Write(leadIn + frames);
            w.Write(leadIn);
            w.Write(bodySkin.Bones.Length);
            w.Write(1f / 60f);
            // Bone names are length-prefixed UTF-8, in the same order as bodySkin.Bones.
            foreach (BodySeedSkin.Bone bone in bodySkin.Bones)
            {
                byte[] name = Encoding.UTF8.GetBytes(bone.Name);
                w.Write(name.Length);
                w.Write(name);
            }
            // Pose matrices follow as raw floats, right after the names.
            foreach (float m in RecordPoses(leadIn, null, null, null, null, null).Matrices)
            {
                w.Write(m);
            }
            // The writer is flushed before ToArray so all buffered bytes are in the result.
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Parses with the invariant culture. An unset or unparsable variable yields fallback.
        /// </summary>
        internal static double EnvDouble(string name, double fallback)
        {
            return double.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Float, CultureInfo.InvariantCulture, out double a) ? a : fallback;
        }

        /// <summary>
        /// Bundles everything that drives one additional actor in the scene. Items defaults to null
        /// and ShellsHideSkin to false.
        /// </summary>
        private sealed record ExtraActor(
            string Id,
            SceneAssembler Scene,
            SceneAnimator Animator,
            ScenePlayer Player,
            string BodyId,
            string Label,
            IReadOnlyList<JsonNode> Items = null,
            bool ShellsHideSkin = false);
    }
}
