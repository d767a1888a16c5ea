/*
 * Runs two diagnostic passes over the avatar scene on this host page and writes every finding to
 * Log under a bracketed tag. The shell pass opens the scene and, if there are shells that are not
 * rigid, measures how far they poke through against recorded poses. It then times shell updates,
 * tracks sole heights and ankle angles across the clip, saves screenshots at set times and angles,
 * and times switching through items. The appearance pass times makeup and wig switches with memory
 * readings and saves a shot for each combination. Both clear _running and _cameraFollowsScene
 * after opening, drive the scene through _clock or directly applied poses, and set camera
 * following back in finally.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Bake;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Utilities;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>殻の確認：服の殻の突き抜け、殻の 1 フレームの時間、靴底と床の高さを測り、
    /// 各時刻・各向きの画面を残してから、品目を順に切り替えて時間を記録する。</summary>
    private async Task ShellCheckAsync()
    {
        // Invariant culture keeps '.' as the decimal point when ATOI_SHELL_TIMES is parsed and
        // shot names are stamped, whatever the machine locale.
        var inv = CultureInfo.InvariantCulture;
        Log("[Shell] ===== 殻の確認 開始 =====");
        string dir = FreshShotDirectory("atoi_demo_shell");
        string bodyEnv = Environment.GetEnvironmentVariable("ATOI_BODY");
        if (!string.IsNullOrEmpty(bodyEnv))
        {
            // Picks the first body pattern whose BodyId contains ATOI_BODY, ignoring case; with no
            // match FirstOrDefault leaves null. It is set before OpenSceneAsync and always cleared
            // in finally.
            _overrideBody = BodyMeshLoader.Patterns
                .Select(p => p.BodyId)
                .FirstOrDefault(id => id.Contains(bodyEnv, StringComparison.OrdinalIgnoreCase));
        }

        try
        {
            var sw = Stopwatch.StartNew();
            // On failure the status label text is logged and the method returns; finally still
            // runs.
            if (!await OpenSceneAsync(null))
            {
                Log("[Shell] NG 場面を開けなかった：" + StatusLabel.Text);
                return;
            }
            Log($"[Shell] 場面を開いた {sw.Elapsed.TotalSeconds:0.0}秒：体型 {BodyMeshLoader.Patterns[_bodyIndex].BodyId}・衣服 {string.Join("+", _garments)}・品目 {ItemsLabel}・{ModeLabel}");

            var bodySkin = _scene.BodySkin;
            if (bodySkin == null || _player == null)
            {
                Log("[Shell] NG 体のスキニングか場面が無い");
                return;
            }
            // Only camera following is restored in finally; _running is left false after the run.
            _running = false;
            _cameraFollowsScene = false;

            // 突き抜け：固くない殻を記録した姿勢でスキニングし、肌と布に対して測る
            if (_lastShells.Any(x => x.Item1.Rigid == null)
                && Environment.GetEnvironmentVariable("ATOI_SHELL_SKIP_POKE") != "1")
            {
                // Poke-through is measured only for shells with no Rigid part, and
                // ATOI_SHELL_SKIP_POKE=1 skips it. After recording, the animator is set to the
                // clip's time-0 pose and applied to the body at once.
                var poses = RecordPoses(PoseLeadInFrames, null, null, null, null, null);
                _animator.Apply(_player.Evaluate(0d, 0d, null, 0d, 1d, 0d));
                _scene.ApplyBodyPoseNow();

                var layers = new List<BakeCheck.Layer>();
                foreach (var (item, shell) in _lastShells.Where(x => x.Item1.Rigid == null))
                {
                    // A shell flagged HideUnderCloth is measured in the form DropUnderCloth
                    // returns as its first item, not as the full shell.
                    var used = shell.HideUnderCloth ? _scene.DropUnderCloth(shell).Item1 : shell;
                    // Each shell is skinned over the recorded poses into its own layer, tagged
                    // with the item id.
                    BakeData baked = LightGarments.Skin(used.RestXyz(), used.BoneIndices, used.BoneWeights, used.Indices, poses);
                    layers.Add(new BakeCheck.Layer(item.Id, baked, null, null, null));
                }

                // Cloth layers join the check only when BakesForCheck returns bakes for these
                // poses.
                var bakes = BakesForCheck(poses);
                if (bakes != null)
                    layers.AddRange(BakeLayers(_garments, bakes, null, null));

                // The hidden-body array is taken into a local before the background task starts.
                // Its count of true entries is logged as hidden skin, or 0 when it is null.
                bool[] hidden = _lastHiddenBody;
                // Measurement runs on a thread-pool thread and is awaited, so the page does not
                // block while it runs.
                var result = await Task.Run(() => BakeCheck.Measure(bodySkin, poses, layers, 2, null, hidden));
                // Newlines in the description become spaces so the result stays one log line.
                Log($"[Shell] 突き抜け（殻 {string.Join("+", _lastShells.Select(x => x.Item1.Id))}{(_lastBakes == null ? "" : "＋布")}、隠した肌 {(hidden == null ? 0 : hidden.Count(h => h))} 枚）：{BakeCheck.Describe(result, poses.LeadIn, poses.Dt).Replace('\n', ' ')}");
                Log("[Shell] 肌の出方：" + BakeCheck.SkinDetail);
                Log("[Shell] 服どうしの出方：" + BakeCheck.ClothDetail);
            }

            // 殻の 1 フレームの更新時間
            double maxMs = 0d;
            // Samples 60 evenly spaced times from 0 up to 59/60 of the clip; a 30 s clip gives 0,
            // 0.5, …, 29.5 s. Each sample poses the body, then updates the shells, then reads
            // ShellUpdateMs.
            double totalMs = 0d;
            int frames = 0;
            foreach (double time in Enumerable.Range(0, 60).Select(k => _player.LengthSeconds * k / 60d))
            {
                _animator.Apply(_player.Evaluate(time, 0d, null, 0d, 1d, 0d));
                _scene.ApplyBodyPoseNow();
                _scene.UpdateShells();
                maxMs = Math.Max(maxMs, _scene.ShellUpdateMs);
                totalMs += _scene.ShellUpdateMs;
                frames++;
            }
            Log($"[Shell] 殻の 1 フレーム：平均 {totalMs / Math.Max(1, frames):0.00}ms・最大 {maxMs:0.00}ms（{_scene.ShellIds.Count} 品目）");

            // Card, rigid face-shell and hair-hide checks run only when the scene has those parts.
            if (_scene.HasCards)
                await CardsCheckAsync();
            if (_scene.HasFaceShells)
                RigidCheck();
            if (_scene.HairHide != null)
            {
                Log("[Hat] " + _scene.HairHideNote);
                Log("[Hat] 自己検査：" + _scene.WigGeometryCheck());
            }

            // 靴底：持ち上げた人の底が床より下へ潜らないか
            if (_scene.ActorLiftCm > 0d)
            {
                // Takes a snapshot of the sole ids. Each sole is sampled at 121 times, step 0
                // through 120, so both ends of the clip are included; a 24 s clip is stepped every
                // 0.2 s.
                foreach (string soleId in _scene.SoleShellIds.ToList())
                {
                    double startHeight = double.PositiveInfinity;
                    double lowest = double.PositiveInfinity;
                    double lowestTime = 0d;
                    int below1 = 0;
                    int below3 = 0;
                    int samples = 0;
                    int extraCount = 0;
                    var belowNotes = new List<string>();
                    double maxExtra = 0d;
                    double maxExtraTime = 0d;
                    double extraSum = 0d;
                    // Heel and toe heights are kept in the order left heel, left toe, right heel,
                    // right toe, matching the log below; ankles holds left then right.
                    var ends = new[] { new List<double>(), new List<double>(), new List<double>(), new List<double>() };
                    var ankles = new[] { new List<double>(), new List<double>() };

                    for (int step = 0; step <= 120; step++)
                    {
                        double time = _player.LengthSeconds * step / 120d;
                        _animator.Apply(_player.Evaluate(time, 0d, null, 0d, 1d, 0d));
                        _scene.ApplyBodyPoseNow();
                        _scene.UpdateShells();

                        // Adding ActorLiftCm turns the lowest shell Y into height above the floor,
                        // so 0 means touching it. A missing lowest Y gives NaN, which fails every
                        // comparison below and is never counted as low.
                        double height = (_scene.ShellLowestY(soleId) ?? double.NaN) + _scene.ActorLiftCm;
                        var endHeights = _scene.SoleEndHeights(soleId);
                        if (endHeights.HasValue)
                        {
                            var e = endHeights.Value;
                            ends[0].Add(e.Item1 + _scene.ActorLiftCm);
                            ends[1].Add(e.Item2 + _scene.ActorLiftCm);
                            ends[2].Add(e.Item3 + _scene.ActorLiftCm);
                            ends[3].Add(e.Item4 + _scene.ActorLiftCm);
                        }
                        var (ankleLeft, ankleRight) = _scene.AnkleAnglesDeg();
                        ankles[0].Add(ankleLeft);
                        ankles[1].Add(ankleRight);

                        if (step == 0)
                            startHeight = height;
                        if (height < lowest)
                        {
                            lowest = height;
                            lowestTime = time;
                        }
                        samples++;
                        // Counts time samples more than 1 cm under the floor, with notes capped at
                        // 12 entries; the 3 cm count is a subset of these.
                        if (height < -1d)
                        {
                            below1++;
                            if (belowNotes.Count < 12)
                                belowNotes.Add($"{time:0.0}秒 {height:F1}");
                        }
                        if (height < -3d)
                            below3++;

                        // GroundExtraCm is summed for the average, counted when it exceeds 0.5 cm,
                        // and its maximum is kept with its time.
                        double extra = _scene.GroundExtraCm;
                        extraSum += extra;
                        if (extra > 0.5)
                            extraCount++;
                        if (extra > maxExtra)
                        {
                            maxExtra = extra;
                            maxExtraTime = time;
                        }
                    }

                    Log($"[Shell] 靴底 {soleId}：持ち上げ {_scene.ActorLiftCm:F2}cm・底の床からの高さ 開始 {startHeight:F2}cm・全フレーム最低 {lowest:F2}cm（{lowestTime:0.0}秒）"
                        + $"・床より 1cm 以上下 {below1}/{samples} 時刻・3cm 以上下 {below3}/{samples}（{string.Join("・", belowNotes)}）"
                        + $"・接地の足し 最大 {maxExtra:F2}cm（{maxExtraTime:0.0}秒）・平均 {extraSum / Math.Max(1, samples):F2}cm・0.5cm 超え {extraCount}/{samples} 時刻");

                    // End heights are added to all four lists together, so they share one length.
                    // A foot counts as flat at a sample when both its heel and toe are under 0.3
                    // cm.
                    if (ends[0].Count > 0)
                    {
                        int leftFlat = Enumerable.Range(0, ends[0].Count).Count(i => ends[0][i] < 0.3 && ends[1][i] < 0.3);
                        int rightFlat = Enumerable.Range(0, ends[2].Count).Count(i => ends[2][i] < 0.3 && ends[3][i] < 0.3);
                        Log($"[Shell] 靴底の前後 {soleId}（ヒールの傾き {_scene.HeelTiltDeg:F2}°、床からの高さ cm、{samples} 時刻）：左 かかと {DescribeSpread(ends[0])}／つま先 {DescribeSpread(ends[1])}・右 かかと {DescribeSpread(ends[2])}／つま先 {DescribeSpread(ends[3])}・両端が床から 0.3cm 以内 左 {leftFlat}・右 {rightFlat} 時刻");
                        Log("[Shell] 足首の角度（すねと足の間、度、rbfx の骨の左右）：L " + DescribeSpread(ankles[0]) + "・R " + DescribeSpread(ankles[1]));
                    }
                }
            }

            // 各時刻・各向きの画面
            string timesEnv = Environment.GetEnvironmentVariable("ATOI_SHELL_TIMES");
            // ATOI_SHELL_TIMES is a comma list of seconds; a value that does not parse throws and
            // ends the run through the catch. The last time is reused later as the clock for item
            // switching.
            double[] times = !string.IsNullOrEmpty(timesEnv)
                ? timesEnv.Split(',').Select(x => double.Parse(x, inv)).ToArray()
                : new[] { 0.5, 8.5, 13d, 17.5, 26.2 };
            var views = new (string View, float Azimuth)[]
            {
                ("full_body", 0f), ("full_body", -50f), ("full_body", 180f), ("full_body", 90f),
            };
            // Feet shots are taken when the actor is lifted or ATOI_SHELL_FEET=1. Hat shots are
            // taken when any shell has a rigid model, and they replace the face set.
            bool feet = _scene.ActorLiftCm > 0d || Environment.GetEnvironmentVariable("ATOI_SHELL_FEET") == "1";
            bool faceShots = _scene.HasCards || _scene.HasFaceShells || Environment.GetEnvironmentVariable("ATOI_SHELL_FACE") == "1";
            bool hatShots = _lastShells.Any(x => x.Item1.Rigid?.Model != null) || Environment.GetEnvironmentVariable("ATOI_SHELL_HEAD") == "1";

            foreach (double t in times)
            {
                _clock = t;
                // The "00.0" format pads to two integer digits, so 8.5 becomes "08.5" and a name
                // reads t08.5_full_body_az-50.
                string stamp = t.ToString("00.0", inv);
                foreach (var (view, azimuth) in views)
                    await SaveShotAsync(dir, $"t{stamp}_{view}_az{azimuth:0}", view, azimuth, 0f);

                if (feet)
                {
                    foreach (float azimuth in new[] { 0f, -50f, 90f, 180f })
                        await SaveShotAsync(dir, $"t{stamp}_feet_az{azimuth:0}", "feet", azimuth, -8f);
                }
                if (faceShots && !hatShots)
                {
                    foreach (var (azimuth, elevation) in new (float, float)[] { (0f, 0f), (-40f, 0f), (40f, 0f), (-90f, 0f), (90f, 0f), (0f, -25f), (0f, 25f) })
                        await SaveShotAsync(dir, $"t{stamp}_face_az{azimuth:0}_el{elevation:0}", "face", azimuth, elevation);
                }
                if (hatShots)
                {
                    foreach (var (azimuth, elevation) in new (float, float)[] { (0f, 0f), (-45f, 0f), (45f, 0f), (-90f, 0f), (90f, 0f), (180f, 0f), (0f, -25f), (0f, 30f) })
                        await SaveShotAsync(dir, $"t{stamp}_hat_az{azimuth:0}_el{elevation:0}", "hat", azimuth, elevation);
                }
            }

            // 品目の切り替え
            var original = _items;
            string switchEnv = Environment.GetEnvironmentVariable("ATOI_SHELL_SWITCH");
            // In ATOI_SHELL_SWITCH the entry "none" maps to an empty id, meaning no items. By
            // default every catalog id is used, followed by an empty id; with no catalog only the
            // empty id remains.
            List<string> switchIds = !string.IsNullOrEmpty(switchEnv)
                ? switchEnv.Split(',').Select(x => x == "none" ? "" : x).ToList()
                : (_catalog?.Ids ?? Array.Empty<string>()).Append("").ToList();
            foreach (string id in switchIds)
            {
                // An empty id gives an empty item list; any other id gives a single JSON string
                // value.
                _items = id.Length == 0 ? Array.Empty<JsonNode>() : new JsonNode[] { JsonValue.Create(id) };
                UpdateButtons();
                _clock = times[^1];
                // The stopwatch is restarted just before SwitchItemsAsync, so the logged
                // milliseconds cover only the switch. A 150 ms pause follows before the two shots.
                sw.Restart();
                var (ok, note) = await SwitchItemsAsync();
                Log($"[Shell] 品目を「{(id.Length == 0 ? "なし" : id)}」へ：{(ok ? "OK" : "NG")} {sw.ElapsedMilliseconds}ms／{note}");
                await Task.Delay(150);
                string name = id.Length == 0 ? "none" : id;
                await SaveShotAsync(dir, "switch_" + name + "_az0", "full_body", 0f, 0f);
                await SaveShotAsync(dir, "switch_" + name + "_az-50", "full_body", -50f, 0f);
            }
            // Puts back the items the run started with and switches to them; the result of this
            // switch is not logged.
            _items = original;
            UpdateButtons();
            await SwitchItemsAsync();

            Log("[Shell] 画面 → " + dir);
        }
        catch (Exception ex)
        {
            // Any exception is logged in full with its stack trace.
            Log($"[Shell] NG {ex}");
        }
        finally
        {
            _cameraFollowsScene = true;
            _overrideBody = null;
            Log("[Shell] ===== 殻の確認 終了 =====");
        }
    }

    /// <summary>外見の切り替え：メイク（体も読み直す／顔だけ）とカツラを順に切り替え、
    /// 時間とメモリを記録して画面を残す。</summary>
    private async Task AppearanceSwitchCheckAsync()
    {
        var inv = CultureInfo.InvariantCulture;
        Log("[Appear] ===== 外見の切り替え 開始 =====");
        string dir = FreshShotDirectory("atoi_demo_appearance");
        try
        {
            var sw = Stopwatch.StartNew();
            if (!await OpenSceneAsync(null))
            {
                Log("[Appear] NG 場面を開けなかった：" + StatusLabel.Text);
                return;
            }
            Log($"[Appear] 場面を開いた {sw.Elapsed.TotalSeconds:0.0}秒（{ModeLabel}・衣服 {string.Join("+", _garments)}）");

            // Reads ATOI_APPEAR_TIME as an invariant float; if it is missing or does not parse,
            // the time is 2 seconds.
            double t = double.TryParse(Environment.GetEnvironmentVariable("ATOI_APPEAR_TIME"), NumberStyles.Float, inv, out double parsed) ? parsed : 2d;

            string makeupEnv = Environment.GetEnvironmentVariable("ATOI_SWITCH_MAKEUPS");
            // Makeup and wig indices are 1-based, and parsed values of 0 or less are dropped. By
            // default up to two makeups and three wigs are used: five makeups give [1, 2], one
            // gives [1], none gives an empty list.
            List<int> makeups = !string.IsNullOrEmpty(makeupEnv)
                ? makeupEnv.Split(',').Select(ParseMakeupIndex).Where(i => i > 0).ToList()
                : Enumerable.Range(1, Math.Min(2, _makeups.Count)).ToList();
            string wigEnv = Environment.GetEnvironmentVariable("ATOI_SWITCH_WIGS");
            List<int> wigs = !string.IsNullOrEmpty(wigEnv)
                ? wigEnv.Split(',').Select(ParseWigIndex).Where(i => i > 0).ToList()
                : Enumerable.Range(1, Math.Min(3, _wigFiles.Length)).ToList();
            Log("[Appear] メイク " + string.Join("・", makeups.Select(MakeupName)) + "／カツラ " + string.Join("・", wigs.Select(WigName)));

            _running = false;
            _cameraFollowsScene = false;
            _clock = t;
            // The scene waits 300 ms at the chosen time before the reference capture that every
            // later shot is saved against.
            await Task.Delay(300);
            var reference = CaptureAppearanceReference(dir);

            var results = new List<string>();
            // Runs every makeup with a body reload, then every wig under it, so two makeups and
            // three wigs give six shots. SettingId.Substring(0, 8) throws on an id shorter than
            // eight characters, which ends the run through the catch.
            foreach (int mi in makeups)
            {
                var (ok, ms, error) = await SwitchMakeupAsync(mi, true);
                results.Add("メイク（体も読み直す）" + _makeups[mi - 1].SettingId.Substring(0, 8) + ": " + (ok ? $"{ms}ms" : "NG " + error));
                Log("[Appear] " + results[^1] + "／" + ProcessMemory.Describe());

                foreach (int wi in wigs)
                {
                    var (wigOk, wigMs, wigError) = await SwitchWigAsync(wi);
                    results.Add("カツラ " + Path.GetFileNameWithoutExtension(_wigFiles[wi - 1]) + ": " + (wigOk ? $"{wigMs}ms" : "NG " + wigError));
                    Log("[Appear] " + results[^1]);
                    await SaveAppearanceShotAsync(dir, t, reference, $"m{_makeups[mi - 1].SettingId.Substring(0, 8)}_w{wi}_体も");
                }
            }

            // The face-only pass labels its shot with the current _wigIndex, which is the wig left
            // on by the previous pass.
            foreach (int mi in makeups)
            {
                var (faceOk, faceMs, faceError) = await SwitchMakeupAsync(mi, false);
                results.Add("メイク（顔だけ）" + _makeups[mi - 1].SettingId.Substring(0, 8) + ": " + (faceOk ? $"{faceMs}ms" : "NG " + faceError));
                Log("[Appear] " + results[^1]);
                await SaveAppearanceShotAsync(dir, t, reference, $"m{_makeups[mi - 1].SettingId.Substring(0, 8)}_w{_wigIndex}_顔だけ");
            }

            // ATOI_APPEAR_REPEAT cycles the makeup list round-robin, so 5 repeats over [1, 2]
            // switch to 1, 2, 1, 2, 1. A value that does not parse, or an empty makeup list, skips
            // the loop, and 0 or a negative count runs no iterations.
            if (int.TryParse(Environment.GetEnvironmentVariable("ATOI_APPEAR_REPEAT"), out int repeat) && makeups.Count > 0)
            {
                for (int i = 0; i < repeat; i++)
                {
                    var (ok, msTaken, _) = await SwitchMakeupAsync(makeups[i % makeups.Count], true);
                    await Task.Delay(500);
                    // With ATOI_APPEAR_GC=1, it collects, waits for finalizers, then collects
                    // again, so objects freed by finalizers are gone before managed memory is read
                    // in MB (divided by 1048576).
                    if (Environment.GetEnvironmentVariable("ATOI_APPEAR_GC") == "1")
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    }
                    Log($"[Appear] 繰り返し {i + 1}/{repeat}：メイク（体も読み直す）{(ok ? $"{msTaken}ms" : "NG")}／{ProcessMemory.Describe()}／C# {GC.GetTotalMemory(false) / 1048576d:0}MB");
                }
            }

            // The summary joins every makeup and wig result in the order they ran.
            Log("[Appear] まとめ：" + string.Join("／", results));
            Log("[Appear] 画面 → " + dir);
        }
        catch (Exception ex)
        {
            Log($"[Appear] NG {ex}");
        }
        finally
        {
            // Only camera following is set back here; _running stays false and the clock stays at
            // the chosen time.
            _cameraFollowsScene = true;
            Log("[Appear] ===== 外見の切り替え 終了 =====");
        }
    }

    // 1 始まりの番号で引くメイクとカツラの名
    string MakeupName(int i) => MakeupName(_makeups[i - 1]);
    string WigName(int i) => WigName(_wigFiles[i - 1]);
}
