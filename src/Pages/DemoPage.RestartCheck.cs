/*
 * Runs the restart check for the demo page, one phase per run as chosen by an environment
 * variable. It opens the scene and, in the save phase, optionally switches the garment mode and
 * then saves. It then samples poses at fixed times, takes four shots per time into a fresh
 * per-phase temp folder and writes the poses as JSON. In the load phase it compares them with the
 * save phase's JSON and logs the largest differences. Camera following is off meanwhile and is
 * always restored.
 */
using Microsoft.Maui.Layouts;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

/// <summary>
/// 体のメッシュの合わせ方を切り替えられる画面。
/// 右上の「スキン」と「物理」の押しボタンで、腰から下を動かすときの考え方を
/// 入れ替えて見比べられる。切り替えは押したそのときだけ掛かり、
/// 体型・しぐさ・服は今の値のまま残る（BodyMeshLoader.BodySolver の規約）。
/// 衣服は前面パネルの「着せる」「脱がせる」の押しボタンで、今のしぐさの
/// まま着せ替える。合わせ方の方式と違って体型の値は変わらないので、
/// 衣服が入ったままの置き場もそのまま開ける（前面パネルの下段）。
/// しぐさは骨の向きで、体型とメッシュの当たり判定（InteractionShapes.json）は
/// 重さに入れ込んである。骨を動かすと重さを貰った節も一緒に付いて動く。
/// 置き場はキャラクター.json に体型と衣服が入っていて、それで復元する
/// （読み込むときは今のやり方に関わらず RestoreProportionsAsSaved が掛かる）。
/// </summary>
public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// 保存→再起動→再生（再起動の自動検証）。
    /// 置き場の段（ATOI_RESTART_PHASE、既定は save）ごとに一時フォルダの
    /// atoi_demo_restart/{段} へ絵（t{時刻}_{full_body|upper_body}_az{向き}）と
    /// 各時刻の姿勢（poses.json）を書く。save の段では ATOI_RESTART_MODE が
    /// あればその合わせ方へ切り替えてから場面を保存する。load の段では
    /// save の段が書いた姿勢と今の姿勢の差を記録する。
    /// </summary>
    private async Task RunRestartDemoAsync()
    {
        // The invariant culture formats times with a dot in file names and JSON keys, so both
        // phases produce the same keys on any locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string phase = Environment.GetEnvironmentVariable("ATOI_RESTART_PHASE") ?? "save";
        Log($"[Restart] ===== 保存・再起動・再生（{phase}） 開始 =====");
        string root = Path.Combine(Path.GetTempPath(), "atoi_demo_restart");
        string dir = Path.Combine(root, phase);
        // Only this phase's folder is cleared, so the load phase can still read the save phase's
        // output.
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        Directory.CreateDirectory(dir);
        try
        {
            // Early returns below still pass through finally, which restores camera following and
            // logs the end line.
            if (!await OpenSceneAsync(null))
            {
                Log("[Restart] NG 場面を開けなかった：" + StatusLabel.Text);
                return;
            }
            // 保存の段：指定があれば合わせ方を切り替えてから保存する
            if (phase == "save")
            {
                // If the variable is unset or empty, the switch is skipped and the scene is saved
                // in the mode it opened with.
                string applied = Environment.GetEnvironmentVariable("ATOI_RESTART_MODE") ?? "";
                if (applied.Length > 0 && !await SwitchGarmentModeAsync(applied))
                {
                    Log("[Restart] NG 切り替えられなかった：" + StatusLabel.Text);
                    return;
                }
                if (!await SaveSceneAsync())
                {
                    Log("[Restart] NG 保存できなかった：" + StatusLabel.Text);
                    return;
                }
            }
            Log($"[Restart] 場面 {_openSceneId}：体型 {BodyMeshLoader.Patterns[_bodyIndex].BodyId}・衣服 {string.Join("+", _garments)}・品目 {ItemsLabel}（殻 {string.Join("+", _scene.ShellIds)}・カード {string.Join("+", _scene.CardIds)}）・{ModeLabel}（{GarmentModeSource}）・置き場 {_lastStoreDir}");
            // Both phases sample the same times, so each saved key can be looked up, e.g. 2
            // becomes "2.0" and 20.3 stays "20.3".
            var savedSamples = new[] { 0.5, 2, 4, 8.5, 13, 17.5, 20.3, 26.2, 29.5 };
            double[] savedSampleTimes = savedSamples;
            _cameraFollowsScene = false;
            var samplesByTime = await SampleAsync(savedSamples);
            // 撮り方の組：(撮るつかみ, カメラの向き°)
            var modes = new[]
            {
                (GrabMode: "full_body", Azimuth: 0f),
                (GrabMode: "full_body", Azimuth: -50f),
                (GrabMode: "full_body", Azimuth: 180f),
                (GrabMode: "upper_body", Azimuth: 0f),
            };
            // Every time is shot in all four modes, e.g. 8.5 with the second mode gives
            // t08.5_full_body_az-50.
            foreach (double t in savedSampleTimes)
            {
                _clock = t;
                foreach (var mode in modes)
                    await SaveShotAsync(dir, $"t{t.ToString("00.0", inv)}_{mode.GrabMode}_az{mode.Azimuth:0}",
                        mode.GrabMode, mode.Azimuth, 0f);
            }
            // Quaternions are stored as X, Y, Z, W and the hip as X, Y, Z, the index order the
            // load phase reads back.
            var expected = new Dictionary<string, object>
            {
                ["mode"] = ModeLabel,
                ["body"] = BodyMeshLoader.Patterns[_bodyIndex].BodyId,
                ["garments"] = _garments.ToArray(),
                ["samples"] = samplesByTime.ToDictionary(kv => kv.Key.ToString("0.0", inv), kv => new Dictionary<string, object>
                {
                    ["rot"] = kv.Value.Item1.ToDictionary(r => r.Key, r => new[] { r.Value.X, r.Value.Y, r.Value.Z, r.Value.W }),
                    ["root"] = new[] { kv.Value.Item2.X, kv.Value.Item2.Y, kv.Value.Item2.Z },
                    ["morph"] = kv.Value.Item3,
                }),
            };
            await File.WriteAllTextAsync(Path.Combine(dir, "poses.json"), System.Text.Json.JsonSerializer.Serialize(expected));
            // 再生の段：保存の段が書いた姿勢と見比べる
            string savedPath = Path.Combine(root, "save", "poses.json");
            // If the save-phase file is absent, the comparison is skipped without any message.
            if (phase == "load" && File.Exists(savedPath))
            {
                using (var doc = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(savedPath)))
                {
                    var saved = doc.RootElement;
                    double maxRot = 0, maxRoot = 0, maxMorph = 0;
                    int missing = 0;
                    foreach (double t in savedSampleTimes)
                    {
                        // If a time is missing from the saved file, GetProperty throws, and the
                        // catch logs an NG line.
                        var e = saved.GetProperty("samples").GetProperty(t.ToString("0.0", inv));
                        var l = samplesByTime[t];
                        foreach (var be in e.GetProperty("rot").EnumerateObject())
                        {
                            // 骨の向き：保存前にあった骨がいま無ければ数える
                            if (!l.Item1.TryGetValue(be.Name, out var q)) { missing++; continue; }
                            var v = be.Value.EnumerateArray().Select(x => x.GetSingle()).ToArray();
                            // Takes the largest component difference, e.g. saved (0, 0, 0.7071,
                            // 0.7071) against now (0, 0, 0.7072, 0.7070) gives 0.0001.
                            maxRot = Math.Max(maxRot, new[] { Math.Abs(v[0] - q.X), Math.Abs(v[1] - q.Y), Math.Abs(v[2] - q.Z), Math.Abs(v[3] - q.W) }.Max());
                        }
                        var r = e.GetProperty("root").EnumerateArray().Select(x => x.GetSingle()).ToArray();
                        maxRoot = Math.Max(maxRoot, new[] { Math.Abs(r[0] - l.Item2.X), Math.Abs(r[1] - l.Item2.Y), Math.Abs(r[2] - l.Item2.Z) }.Max());
                        // 表情：保存前の重みと今の重みの差
                        foreach (var me in e.GetProperty("morph").EnumerateObject())
                            maxMorph = Math.Max(maxMorph, Math.Abs(me.Value.GetSingle() - l.Item3.GetValueOrDefault(me.Name)));
                    }
                    Log($"[Restart] 保存前との差（{savedSamples.Length} 時刻）：骨の四元数の成分 最大 {maxRot:0.#########}・腰の位置 最大 {maxRoot:0.#########}・表情の重み 最大 {maxMorph:0.#########}・無い骨 {missing}／方式 保存前 {saved.GetProperty("mode").GetString()}・いま {ModeLabel}／体型 保存前 {saved.GetProperty("body").GetString()}・いま {BodyMeshLoader.Patterns[_bodyIndex].BodyId}");
                }
            }
            // Nine times by four modes gives 36 shots.
            Log($"[Restart] 画面 {savedSamples.Length * modes.Length} 枚 → {dir}");
        }
        catch (Exception e)
        {
            Log("[Restart] NG " + e);
        }
        finally
        {
            _cameraFollowsScene = true;
            Log($"[Restart] ===== 保存・再起動・再生（{phase}） 終了 =====");
        }
    }
}
