/*
 * Runs a stepwise load test on a scene, one more person per step, and summarizes frame timing and
 * memory for each step. Settings come from environment variables, and then the scene is opened.
 * For each head count, from the people already present up to the maximum, the method adds a
 * person, frames the camera, lets the frame loop run for a fixed time, then turns the timing lists
 * into a one-line summary. Those lists are fields shared with the per-frame code, so they are
 * cleared before each run and read only after _running goes false. Each step can also export a
 * video, copies a snapshot and calls SyncProbeEnd. The summaries are logged again at the end, and
 * the added people are removed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using NorroRia.Bake;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Utilities;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage
{
    public async Task CrowdProbeAsync()
    {
        // Numbers are parsed with the invariant culture so "10.5" reads the same on every locale.
        // A malformed value throws here, before any scene is opened. The defaults are four people,
        // ten seconds per step and no export.
        var inv = CultureInfo.InvariantCulture;
        var max = int.Parse(EnvOr("ATOI_CROWD_MAX", "4"), inv);
        var seconds = double.Parse(EnvOr("ATOI_CROWD_SECONDS", "10"), inv);
        var export = EnvOr("ATOI_CROWD_EXPORT", "0") == "1";
        var exportSeconds = double.Parse(EnvOr("ATOI_CROWD_EXPORT_S", "5"), inv);
        var scene = EnvOr("ATOI_SCENE", "demo_explainer");
        var body = EnvOr("ATOI_CROWD_BODY", "");
        // An empty value leaves _overrideBody and _overrideGarments as they were, so an earlier
        // choice still applies.
        if (!string.IsNullOrEmpty(body))
        {
            _overrideBody = body;
        }
        var outfit = EnvOr("ATOI_CROWD_OUTFIT", "");
        if (!string.IsNullOrEmpty(outfit))
        {
            // RemoveEmptyEntries drops empty pieces, so "a++b" gives two garments.
            _overrideGarments = outfit.Split('+', StringSplitOptions.RemoveEmptyEntries);
        }
        Log($"[Crowd] ===== 複数の人物の重さ 開始（最大 {max} 人・{scene}{(_overrideGarments == null ? "" : "・衣服 " + string.Join("+", _overrideGarments))}）=====");
        Log($"[Crowd] System.Numerics の自己検査：{NumericsSelfCheck.Run()}");
        Log($"[Crowd] 起動直後：{ProcessMemory.Describe()}");

        // This stopwatch times the scene opening here and is restarted to time each added person.
        var swBoot = Stopwatch.StartNew();
        if (!await OpenSceneAsync(scene))
        {
            Log($"[Crowd] NG 場面を開けなかった：{StatusLabel.Text}");
            return;
        }
        Log($"[Crowd] 場面を開いた {swBoot.Elapsed.TotalSeconds:0.0}秒（衣服 {string.Join("+", _garments)}・{ModeLabel}）：{ProcessMemory.Describe()}");

        var results = new List<string>();
        // The lead counts as one, so an empty crowd gives 1. With max 4 the steps then measure 1,
        // 2, 3 and 4 people. If the scene already holds three, the first step measures three
        // without adding anyone, and if that exceeds max no step runs.
        var minds = _crowd.Count + 1;
        if (minds > 1)
        {
            Log($"[Crowd] 場面の人物 {minds} 人（{string.Join("・", _crowd.Select(c => $"{c.Id}={c.Label}"))}）から測る");
        }
        // minds から始める：ただ居る人の分をひと足しと呼ばないため
        for (var actors = minds; actors <= max; actors++)
        {
            // Only later steps add someone. A failed add ends the loop, but the steps already
            // measured are still logged below.
            if (actors > minds)
            {
                swBoot.Restart();
                var addError = await AddCrowdActorAsync(actors);
                if (addError != null)
                {
                    Log($"[Crowd] NG {actors} 人目：{addError}");
                    break;
                }
                Log($"[Crowd] {actors} 人目を足した {swBoot.Elapsed.TotalSeconds:0.0}秒：{ProcessMemory.Describe()}");
            }

            // 人物が増えると場の中心は主演より先に動く
            var sceneCam = EnvOr("ATOI_CROWD_SCENE_CAMERA", "0") == "1" && _player?.Source.Camera.Count > 0;
            _cameraFollowsScene = sceneCam;
            // Dropping the cached cut, pose and view keeps values from the previous step out of
            // the scene camera's first frames.
            if (sceneCam) { _lastCut = null; _lastScenePose = null; _uiView = null; }
            // The lead sits at 0, which is appended before averaging. Example: people at X 1.0 and
            // 2.0 give a centre of 1.0. The spread is then max(0, 1, 1) + 0.6 = 1.6, and the
            // distance is max(3.2, 3.68) × Cm. A small crowd falls back to the 3.2 floor.
            var ctrA = _crowd.Select(c => c.Scene.ActorPlace.XM).Append(0f).Average();
            var spread = _crowd.Select(c => MathF.Abs(c.Scene.ActorPlace.XM - ctrA)).Append(MathF.Abs(ctrA)).Max() + 0.6f;
            var perspDist = MathF.Max(3.2f, spread * 2.3f) * Cm;
            if (!sceneCam)
            {
                SetCameraPerspective(perspDist);
                SetOrbitTarget(new RbfxVector3 { X = -ctrA * Cm, Y = 90f, Z = 0f }, perspDist);
            }

            // Clearing these lists means each summary covers only this step's frames.
            _frameDts.Clear();
            _liveGarmentMs.Clear();
            _crowdLiveMs.Clear();
            _crowdSectionMs.Clear();
            _onFrameMs.Clear();
            _crowdShellMs.Clear();
            _crowdPerActorMs.Clear();
            _crowdWriteMs.Clear();
            LightGarments.ResetStageProf();
            _clock = 0;
            _camTrace = CameraTraceOn ? new List<string> { CameraTraceHeader } : null;
            BeginFrameStats();
            _running = true;
            var swFrame = Stopwatch.StartNew();
            // The frame loop fills the lists while _running is true. Polling every 100 ms lets the
            // wait end early if other code clears _running, and it may overrun the set time by up
            // to one poll.
            while (_running && swFrame.Elapsed.TotalSeconds < seconds)
            {
                await Task.Delay(100);
            }
            _running = false;
            var camTrace = _camTrace;
            if (camTrace is not null)
            {
                var camPath = Path.Combine(ShotRoot, $"camera_play_{actors}.csv");
                await File.WriteAllLinesAsync(camPath, camTrace);
                // The file holds one header line plus one line per frame, hence Count - 1.
                Log($"[Crowd] カメラの毎フレーム（{(sceneCam ? "場面のカメラ" : "固定のカメラ")}）を {camPath} に {camTrace.Count - 1} 行");
                _camTrace = null;
            }
            // The frame rate is derived from frameMs, so 20 ms reads as 50 fps. Zero is guarded so
            // there is no division by it.
            var (_, avgMs, p95Ms, _, frameMs) = EndFrameStats();
            Log($"[Crowd] {actors} 人：{DescribeTickDistribution()}");
            // The intervals are in seconds, so this counts frames slower than 50 ms.
            var over50Count = _frameDts.ToArray().Count(d => d > 50.0 / 1000.0);
            var (memMb, peakMb) = ProcessMemory.Read();
            var summary = string.Format(inv,
                "{0} 人：刻み 平均 {1:0.0}ms（{2:0} fps 相当）・Tick 平均 {3:0.00}ms・95%点 {4:0.00}ms・50ms 超え {5} 回／メモリ いま {6:0}MB・最大 {7:0}MB",
                actors, frameMs, frameMs > 0 ? 1000.0 / frameMs : 0, avgMs, p95Ms, over50Count, memMb, peakMb);
            if (_liveGarmentMs.Count > 0)
            {
                summary += string.Format(inv, "／軽い 1 人 1 フレーム 平均 {0:0.00}ms・最大 {1:0.00}ms",
                    _liveGarmentMs.Average(), _liveGarmentMs.Max());
            }
            if (_crowdLiveMs.Count > 0)
            {
                summary += string.Format(inv, "／{0} 人ぶんの軽い（{1}）1 フレーム 平均 {2:0.00}ms・95%点 {3:0.00}・最大 {4:0.00}ms",
                    actors,
                    CrowdParallel ? "並列" : "順に",
                    _crowdLiveMs.Average(),
                    _crowdLiveMs.OrderBy(x => x).ElementAt((int)(_crowdLiveMs.Count * 0.95)),
                    _crowdLiveMs.Max());
            }
            // Each part is appended only when the frame code recorded samples for it, so the
            // summary's length varies from step to step.
            if (_onFrameMs.Count > 0)
            {
                summary += string.Format(inv, "／C# の毎フレーム 平均 {0:0.00}ms（1 人目の殻 {1:0.00}ms）",
                    MeanMs(_onFrameMs.Select(x => x.ApproxMs)), MeanMs(_onFrameMs.Select(x => x.ShellMs)));
                if (_crowdSectionMs.Count > 0)
                {
                    summary += string.Format(inv, "・2 人目以降 計 {0:0.00}ms（動き {1:0.00}・骨 {2:0.00}・衣服と殻 {3:0.00}［うち殻 {4:0.00}］・接地影 {5:0.00}）",
                        MeanMs(_crowdSectionMs.Select(x => x.SumMs)),
                        MeanMs(_crowdSectionMs.Select(x => x.PoseMs)),
                        MeanMs(_crowdSectionMs.Select(x => x.CrafterMs)),
                        MeanMs(_crowdSectionMs.Select(x => x.GarmentMs)),
                        MeanMs(_crowdSectionMs.Select(x => x.ShellInGarmentMs)),
                        MeanMs(_crowdSectionMs.Select(x => x.ShadowMs)));
                }
                if (_crowdShellMs.Count > 0)
                {
                    summary += string.Format(inv, "・全員の殻 計算 {0:0.00}ms（並列の中、和）・書き込み {1:0.00}ms（主スレッド）・並列の段 {2:0.00}ms",
                        MeanMs(_crowdShellMs.Select(x => x.ComputeMs)),
                        MeanMs(_crowdShellMs.Select(x => x.MainMs)),
                        MeanMs(_crowdShellMs.Select(x => x.WallMs)));
                }
                if (_crowdWriteMs.Count > 0)
                {
                    summary += string.Format(inv, "・全員の書き込み（軽いと殻、主スレッド、和）{0:0.00}ms（{1}）",
                        MeanMs(_crowdWriteMs),
                        CrowdParallel && CrowdOverlapWrite ? "終わった人から計算と重ねて" : "計算の後に");
                }
            }
            // 人物ごとの軽い比べ
            if (_crowdPerActorMs.Count > 0 && _crowdPerActorMs[0].MsArray.Length > 1)
            {
                var per = _crowdPerActorMs;
                var kk = per[0].MsArray.Length;
                var meanPer = Enumerable.Range(0, kk)
                    .Select(i => per.Where(x => x.MsArray.Length == kk).Select(x => x.MsArray[i]).Average());
                var mainMean = per.Where(x => x.FirstThread >= 0 && x.FirstThread < x.MsArray.Length)
                    .Select(x => x.MsArray[x.FirstThread]).DefaultIfEmpty(0).Average();
                var otherMean = per.SelectMany(x => x.MsArray.Where((_, i) => i != x.FirstThread))
                    .DefaultIfEmpty(0).Average();
                summary += string.Format(inv,
                    "／人物ごとの軽い（並列の中）平均 {0}ms・いちばん遅い人 平均 {1:0.00}・いちばん速い人 平均 {2:0.00}・主スレッドで回った人 {3:0.00}・ほか {4:0.00}ms",
                    string.Join("／", meanPer.Select(x => x.ToString("0.00", inv))),
                    per.Average(x => x.MsArray.Max()),
                    per.Average(x => x.MsArray.Min()),
                    mainMean, otherMean);
            }
            if (LightGarments.StageProfOn)
            {
                summary += $"／{LightGarments.StageProfText()}";
            }
            if (export)
            {
                // Export settings are fixed so every step's video is comparable: portrait,
                // Standard1080, the step's length, watermark and audio on, green off.
                _exportAspect = ExportAspect.Portrait;
                _exportQuality = ExportQuality.Standard1080;
                _exportLengthOverride = exportSeconds;
                _exportWatermark = true;
                _exportAudio = true;
                _exportGreen = false;
                UpdateExportButtons();
                var swExport = Stopwatch.StartNew();
                var export1 = StartExportAsync();
                // When set, the button is pressed twice more, 1 ms apart, while the first export
                // runs. Only the first export's outcome is awaited.
                if (Environment.GetEnvironmentVariable("ATOI_EXPORT_PRESS_AGAIN") == "1")
                {
                    for (var i = 0; i < 2; i++)
                    {
                        await Task.Delay(1);
                        Log($"[Export] もう一度押す {i + 1}：ボタン {(ExportButton.IsEnabled ? "押せる" : "押せない")}");
                        OnExportClicked(ExportButton, EventArgs.Empty);
                    }
                }
                var outcome = await export1;
                // 書き出し NG を埋もれさせない
                summary += $"／書き出し {exportSeconds:0} 秒 {(outcome?.Ok == true ? "OK" : "NG")} {swExport.Elapsed.TotalSeconds:0.0}秒：{ExportStatusLabel.Text.Replace('\n', '／')}";
                // The next step sets this flag again from the environment.
                _cameraFollowsScene = false;
            }
            // 足した人物の数で名前を分ける
            if (RbfxBridge.SaveVisualProof() == 0 && File.Exists(VisualProofPath))
            {
                var dir = Path.Combine(Path.GetTempPath(), "atoi_demo_crowd");
                Directory.CreateDirectory(dir);
                File.Copy(VisualProofPath, Path.Combine(dir, $"crowd_{actors}.png"), overwrite: true);
            }
            SyncProbeEnd($"{scene}_{actors}");
            Log($"[Crowd] {summary}");
            results.Add(summary);
        }
        foreach (var r in results)
        {
            // Repeating every summary here keeps the per-step results together after the detailed
            // logs.
            Log($"[Crowd] まとめ {r}");
        }
        Log($"[Crowd] {LightGarments.PuffProfText()}");
        // Memory is logged after removal so it can be compared with the reading at start-up.
        ClearCrowd();
        Log($"[Crowd] 足した人物を外した後：{ProcessMemory.Describe()}");
        Log("[Crowd] ===== 複数の人物の重さ 終了 =====");
    }

    /// <summary>
    /// 場面に n 人目を足す：1 人目の写しを 0.8m ずつ横へずらして置き、2 人目から後を組み直す。
    /// 足せたら null、足せなければその訳を返す。
    /// </summary>
    private async Task<string?> AddCrowdActorAsync(int n)
    {
        if (_actorsArgs is not { } args || args.scene.Actors.Count == 0) return "場面が開いていない";
        var (scene, sceneId, sceneJson, envelopes, groupPriority) = args;
        var lead = scene.Actors[0];
        var place = lead.Place ?? ScenePlayer.Place.Origin;
        var added = lead with { Id = $"crowd{n}", Place = place with { XM = place.XM + 0.8f * (n - 1) } };
        var grown = scene with { Actors = scene.Actors.Append(added).ToList() };
        var notes = await ActorsPassAsync(grown, sceneId, sceneJson, envelopes, groupPriority, keepPlans: true);
        return _crowd.Any(c => c.Id == added.Id) ? null : string.Join("／", notes.DefaultIfEmpty(added.Id + " を組めなかった"));
    }
}
