/*
 * Loads a scene's voice clips into mouth-movement envelopes and logs loading stages.
 * LoadSceneAudioAsync resolves each clip beside the scene file. It copies the clip from the app
 * package when absent, then builds the envelope on a worker thread and collects readable reasons
 * for every clip it skips. LogLoadStateAsync records the current stage and, only when LoadShotsDir
 * is set, saves a screenshot plus wrist orientations for the main scene, every crowd member and
 * any scene still being assembled.
 */
using System;
using System.Linq;

namespace NorroRia.Pages
{
    public partial class DemoPage : global::NorroRia.Rbfx.RbfxHostPage
    {
        /// <summary>
        ///     台本が持つ音声を読み、口パク用の包絡線にする。見つからない・読めない録音は理由を並べて返す。
        ///     包絡線の器を渡されなかったときは、先に今の音声を片付けてから新しく作る。
        /// </summary>
        private async global::System.Threading.Tasks.Task<(global::System.Collections.Generic.Dictionary<string, global::NorroRia.Motion.AudioEnvelope> Envelopes, global::System.Collections.Generic.List<string> Missing)> LoadSceneAudioAsync(
            string sceneId, global::NorroRia.Motion.ScenePlayer.Scene scene,
            global::System.Collections.Generic.Dictionary<string, global::NorroRia.Motion.AudioEnvelope>? envelopes = null)
        {
            // A caller that passes its own dictionary keeps its existing audio and entries; only a
            // fresh load clears playing audio first.
            if (envelopes == null)
            {
                DisposeAudio();
            }
            envelopes ??= new global::System.Collections.Generic.Dictionary<string, global::NorroRia.Motion.AudioEnvelope>(
                global::System.StringComparer.Ordinal);
            var missing = new global::System.Collections.Generic.List<string>();

            foreach (var clip in scene.Audio)
            {
                // Clips with no file, or whose Id already has an envelope, are skipped. A
                // prefilled dictionary therefore loads only new clips, and a repeated Id loads
                // once.
                if (clip.File.Length == 0 || envelopes.ContainsKey(clip.Id))
                {
                    continue;
                }
                // Clip files are resolved relative to the scene file's folder, so a file name with
                // subfolders lands in a subfolder there.
                string path = global::System.IO.Path.Combine(
                    global::System.IO.Path.GetDirectoryName(SceneFilePath(sceneId))!, clip.File);
                await RefreshBundledSceneFileAsync(
                    sceneId, path, [$"scenes/{sceneId}.{clip.File}", $"scenes/{clip.File}"], Log);
                if (!global::System.IO.File.Exists(path))
                {
                    bool copied = false;
                    string? cause = null;
                    // The scene-prefixed package name wins over the shared one. For scene "intro"
                    // and file "a.wav", it tries "scenes/intro.a.wav" first, then "scenes/a.wav",
                    // and stops at the first copy that succeeds.
                    foreach (var rel in new[] { $"scenes/{sceneId}.{clip.File}", $"scenes/{clip.File}" })
                    {
                        try
                        {
                            await using var pkg = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(rel);
                            global::System.IO.Directory.CreateDirectory(global::System.IO.Path.GetDirectoryName(path)!);
                            await using var outp = global::System.IO.File.Create(path);
                            await pkg.CopyToAsync(outp);
                            Log($"[Audio] 同梱の録音 {rel} を写した → {path}");
                            copied = true;
                            break;
                        }
                        catch (global::System.Exception e)
                        {
                            // Only the last failure's message survives, so when both names fail
                            // the report shows the second attempt's reason.
                            cause = e.Message;
                            // 写しかけの空ファイルを残さない（次の試行や別の場面で「在る」判定を踏まないように）。
                            if (global::System.IO.File.Exists(path) && new global::System.IO.FileInfo(path).Length == 0)
                            {
                                global::System.IO.File.Delete(path);
                            }
                        }
                    }
                    if (!copied)
                    {
                        missing.Add(NorroRia.Localization.Str.Main_AudioFileMissing(clip.File, cause));
                        // A clip that could not be copied gets no envelope attempt, and its reason
                        // is already recorded.
                        continue;
                    }
                }
                try
                {
                    var sw = global::System.Diagnostics.Stopwatch.StartNew();
                    // 包絡線は描く側のフレーム予算に数えない。場を読む間に別の糸で作る。
                    var env = await global::System.Threading.Tasks.Task.Run(
                        () => global::NorroRia.Motion.AudioEnvelope.FromWavFile(path));
                    // A failed read leaves no entry, so calling again with the same dictionary
                    // retries that clip.
                    envelopes[clip.Id] = env;
                    Log($"[Audio] {path}：{env.Describe()}（{sw.ElapsedMilliseconds}ms）");
                    // Clips marked not to sound still get an envelope, because the mouth movement
                    // needs it.
                    if (!clip.Sound)
                    {
                        Log($"[Audio] {clip.Id} は sound:false（口パクだけ。鳴らさず書き出しにも混ぜない）");
                    }
                }
                catch (global::System.Exception e)
                {
                    missing.Add(NorroRia.Localization.Str.Main_AudioReadFailed(clip.File, e.Message));
                }
            }
            // The mute notice is added only when at least one clip would actually sound and has a
            // file.
            if (AudioMuted && scene.Audio.Any(a => a.Sound && a.File.Length > 0)
                && !missing.Contains(NorroRia.Localization.Str.Main_AudioMutedByEnv))
            {
                // 端末側の設定で無音にしていることを、黙らせない。
                missing.Add(NorroRia.Localization.Str.Main_AudioMutedByEnv);
            }
            // The returned dictionary is the same instance the caller passed, when one was given.
            return (envelopes, missing);
        }

        /// <summary>
        ///     読み込みの段階を覚え、撮り置き先があれば少し待ってからその場を撮り、各役の手の向きと一緒に本体のログに残す。
        /// </summary>
        private async global::System.Threading.Tasks.Task LogLoadStateAsync(string label, global::NorroRia.Rbfx.SceneAssembler? building, string? buildingId)
        {
            // The stage is remembered even when no screenshots are being taken.
            _loadStage = label;
            if (LoadShotsDir != null)
            {
                global::System.IO.Directory.CreateDirectory(LoadShotsDir);
                await global::System.Threading.Tasks.Task.Delay(512);
                // The counter is shared across calls and padded to two digits. The third call with
                // label "ready" yields "03_ready".
                string fileLabel = $"{++_loadShotN:00}_{label}";
                var culture = global::System.Globalization.CultureInfo.InvariantCulture;
                var targets = new global::System.Collections.Generic.List<(string Id, global::NorroRia.Rbfx.SceneAssembler? Scene)>
                {
                    // 台本の先頭の役の名を添える。
                    (_player?.Source.Actors.FirstOrDefault()?.Id ?? "a1", _scene),
                };
                targets.AddRange(_crowd.Select(x => (x.Id, (NorroRia.Rbfx.SceneAssembler?)x.Scene)));
                if (building != null)
                {
                    targets.Add((buildingId ?? "?", building));
                }
                var labels = new global::System.Collections.Generic.List<string>();
                foreach (var (id, scene) in targets)
                {
                    var parts = new global::System.Collections.Generic.List<string>();
                    foreach (var (side, lbl) in new[] { ("L", "右"), ("R", "左") })
                    {
                        // A hand is reported only when all three bones resolve. A scene with
                        // neither hand reads "骨なし".
                        if (WristNormal($"Index_bone1_{side}", scene) is { } a1 && WristNormal($"Index_bone2_{side}", scene) is { } b2
                            && WristNormal($"Little_bone2_{side}", scene) is { } cu)
                        {
                            // 法線が「+Z 前」になるように符号をそろえる。
                            var n = global::System.Numerics.Vector3.Normalize(side == "L"
                                ? global::System.Numerics.Vector3.Cross(b2 - a1, cu - a1)
                                : global::System.Numerics.Vector3.Cross(cu - a1, b2 - a1));
                            // Forward prints -n.Z and outward mirrors X for the "R" side. The
                            // wrist X is negated, so both hands print in one frame.
                            parts.Add(FormattableString.Invariant(
                                $"{lbl}手 前{-n.Z:+0.00;-0.00} 上{n.Y:+0.00;-0.00} 外{(side == "L" ? n.X : -n.X):+0.00;-0.00}・手首 ({-a1.X:0.00}, {a1.Y:0.00}, {a1.Z:0.00})"));
                        }
                    }
                    // The scene still being assembled is tagged so it can be told apart from
                    // loaded ones.
                    labels.Add($"{id}{(scene == building ? "（組んでいる）" : "")}：{(parts.Count > 0 ? string.Join("／", parts) : "骨なし")}");
                }
                var shot = RbfxMauiHost.Native.RbfxBridge.SaveVisualProof();
                string path = VisualProofPath;
                // A screenshot counts only if the bridge reports Ok and the file actually exists.
                bool shotSaved = shot == RbfxMauiHost.Native.RbfxApiResult.Ok && global::System.IO.File.Exists(path);
                if (shotSaved)
                {
                    // The screenshot is moved into the shots folder, overwriting any same-named
                    // file. Deleting the source keeps a stale image from passing the next call's
                    // existence check.
                    global::System.IO.File.Copy(path, global::System.IO.Path.Combine(LoadShotsDir!, fileLabel + ".png"), true);
                    global::System.IO.File.Delete(path);
                }
                // The scene clock prints with three decimals, or "なし" when no player exists.
                Log($"[LoadShot] {fileLabel}（{(shotSaved ? "画あり" : $"画なし {shot}")}・場面の時計 {(_player == null ? "なし" : _clock.ToString("0.000", global::System.Globalization.CultureInfo.InvariantCulture))}）{string.Join("｜", labels)}");
            }
        }
    }
}
