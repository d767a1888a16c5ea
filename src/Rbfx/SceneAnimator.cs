/*
 * Prepares and plays scene-script motion on the assembled body. PrepareAsync runs first: it
 * scales, mirrors and retargets each motion the script needs, then writes one .ani per layer into
 * the cache and records its path in _paths. Apply runs once per frame. It looks up those paths,
 * keeps _playing in step with the layers the frame lists, and sets bone time, weight, morphs and
 * gaze through the native bridge. StopAll undoes the playback, morph and gaze state and is also
 * called at the start of PrepareAsync.
 */
using NorroRia.Motion;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

/// <summary>
/// 台本（ScenePlayer）のフレームを、組み上がった体へ当てる。動きはその体向けに取り直した専用の
/// .ani（MotionRetargeter）で各層へ載せ、表情は morph、視線は体側へ渡す。
///
/// 遅い処理（読み込み・リターゲット・書き出し）は PrepareAsync で。毎フレームは骨の時刻・重み・
/// morph・視線を C API 直叩き。UI 層なし。
/// </summary>
public sealed class SceneAnimator
{
    private readonly SceneAssembler _scene;
    private readonly Action<string> _log;

    /// <summary>
    /// Counted when a key already in _playing has to be played again because the controller no
    /// longer reports a time for it.
    /// </summary>
    public int Replays { get; private set; }   // 同じ層を打ち直した数

    /// <summary>(動き名, 層, 反転, 強度)→.ani の絶対パス。</summary>
    private readonly Dictionary<(string, int, bool, double), string> _paths = new();

    /// <summary>いまモデルに再生中と思っている (.ani パス, 層)。</summary>
    private readonly HashSet<(string, int)> _playing = new();

    /// <summary>動き名→視線の係数（1 未満のものだけ。無ければ 1）。</summary>
    private readonly Dictionary<string, double> _gazeOf = new(StringComparer.Ordinal);

    public SceneAnimator(SceneAssembler scene, Action<string> log)
    {
        _scene = scene;
        _log = log;
    }

    /// <summary>
    /// 台本に要る動き・層ごとの専用 .ani をリターゲットして、キャッシュの demo_ani へ書き出す。
    /// </summary>
    /// <param name="clearOld">古い .ani を消す。</param>
    /// <param name="includeNeck">首（Head1）の骨の動きも .ani に入れる。false なら首は視線だけで回す。</param>
    public async Task<string> PrepareAsync(ScenePlayer player, IReadOnlyList<MotionLibrary.Info> library, bool clearOld = true, bool includeNeck = true)
    {
        // Stopping first means _playing never refers to paths that are about to be cleared or
        // deleted.
        StopAll();
        _paths.Clear();

        string dir = Path.Combine(FileSystem.CacheDirectory, "demo_ani");
        Directory.CreateDirectory(dir);
        if (clearOld)
        {
            foreach (string f in Directory.EnumerateFiles(dir, "*.ani"))
            {
                // A file that cannot be deleted is left in place; a later Write to the same path
                // overwrites it.
                try { File.Delete(f); } catch { }
            }
        }

        // A layer-0 segment also needs a layer-1 file, so it expands into two tuples. Distinct
        // means each tuple is written only once.
        var needed = player.Segments
            .SelectMany(s => s.Layer == 0
                ? new[] { (s.Motion, 0, s.Mirror, s.Intensity), (s.Motion, 1, s.Mirror, s.Intensity) }
                : new[] { (s.Motion, s.Layer, s.Mirror, s.Intensity) })
            .Distinct().ToList();
        // ToDictionary throws if a name repeats, and byName[motion] below throws if the script
        // names a motion the library lacks.
        var byName = library.ToDictionary(m => m.Name, StringComparer.Ordinal);
        _gazeOf.Clear();
        foreach (var m in library)
        {
            // Only factors below 1 are kept; lookups in Apply fall back to 1.
            if (m.Gaze < 1.0) _gazeOf[m.Name] = m.Gaze;
        }

        // The key leaves out the layer, so layers 0 and 1 share one retarget result and only the
        // file writes repeat.
        var retargeted = new Dictionary<(string name, bool mirror, double mag), MotionRetargeter.Result>();
        var missing = new SortedSet<string>(StringComparer.Ordinal);
        AniFile? stand = null;    // intensity≠1 を初めて要したときに読む（pose_stand)
        foreach (var (motion, layer, mirror, intensity) in needed)
        {
            // 強度を掛けるのはリターゲットの前
            if (!retargeted.TryGetValue((motion, mirror, intensity), out var result))
            {
                var ani = await MotionLibrary.LoadAniAsync(byName[motion]);
                if (intensity != 1.0)
                {
                    // pose_stand is loaded at most once and only when some intensity is not 1.
                    stand ??= await MotionLibrary.LoadAniAsync(byName["pose_stand"]);
                    ani = MotionIntensity.Scale(ani, stand, intensity);
                }

                if (mirror)
                {
                    ani = MotionMirror.Mirror(ani);     // 反転もリターゲットの前
                }

                result = MotionRetargeter.Retarget(ani, _scene.Rest, _scene.RootOffsetScale, motion,
                    true);
                // Without the neck, the neck bone's track is dropped so only the gaze turns it.
                if (!includeNeck) result.Ani.Tracks.RemoveAll(t => t.Name == "Head1");
                retargeted[(motion, mirror, intensity)] = result;
                foreach (var b in result.MissingBones)
                {
                    missing.Add(b);
                }
            }

            // パスは体・動き・反転・強度・層で決める。
            string path = Path.Combine(dir, $"{_scene.BodyTag}_{motion}{(mirror ? "_M" : "")}"
                                            + $"{(intensity != 1.0 ? $"_I{(int)Math.Round(intensity * 1000)}" : "")}{(includeNeck ? "" : "_NN")}_L{layer}.ani");
            // Example path: a motion walk, mirrored, at intensity 0.5 on layer 1 ends in
            // walk_M_I500_L1.ani.
            result.Ani.Write(path);
            _paths[(motion, layer, mirror, intensity)] = path;
        }

        return $"動き {retargeted.Count} 本・層ごとの .ani {_paths.Count} 個"
               + (missing.Count > 0 ? "／体に無い骨 " + string.Join(",", missing) : "");
    }

    /// <summary>フレームを体へ当てる：動き（骨）と morph と視線。</summary>
    public void Apply(ScenePlayer.Frame frame)
    {
        ulong body = _scene.BodyModel;
        // With no valid body, _playing and the gaze state stay untouched for this frame.
        if (!RbfxSceneUtilities.IsHandleValid(body))
        {
            return;
        }

        // Keys seen this frame; anything in _playing but not here is stopped below.
        var now = new HashSet<(string, int)>();

        // 動きの骨。続いている層は時刻と重みを当て、外れたのはその再生だけ止める。
        foreach (var layer in frame.Layers)
        {
            // Layers whose tuple was never prepared are skipped silently.
            if (!_paths.TryGetValue((layer.Motion, layer.Layer, layer.Mirror, layer.Intensity), out var path))
            {
                continue;
            }

            var key = (path, layer.Layer);
            now.Add(key);
            if (!_playing.Contains(key)
                || RbfxBridge.AnimationControllerGetTime(body, path, layer.Layer, out _) != RbfxApiResult.Ok)
            {
                // On failure the key is neither added to _playing nor counted as a replay, so the
                // next frame tries again.
                var rc = RbfxBridge.AnimationControllerPlay(body, path, layer.Layer, 1);
                if (rc != RbfxApiResult.Ok)
                {
                    _log($"[Scene] {layer.Motion} を層{layer.Layer}に載せられない rc={rc} err={RbfxBridge.GetLastError()}");
                    continue;
                }

                // Speed 0 stops the controller from advancing time, so the SetTime call on each
                // frame is the only clock.
                RbfxBridge.AnimationControllerSetSpeed(body, path, layer.Layer, 0f);
                if (!_playing.Add(key))
                {
                    Replays++;      // 打ち直し
                }
            }

            // Time is normalized to 0..1. For example, Time 3 with length 2 gives 1.5, clamped to
            // 0.99999 so the clip stays just short of its end. A zero length gives 0.
            float norm = layer.LengthSeconds > 0
                ? (float)Math.Clamp(layer.Time / layer.LengthSeconds, 0, 0.99999)
                : 0f;
            RbfxBridge.AnimationControllerSetTime(body, path, layer.Layer, norm);
            RbfxBridge.AnimationControllerSetWeight(body, path, layer.Layer, (float)layer.Weight, 0f);
        }

        // ToList takes a snapshot, so keys can be removed from _playing inside the loop.
        foreach (var key in _playing.Where(k => !now.Contains(k)).ToList())
        {
            RbfxBridge.AnimationControllerStop(body, key.Item1, key.Item2, 0f);
            _playing.Remove(key);
        }

        // 表情（morph）。
        foreach (var (name, weight) in frame.Morphs)
        {
            FaceMorphWeights.Set(body, _scene.MorphNames, name, (float)weight);
        }

        // 視線。
        _scene.GazeNow = frame.Gaze;
        // With no gaze target the factor resets to 1. Otherwise the motions in the frame's layers
        // decide it, using the sub-1 factors from _gazeOf.
        _scene.GazeMotionFactor = frame.Gaze == null
            ? 1.0
            : ScenePlayer.MotionGazeFactor(frame.Layers,
                m => _gazeOf.TryGetValue(m, out double g) ? g : 1.0);
    }

    /// <summary>いまの姿の骨の行列（体の skin 行列を並べたもの。体が無ければ空）。切り替えの前後の比べに使う。</summary>
    public float[] FinalMatrices() => _scene.BodyPose?.SkinMatricesAppSpace() ?? [];

    /// <summary>動きを止め、morph を 0 に戻し、視線を外す。</summary>
    public void StopAll()
    {
        ulong body = _scene.BodyModel;
        // If the handle is invalid, nothing is sent to the controller, but the tracked state is
        // still cleared below.
        if (RbfxSceneUtilities.IsHandleValid(body))
        {
            foreach (var (path, layer) in _playing)
            {
                RbfxBridge.AnimationControllerStop(body, path, layer, 0f);
            }
            foreach (var name in _scene.MorphNames)
            {
                FaceMorphWeights.Set(body, _scene.MorphNames, name, 0f);
            }
        }

        _playing.Clear();
        _scene.GazeNow = null;
    }
}
