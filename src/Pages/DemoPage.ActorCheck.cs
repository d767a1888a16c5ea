/*
 * The pieces the presentation-actor check (RunActorChecksAsync) and its swap step
 * (RunActorSwapStepAsync) share: the portal the check was pointed at and the steps it was asked
 * for, the check's verdict counter, a reset that forgets the page's actor jobs and removes the
 * installed actor items so the next open fetches again, the result code each failing portal case
 * must give, the commit window the memory figures wait for, the video and hand-turned steps'
 * hooks, and the check's screenshots.
 */
using NorroRia.Media;
using NorroRia.Presentation;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // ---- 演者の確認の置き場と段 ----
    private Uri? _actorPortal;
    private HashSet<string> _actorSteps = new();
    private Action<bool, string>? _actorChk;
    private HashSet<string>? _actorStepMoments;

    /// <summary>演者の確認の判定（RunActorChecksAsync の数に入る）。</summary>
    private void Check(bool pass, string what) => _actorChk?.Invoke(pass, what);

    /// <summary>その段を走らせるか（ATOI_ACTOR_STEPS、既定は all）。</summary>
    private bool StepSelected(string step) => _actorSteps.Contains("all") || _actorSteps.Contains(step);

    /// <summary>確かめる置き場（ATOI_PACK_BASE）の中の道。</summary>
    private Uri TestPath(string path) => UrlJoin(_actorPortal!, path);

    /// <summary>置き場の OK/ の下の箱の名（ok・slow・ok2 …）。</summary>
    private static string PackPath(string code) => code + ".zip";

    // 一段の始め：前の包みを忘れ、許す場所を段の終わりに戻せるよう取っておく
    private void BeginActorStep()
    {
        ResetActorJobs();
        _actorStepMoments = _actorMoments;
    }

    private void EndActorStep()
    {
        _actorMoments = _actorStepMoments;
        _actorStepMoments = null;
    }

    /// <summary>
    /// 覚えている演者の包みを忘れ、置いた中身を消す。次に開く箱は落とすところから始まる。
    /// </summary>
    private void ResetActorJobs()
    {
        foreach (var job in _presActorJobs.Values)
            foreach (var i in job.Ref.Items)
            {
                // The same store directory HaveAll looks in, so the next open no longer finds it.
                var dir = PresPack.SharedItemDir(new PresPack.PrivateItem(i.Kind, i.Id, i.Hash, 0));
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        _presActorJobs.Clear();
        _presActorKey = null;
        _presActorFirst = null;
    }

    /// <summary>置き場の駄目な箱ごとに、演者の包みが返すはずの答え。</summary>
    private static string ActorCode(string code) => code switch
    {
        "not_found" => "status",
        "bad_sha" => "actor_sha",
        "bad_size" => "actor_size",
        "bad_items" => "actor_items",
        "format" => "actor_format",
        "too_big" => "actor_too_big",
        // An http actor URL is refused before any fetch (PresActor.ResolveUrl gives null).
        "http" => "actor_url",
        _ => code,
    };

    /// <summary>替えた後 2 秒（メモリの一番多い所を見る間）が過ぎたか。</summary>
    private static bool CommitWindowClosed(PresActorJob job) =>
        job.Committed && job.CommittedMs >= 0 && job.Since.ElapsedMilliseconds - job.CommittedMs >= 2000;

    /// <summary>演者の確認の画（atoi_pres_actor の下）。</summary>
    private Task Shot(string name) =>
        CaptureShotAsync(Path.Combine(ShotRoot, "atoi_pres_actor"), name, Height > Width);

    // 動画の段：用意ができても、動画のスライドが 3D を隠すまでは替えない
    private Task CheckVideoActorAsync(PresActorJob job)
    {
        Check(!job.Committed, string.Create(Inv, $"video：用意ができても動画のスライドまでは替えない（場面 {_clock:0.0} 秒）"));
        return Task.CompletedTask;
    }

    // 手でめくる段：めくりを待って止まるまで替えず、次へで暗転したところで替わる
    private async Task CheckManualActorAsync(PresActorJob job)
    {
        bool waiting = await WaitUntil(() => _slideWait is not null, 30);
        Check(waiting && !job.Committed, string.Create(Inv, $"manual：めくりを待つ間は替えない（待った {waiting}・替えた {job.Committed}・場面 {_clock:0.0} 秒）"));
        PresenterInput.Raise(PresenterInput.Command.Next, "check");
    }
}
