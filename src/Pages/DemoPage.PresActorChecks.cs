/*
 * Tests the presentation's actor loading against a case server whose base URL comes from
 * ATOI_PACK_BASE, counting passes and failures. It reads cases.json from that base, turns case
 * names into URLs, and opens each case as a direct link in steps that can be selected one by one:
 * the fast case and a reopen, opening while hidden, broken packages, swaps during transitions,
 * timing around export, and memory over repeated swaps. The shared fields _actorSteps, _actorChk
 * and _actorMoments are set before the steps run. The finally block restores _actorMoments, clears
 * _actorChk and logs the totals.
 */
using System.Globalization;
using NorroRia.Appearance;
using NorroRia.Motion;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

/// <summary>
/// 本番開始の固まり（素材・ポータル・演者の先読み）に待たされていないかの試験。
/// 本番置き場に傍置きした箱を、 <c>ATOI_PACK_BASE</c> が指した所から落として確かめる。
/// </summary>
public partial class DemoPage
{
    private async Task RunActorChecksAsync()
    {
        // Chk increments these two counters, and the finally block reports both.
        int ok = 0, ng = 0;
        // With no variable set, the set is {"all"}. Entries are trimmed and empty ones dropped, so
        // " fast, ,mem" becomes {"fast","mem"}.
        var steps = (Environment.GetEnvironmentVariable("ATOI_ACTOR_STEPS") ?? "all")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Chk is also stored in _actorChk, so code outside this method can record results while
        // the run is active.
        void Chk(bool pass, string what)
        {
            if (pass) ok++; else ng++;
            // The variable is read on every call. Failures are always logged, and passes are
            // logged only when it is "1".
            var memos = Environment.GetEnvironmentVariable("ATOI_ACTOR_CHECK_MEMOS") == "1";
            if (!pass || memos)
                ActorLog($"{(pass ? "OK" : "NG")}：{what}");
        }

        // Numbers in the log lines are formatted with the invariant culture, so they read the same
        // under any device locale.
        CultureInfo inv = CultureInfo.InvariantCulture;
        Directory.CreateDirectory(Path.Combine(ShotRoot, "atoi_pres_actor"));
        ActorLog($"===== 演者の確認 開始：{DeviceInfo.Platform} {DeviceInfo.Model}・{Utilities.ProcessMemory.Describe()} =====");

        // The export step replaces _actorMoments, so the previous value is kept here and put back
        // in the finally block.
        var savedMoments = _actorMoments;
        _actorSteps = steps;
        _actorChk = Chk;
        try
        {
        string packBase = Environment.GetEnvironmentVariable("ATOI_PACK_BASE") ?? "";
        // A missing variable gives "", which fails as an absolute URI. The run then records one
        // failure and returns, and the finally block still runs.
        if (!Uri.TryCreate(packBase, UriKind.Absolute, out var portal))
        {
            Chk(false, $"ATOI_PACK_BASE が無い（{packBase}）");
            return;
        }
        _actorPortal = portal;

        // 箱の口録と、送り出す被写体の名
        var casesJson = await System.Net.Http.Json.HttpClientJsonExtensions
            .GetFromJsonAsync<System.Text.Json.Nodes.JsonObject>(Presentation.PresFetch.Client, UrlJoin(portal, "cases.json"));
        // The actor object and its cases object must both exist. Otherwise the run records a
        // single failure and stops.
        if (casesJson?["actor"] is not System.Text.Json.Nodes.JsonObject actor ||
            actor["cases"] is not System.Text.Json.Nodes.JsonObject)
        {
            Chk(false, "");
            return;
        }
        // The ! operators mean a missing face or fallback_face key throws, and the catch block
        // records that exception as a failure.
        string realFace = actor["face"]!.GetValue<string>();
        string fbFace = actor["fallback_face"]!.GetValue<string>();

        // 口録の箱の名から、その箱の URL（置き場の中の道）
        Uri PortalCase(string code) => UrlJoin(portal, actor["cases"]![code]!.GetValue<string>());

        // いまの演者の包みの中身が置き場に揃っているか
        bool ActorInScene() => _presActorFirst is { } job && Presentation.PresActor.HaveAll(job.Ref);

        // 箱を直のリンクとして開く
        Task<PresOpenResult> OpenPortalCaseAsync(Uri url) => OpenPresLinkAsync(new Presentation.PresLink.Parsed(url, null, "direct"), true);

        if (StepSelected("fast"))
        {
        // ---- 速い置き場から
        ResetActorJobs();
        var rF = await OpenPortalCaseAsync(PortalCase("ok"));
        // The job is read after the open returns, so it is the job that this open created.
        var jF = _presActorFirst;
        Chk(rF.Opened && jF != null, $"速い置き場の包みを開いた（{rF.Outcome}・{rF.Ms} ms）");
        if (jF != null)
        {
            await WaitUntil(() => jF.Result?.Code == "ok", 20);
            Chk(jF.Result?.Code == "ok",
                $"演者の包みを落とした（{jF.Result?.Code}・{jF.Result?.Bytes} バイト・落とす {jF.Result?.FetchMs} ms・確かめて置く {jF.Result?.InstallMs} ms・始めてから {jF.ReadyMs} ms）");
            // This passes if the real face is shown and either the fallback was never built or the
            // swap happened in the hidden moment of the open.
            Chk(CurrentActorFaceId() == realFace && (!jF.UsingFallback || jF.Moment == "開く途中（隠している間）"),
                $"開き終わった時に本物の演者（顔 {CurrentActorFaceId()[..8]}…・既定で組んだ {jF.UsingFallback}・替えた所 {jF.Moment ?? "替えていない"}）");
            Chk(ActorInScene(), "");
            // The real face must not appear in the app's own Faces storage folder.
            Chk(!Directory.Exists(Path.Combine(Storage.AppStoragePaths.Faces, realFace)), "自分の顔の置き場には入れない");
            await Shot("A_速い置き場_開いた後");
        }

        // ---- 同じ演者を別の置き場からもう一回開く（落とし直さず最初から本物を組む）
        var r2 = await OpenPortalCaseAsync(PortalCase("ok2"));
        // ResetActorJobs is not called before this open, so the package from the first open is
        // already present. The check expects result "have", no Fetch and no fallback.
        var j2 = _presActorFirst;
        Chk(r2.Opened && j2 != null && j2.Result?.Code == "have" && j2.Fetch == null && !j2.UsingFallback
            && CurrentActorFaceId() == realFace,
            $"同じ演者の 2 本目は落とさず最初から本物（{j2?.Result?.Code}・落とした {(j2?.Fetch == null ? "なし" : "あり")}・既定で組んだ {j2?.UsingFallback}・顔 {CurrentActorFaceId()[..8]}…）");
        }

        // ---- 隠したまま開く（「開く途中（隠している間）」）
        if (StepSelected("hidden"))
        {
        ResetActorJobs();
        // The hold is on only while this open runs. The check then expects a fallback build that
        // was swapped to the real face during the hidden part of the open.
        PresActorTestHold = true;
        var r3 = await OpenPortalCaseAsync(PortalCase("ok"));
        PresActorTestHold = false;
        var j3 = _presActorFirst;
        Chk(r3.Opened && j3 is { UsingFallback: true, Moment: "開く途中（隠している間）" }
            && CurrentActorFaceId() == realFace,
            $"開く途中に揃うと隠したまま本物へ（既定で組んだ {j3?.UsingFallback}・組み始め {j3?.FallbackAtMs} ms・揃った {j3?.ReadyMs} ms・替えた所 {j3?.Moment ?? "替えていない"}・この回 {j3?.CommitFrameMs} ms・顔 {CurrentActorFaceId()[..8]}…）");
        await Shot("A2_開く途中に揃った");
        }

        // ---- 演者の包みが駄目なら既定のまま
        if (StepSelected("fail"))
        {
        // Each broken case must end with the result code given by ActorCode(code), the fallback
        // face, nothing in the scene and no commit.
        foreach (string code in new[] { "not_found", "bad_sha", "bad_size", "bad_items", "format", "too_big", "http" })
        {
            ResetActorJobs();
            var r = await OpenPortalCaseAsync(PortalCase(code));
            var j = _presActorFirst;
            // The wait happens only when the open created a job.
            if (j != null) await WaitUntil(() => HasResult(j), 30);
            SetShotViewRatio(0.5);
            await Task.Delay(1500);
            RestoreShotView();
            string st = StatusLabel.Text ?? "";
            // Committed must be false, so a failed package never replaced the fallback.
            Chk(r.Opened && j?.Result?.Code == ActorCode(code) && CurrentActorFaceId() == fbFace && !ActorInScene()
                && j is { Committed: false },
                $"{code}：既定のまま（期待 {ActorCode(code)}・答え {j?.Result?.Code}・{j?.Result?.Message}・顔 {CurrentActorFaceId()[..8]}…・置き場に本物 {ActorInScene()}・状態「{st}」）");
        }
        }

        // ---- 送りの途中で替わるか（カメラ・めくり・動画・スライドモード）
        await RunActorSwapStepAsync("camera", "camera", false, null, "カメラの切り替え", fbFace, realFace);
        await RunActorSwapStepAsync("slide", "slide", false, null, "めくりの暗転", fbFace, realFace);
        await RunActorSwapStepAsync("video", "video", false, CheckVideoActorAsync, "動画のスライド（3D が隠れている間）", fbFace, realFace);
        // The manual step reuses the slide case with the third argument set to true and its own
        // extra check.
        await RunActorSwapStepAsync("manual", "slide", true, CheckManualActorAsync, "めくりの暗転", fbFace, realFace);

        // ---- 書き出しの前に開きが終わった：書く前に本物へ替える
        if (StepSelected("export"))
        {
        ResetActorJobs();
        // An empty set is used for the first export run. The second run uses camera, slide and
        // video.
        _actorMoments = new HashSet<string>();
        await OpenPortalCaseAsync(PortalCase("slow"));
        SetSlideManual(false);
        var rE = _presActorFirst;
        SetShotViewRatio(0d);
        // A negative ReadyMs means the job is not ready yet, so this waits for ReadyMs to reach
        // zero or more.
        await WaitUntil(() => rE!.ReadyMs >= 0, 60);
        RestoreShotView();
        var er = await StartExportAsync();
        Chk(rE!.Moment == "書き出しの前" && CurrentActorFaceId() == realFace,
            $"書き出し：用意が済んでいたので書く前に替えた（{rE.Moment ?? "替えていない"}・書き出し {er?.ToString() ?? "?"}）");

        // ---- 書き出しの間に開きが終わった：書き終えてから替える
        ResetActorJobs();
        _actorMoments = new HashSet<string> { "camera", "slide", "video" };
        await OpenPortalCaseAsync(PortalCase("slow"));
        SetSlideManual(false);
        var rD = _presActorFirst;
        // since and exported mark the export window on the job's own stopwatch.
        long since = rD!.Since.ElapsedMilliseconds;
        var er2 = await StartExportAsync();
        long exported = rD!.Since.ElapsedMilliseconds;
        // The job must be ready before the export ends, and the commit must either not have
        // happened (negative) or come after the export. Example: ready 3000 ms, export ends 5000
        // ms, committed -1 passes, while committed 4000 fails.
        Chk(rD.ReadyMs >= 0 && rD.ReadyMs < exported && (rD.CommittedMs < 0 || rD.CommittedMs > exported),
            $"書き出し：途中で揃っても書き出しの間は替えない（揃った {rD.ReadyMs} ms・書き出し {since}〜{exported} ms・替えた {rD.CommittedMs} ms・{er2?.ToString() ?? "?"}）");
        SetShotViewRatio(0d);
        // After the export, the swap must still happen, with the moment "書き出しの後".
        bool swapped = await WaitUntil(() => rD!.Moment == "書き出しの後", 60);
        RestoreShotView();
        Chk(swapped && CurrentActorFaceId() == realFace,
            $"書き出しの後の再生で替えた（{rD.Moment ?? "替えていない"}）");
        }

        // ---- メモリ 1 回ごとの体積：同じ組みを 10 回替える。2〜4 回目と 8〜10 回目で
        // 増え方が頭打ちになるかを見る
        if (StepSelected("mem") && _presActorFirst != null && CurrentActorFaceId() == realFace)
        {
            var caseList = Storage.FaceDataStore.List();
            var mKosu = Storage.MakeupSettingStore.List();
            // First throws if either face is missing, and the catch block records that.
            Storage.FaceDataStore.FaceData realData = caseList.First(d => d.FaceId == realFace);
            Storage.FaceDataStore.FaceData defData = caseList.First(d => d.FaceId == fbFace);
            Storage.MakeupSettingStore.SettingEntry? realKe =
                _presActorFirst!.RealMakeup is { } rmId ? mKosu.FirstOrDefault(m => m.SettingId == rmId) : null;
            Storage.MakeupSettingStore.SettingEntry? defKe =
                _presActorFirst.Ref.FallbackMakeup is { } dmId ? mKosu.FirstOrDefault(m => m.SettingId == dmId) : null;

            const int Rounds = 10;
            var mb = new List<double>();               // 差し替えごとの MB（0 始まり）
            // Item1 of the reading is used as the current MB, and Item2 is logged as the maximum.
            double startMb = Utilities.ProcessMemory.Read().Item1;
            double peakMb = startMb;
            for (int i = 0; i < Rounds; i++)
            {
                // Even i swaps to the default face, so round 1 goes to the default and round 10 (i
                // = 9) ends on the real face.
                bool toDefault = i % 2 == 0;            // 本物 → 既定 → 本物 … の往復
                var (prep, message) = await _scene!.PrepareBodySwapAsync(_scene.Pattern!.Value,
                    toDefault ? defData : realData, toDefault ? defKe : realKe,
                    SelectedWig, null);
                // A failed prepare stops the loop. mb then holds fewer than Rounds values, so the
                // comparison below is skipped.
                if (prep is null)
                {
                    Chk(false, $"メモリ：{i + 1} 回目の用意ができない（{message}）");
                    break;
                }
                peakMb = Math.Max(peakMb, Utilities.ProcessMemory.Read().Item1);

                var swAll = System.Diagnostics.Stopwatch.StartNew();
                // The body commit comes first. Shells and cards are then removed and rebuilt from
                // _lastShells and _lastCards, and the timings tBody and tShell split the total.
                _scene.CommitBodySwap(prep);
                long tBody = swAll.ElapsedMilliseconds;
                _scene.RemoveShells();
                _scene.RemoveCards();
                foreach (var (item, sh) in _lastShells) AddShellPart(item, sh);
                long tShell = swAll.ElapsedMilliseconds;
                foreach (var (item, card) in _lastCards) AddCardsPart(item, card);
                ApplyHairHide();

                ActorLog(string.Format(inv,
                    "メモリ {0} 回目の内訳：体 {1} ms（{2}）・殻 {3} ms・カードと髪 {4} ms・用意 {5} ms",
                    i + 1, tBody, _scene.LastCommitBreakdown, tShell - tBody, swAll.ElapsedMilliseconds - tShell, prep.PrepareMs));
                _faceId = toDefault ? fbFace : realFace;
                long since2 = swAll.ElapsedMilliseconds;
                peakMb = Math.Max(peakMb, Utilities.ProcessMemory.Read().Item1);

                // The delay lets memory settle before the reading that goes into mb.
                await Task.Delay(500);
                var (mbNow, mbMax) = Utilities.ProcessMemory.Read();
                mb.Add(mbNow);
                peakMb = Math.Max(peakMb, mbNow);
                ActorLog(string.Format(inv,
                    "メモリ {0} 回目（{1}へ）：差し替え {2} ms・いま {3:0}MB・一番多い {4:0}MB",
                    i + 1, toDefault ? "既定" : "本物", since2, mbNow, mbMax));
            }
            if (mb.Count == Rounds)
            {
                // 立ち上がりの前（2〜4 回目）と立ち上がり後（8〜10 回目）の中央値で比べる
                double early = Median(mb.Skip(1).Take(3)), late = Median(mb.Skip(7).Take(3));
                Chk(late - early <= 20.0,
                    string.Create(inv, $"メモリ：10 回替えて頭打ち（2〜4 回目の中央値 {early:0}MB → 8〜10 回目の中央値 {late:0}MB・差 {late - early:+0;-0}MB、20MB 以下。1 回ずつは 2 回目 {mb[1]:0}・10 回目 {mb[9]:0}MB）"));
                string mkof = string.Create(inv, $"メモリ：10 回の間の一番多い所 {peakMb:0}MB（始める前 {startMb:0}MB から +{peakMb - startMb:0}MB、150MB 以下）");
                // On Android the peak growth is only logged. On other platforms it must stay
                // within 150 MB of the starting reading.
                if (DeviceInfo.Platform == DevicePlatform.Android)
                    ActorLog(mkof + "（Android は記録だけ）");
                else
                    Chk(peakMb - startMb <= 150.0, mkof);
                // iOS adds an absolute limit of 2098 / 2 = 1049 MB on the peak.
                if (DeviceInfo.Platform == DevicePlatform.iOS)
                    Chk(peakMb <= 2098.0 / 2,
                        string.Create(inv, $"メモリ：10 回の間の一番多い所 {peakMb:0}MB は 2,098MB の半分（1,049MB）以下"));
            }
        }
        }
        catch (Exception ex)
        {
            // Any exception, such as a missing JSON key or a failed fetch, counts as one failure
            // with its full text.
            Chk(false, $"例外：{ex}");
        }
        finally
        {
            _actorMoments = savedMoments;
            _actorChk = null;
            // The slide manual mode is switched off whether the run ended normally, early or with
            // an exception.
            SetSlideManual(false);
            MakeShotsReadable();
            ActorLog(string.Create(inv, $"===== 演者の確認 終わり：OK {ok}・NG {ng}・{clock.Elapsed.TotalSeconds:0.0} 秒・{Utilities.ProcessMemory.Describe()} ====="));
        }
    }
}
