/*
 * Runs an on-device check of a presentation scene: it opens the scene, waits for the performer to
 * be drawn, then for each window size (desktop) or orientation step (other platforms) jumps the
 * clock to chosen camera cuts and screenshots them. Each shot goes through MeasureEdge, and its
 * verdict lands in one of three tallies (portrait, OK, NG), with a log line per shot and a summary
 * at the end. When the view setting is "all", every view in _views is also picked through the UI
 * at a non-full-screen time. On desktop, a last pass replays the window jobs in reverse order with
 * one view held selected. The clock, the camera-follow flag, _lastCut and _uiView are shared page
 * state that is set again before each shot.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using NorroRia.Motion;
using NorroRia.Rbfx;
using static NorroRia.Rbfx.RbfxHostPage;

namespace NorroRia.Pages;

/// <summary>シーン描画プロトタイプ（3Dの再導入の足場）と、版のビルダー一式（テロップ・語りと画像・舞台セット・演技・効果音・場面カードの画面）── 組み方の続きはここから進める。</summary>
public partial class DemoPage : RbfxHostPage
{
    /// <summary>端末で プレゼン用のコマ を試す（ATOI_SCENE で場面を選ぶ・既定は つどう壁）。視点と全面の時刻ごとに 窓の見え方を撮って 収まりを数える。</summary>
    async Task RunPresenterEdgeAsync()
    {
        var inv = CultureInfo.InvariantCulture;
        var sceneId = EnvOr("ATOI_SCENE", "pres_intro_5"); // つどう壁
        bool desktop = OperatingSystem.IsMacCatalyst() || OperatingSystem.IsWindows();
        var dir = Path.Combine(Path.GetTempPath(), "atoi_pres_edge");
        Directory.CreateDirectory(dir);
        // Old PNGs are removed so the folder holds only this run's screenshots.
        foreach (var f in Directory.GetFiles(dir, "*.png"))
            File.Delete(f);
        // pass and ng count measured shots; portrait counts shots that MeasureEdge reports as
        // vertical, which never count toward either.
        int pass = 0, ng = 0, portrait = 0;

        EdgeWatchReset();
        bool? wasManual = null;
        EdgeLog($"===== 開始：{sceneId}・{DeviceInfo.Platform} {DeviceInfo.Model}・{(Landscape ? "横" : "縦")}・ページ {Width:0}×{Height:0}・3D {Demo3DSurface.Width:0}×{Demo3DSurface.Height:0}・窓 {Window?.Width:0}×{Window?.Height:0} =====");
        try
        {
            if (!await OpenSceneAsync(sceneId))
            {
                EdgeLog("NG 場面を開けない：" + StatusLabel.Text);
                return;
            }
            if (_player == null)
            {
                EdgeLog("NG 実行器が無い");
                return;
            }

            // 舞踏の舞台（手書き版）か、作文の舞台か。版の箱と場所の元を並べる（版を上げたら 直さずに ここへ出る）。
            // 見る時刻は 視点の切り替わりの時刻と 全面の時刻。
            // 視点ごとの一巡は ATOI_EDGE_VIEWS が「all」（既定）のときだけ。
            var bldr = _scene.StageSet;
            EdgeLog($"セット {bldr?.Set.Id ?? "なし"}・版 {bldr?.Set.Version.ToString(inv) ?? "—"}・置き場 {(bldr?.Set.Directory != null ? "端末 " + bldr.Set.Directory : "同梱")}・視点 " +
                string.Join("・", _views.Select(v => $"{v.Id}（fit {v.Fit}" + (v.FitProps is { Count: > 0 } fps ? $"・fit_props {string.Join("/", fps)}" : "") + "）")));
            // Sorting by At makes each FirstOrDefault below take the earliest matching cut.
            var cuts = _player.Source.Camera.OrderBy(c => c.At).ToList();
            var picks = new List<(string Name, double At, ScenePlayer.CameraCut Cut)>();
            var pick = cuts.FirstOrDefault(c => ViewNever(c.View));
            if (pick != null) picks.Add(($"視点 {pick.View}", CameraCatchAt(pick), pick));
            var slides = cuts.FirstOrDefault(c => c.SlidesFull);
            if (slides != null) picks.Add(("全面", CameraCatchAt(slides), slides));
            // With neither pick the run stops here; the finally block still writes the end marker.
            if (picks.Count == 0)
            {
                EdgeLog("NG 場面に fit_props の視点も全面も無い");
                return;
            }
            EdgeLog("見る時刻：" + string.Join("・", picks.Select(p => $"{p.Name} = {p.At.ToString("0.00", inv)} 秒")));

            // 演者が描かれるまで待つ（最長 20 秒）。
            var warm = Stopwatch.StartNew();
            // Polls every 200 ms until the probe reports a drawn, visible body or 20 seconds pass;
            // a timeout does not stop the run and only shows up in the next log line.
            while (warm.ElapsedMilliseconds < 20_000 && _scene.ProbeDrawn() is { BodyDrawn: false } or { Hidden: true })
                await Task.Delay(200);
            EdgeLog(string.Create(inv, $"演者が描かれるまで {warm.ElapsedMilliseconds} ms 待った（描かれている {_scene.ProbeDrawn().BodyDrawn && !_scene.ProbeDrawn().Hidden}）・描いたコマ {TickedFrames}"));
            _edgeFramesAtDrawn = TickedFrames;

            // The manual flag is saved here and written back after all passes.
            wasManual = _slideManual;
            _slideManual = false; // 全面を 指で変えない（視点ごとの撮り方に 邪魔しない）
            PresenterReset();
            _running = false;
            // A job with a null action shoots the current window or orientation as it is.
            var jobs = new List<(string Name, Action? Rotate)>();
            if (desktop)
            {
                // 寸法ごとの一巡。「now」は今の窓、他は その大きさの窓に置く。
                // 値の前後の空白は外す。
                foreach (var s in EnvOr("ATOI_EDGE_SIZES", "now,1468x919,1280x800,1100x919,960x919,900x860,760x1000")
                             .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {
                    if (s == "now") jobs.Add(("今の窓", null));
                    else
                    {
                        var wh = s.Split('x');
                        // "1468x919" splits into width 1468 and height 919; an entry without
                        // exactly one x, or with a part that is not a number, is skipped without a
                        // log line.
                        if (wh.Length == 2 && double.TryParse(wh[0], NumberStyles.Float, inv, out var w) && double.TryParse(wh[1], NumberStyles.Float, inv, out var h))
                            jobs.Add(("窓 " + s, () => EdgeSetWindow(w, h)));
                    }
                }
            }
            else
            {
                jobs.Add(("今の向き", null));
                // 戻す前に 描くコマを止める（戻した直後に カードが消えて 幽霊の 消えかけが撮れる欠け）。
                if (EnvOr("ATOI_EDGE_ROTATE", "1") != "0")
                {
                    // All three rotation steps run the same action, which stops _running before
                    // EdgeReset, as the comment above explains.
                    jobs.Add(("横", () => { _running = false; EdgeReset(); }));
                    jobs.Add(("縦", () => { _running = false; EdgeReset(); }));
                    jobs.Add(("横に戻す", () => { _running = false; EdgeReset(); }));
                }
            }
            int total = 0, rot = 0;
            // An unset or non-integer value gives 0.
            int holdMs = int.TryParse(Environment.GetEnvironmentVariable("ATOI_EDGE_HOLD_MS"), out var hm) ? hm : 0;
            // onlyPastView is true only when the setting equals "all" exactly.
            bool onlyPastView = EnvOr("ATOI_EDGE_VIEWS", "all") == "all";
            foreach (var (jobName, rotate) in jobs)
            {
                if (rotate != null)
                {
                    rotate();
                    // Each resize or rotation gets 2.5 s to settle before any shot.
                    await Task.Delay(2500);
                }

                foreach (var (name, at, cut) in picks)
                {
                    _clock = at;
                    _cameraFollowsScene = true; _lastCut = null;
                    await Task.Delay(900); // 時刻に合う語り・絵に落ち着かせる
                    await EdgeWaitFramesAsync(3); // 描画が終わってから撮る
                    // For the first shot, taken on the current window at the full-screen pick,
                    // this gives "01_今の窓_全面"; the shared counter keeps names unique and in
                    // shooting order across all passes.
                    var file = $"{++total:00}_{jobName}_{name}".Replace(' ', '_');
                    await HoldForDebugAsync(file);
                    // Portrait is checked first, so a shot flagged vertical counts only as
                    // portrait, whatever okP says.
                    var (okP, vert, text) = MeasureEdge(dir, file, cut);
                    if (vert) portrait++;
                    else if (okP) pass++;
                    else ng++;
                    EdgeLog($"{(vert ? "縦" : okP ? "OK" : "NG")} {jobName}・{name}（{at.ToString("0.00", inv)} 秒）：{text}");
                }
                if (onlyPastView)
                {
                    // 全面でない時刻へ戻し、視点を 画面で一つずつ選んで撮る。
                    var view = picks.FirstOrDefault(p => !p.Cut.SlidesFull);
                    // The per-view shots use the time of the first pick that is not full screen.
                    _clock = view.At;
                    _cameraFollowsScene = true; _lastCut = null;
                    await Task.Delay(300);
                    foreach (var v in _views)
                    {
                        _uiView = v.Id;
                        UpdateViewPick(); ApplyUiView();
                        await Task.Delay(900);
                        await EdgeWaitFramesAsync(3);
                        // A view is counted only when _edgeViewClass has it with a true first
                        // item; its second item then lists the screens to check.
                        var hold = _edgeViewClass.TryGetValue(v.Id, out var held) && held.Item1;
                        var covered = hold ? held.Item2 : (_scene.StageSet?.Screens.Select(x => x.Key).Take(1).ToList() ?? []); // 名簿の外は 先頭の画面だけ
                        var file = $"{++total:00}_{jobName}_視点_{v.Id}".Replace(' ', '_');
                        await HoldForDebugAsync(file);
                        // Each screen key is expanded through Covers, and the combined list goes
                        // to MeasureEdge for this shot.
                        var covers = covered.SelectMany(Covers).ToList();
                        var (okP, vert, text) = MeasureEdge(dir, file, view.Cut, covers);
                        // Views outside the list still get a screenshot and a log line but only
                        // raise rot.
                        if (!hold) { rot++; EdgeLog($"除く {jobName}・視点 {v.Id}（{v.DisplayName}、{held.Item3}）：{text}"); } // 名簿の外は 数に入れず その旨だけ書く
                        else { if (vert) portrait++; else if (okP) pass++; else ng++; EdgeLog($"{(vert ? "縦" : okP ? "OK" : "NG")} {jobName}・視点 {v.Id}（{v.DisplayName}）を画面で選んだ：{text}"); }
                    }
                    // Clearing _uiView hands the view choice back before the next job.
                    _uiView = null;
                    UpdateViewPick(); ApplyUiView();
                }
            }

            if (desktop)
            {
                // 視点を画面で選んだまま 窓の大きさを逆の順に戻して撮る。
                var anyCut = picks.FirstOrDefault(p => p.Cut.View != null && !p.Cut.SlidesFull);
                // Runs only when a pick has a view and is not full screen; viewId holds that view
                // for the whole pass.
                if (anyCut.Cut?.View is { } viewId)
                {
                    _clock = anyCut.At;
                    _cameraFollowsScene = true; _lastCut = null;
                    await Task.Delay(500);
                    _uiView = viewId;
                    UpdateViewPick(); ApplyUiView();

                    // Reversing walks the jobs from the last listed size back to the first, so
                    // each step resizes from the window of the previous shot.
                    foreach (var (name, rotate) in jobs.AsEnumerable().Reverse())
                    {
                        if (rotate != null)
                        {
                            rotate();
                            await Task.Delay(2500);
                        }
                        await Task.Delay(900);
                        await EdgeWaitFramesAsync(3);
                        var file = $"{++total:00}_{name}_視点を選んだまま".Replace(' ', '_');
                        await HoldForDebugAsync(file);
                        var (okP, vert, text) = MeasureEdge(dir, file, anyCut.Cut);
                        if (vert) portrait++; else if (okP) pass++; else ng++;
                        EdgeLog($"{(vert ? "縦" : okP ? "OK" : "NG")} {name}・視点 {viewId} を画面で選んだまま：{text}");
                    }
                    _uiView = null;
                    UpdateViewPick(); ApplyUiView();
                }
            }
            _slideManual = wasManual.Value;

            // The verdict depends only on ng; portrait shots and excluded views never make it NG.
            EdgeLog($"{(ng == 0 ? "OK" : "NG")} まとめ：OK {pass}・NG {ng}・縦（引かない作り）{portrait}・除く視点 {rot}（直し方 {EdgeFitMode}）");
            EdgeWatchSummary("demo-pres-edge");
        }
        catch (Exception e)
        {
            // An exception is logged with its full text and not rethrown, so the method returns
            // normally.
            EdgeLog($"NG 例外：{e}");
            if (wasManual is { } manual)
            {
                _slideManual = manual;
                _uiView = null;
                UpdateViewPick(); ApplyUiView();
            }
        }
        finally
        {
            // Runs on every exit, including the early returns.
            EdgeLog("===== 終わり =====");
        }
    }
}
