/*
 * Opens a presentation pack from a link: the pack is fetched into the partial folder (revalidated
 * against the copy already received, if any), verified and installed, and the scene is then opened
 * unless the caller only wants it fetched. When the server cannot be reached a copy received
 * before is opened instead. The outcome is returned as a PresOpenResult. TakePresLinkAsync is the
 * web-link entry (it takes only a browsing activity whose address is ours), PresHandoffLink makes
 * such a link, and PresSettleAsync lets an open that a link started come to rest.
 */
using System.Diagnostics;
using NorroRia.Localization;
using NorroRia.Presentation;

namespace NorroRia.Pages;

public partial class DemoPage
{
    private async Task<PresOpenResult> OpenPresLinkAsync(PresLink.Parsed link, bool open = true)
    {
        var sw = Stopwatch.StartNew();
        var url = link.PackUrl;
        var key = PresPack.KeyOf(url);
        var sceneId = PresPack.SceneIdOf(key);
        var cached = PresPack.Find(url);
        Directory.CreateDirectory(PresPack.PartialDir);
        var part = Path.Combine(PresPack.PartialDir, key + ".zip");
        PackLog($"リンクの包みを落とす：{url.AbsoluteUri}（{link.Form}・手元に {(cached != null ? "あり" : "なし")}）");
        SetStatus(Str.Pres_Checking, true);
        _presCts = new CancellationTokenSource();
        PresFetch.Result? fetch = null;
        string code, message;
        try
        {
            fetch = await PresFetch.DownloadAsync(url, part, cached?.Source.ETag, cached?.Source.LastModified, null,
                _presCts.Token, revalidate: cached != null);
            code = fetch.Code;
            message = fetch.Message;
        }
        catch (Exception e)
        {
            code = PresFetch.IsCertError(e) ? "cert" : "failed";
            message = PresFetch.Inner(e);
        }
        finally
        {
            _presCts.Dispose();
            _presCts = null;
        }

        PresPack.InstallResult? install = null;
        string outcome;
        bool fromCache = false, notModified = false;
        if (fetch?.Outcome == PresFetch.Outcome.Done)
        {
            install = await PresPack.VerifyAndInstallAsync(part,
                new PresPack.SourceInfo(url.AbsoluteUri, fetch.FinalUrl?.AbsoluteUri ?? "", fetch.ETag, fetch.LastModified, fetch.Bytes, DateTimeOffset.Now),
                _motions, _wigFiles);
            try { File.Delete(part); } catch { }
            if (install.Refused is { } r)
            {
                PackLog($"包みを拒んだ：{r.Code}・{r.Message}");
                SetStatus(Str.Pres_Refused(PresSign.UserMessage(r)), false);
                return new PresOpenResult("refused", r.Code, r.Message, sceneId, sw.ElapsedMilliseconds, fetch, install, false, false, false);
            }
            sceneId = install.SceneId ?? sceneId;
            outcome = "installed";
        }
        else if (fetch?.Outcome == PresFetch.Outcome.NotModified && cached != null)
        {
            outcome = "not_modified";
            notModified = true;
            fromCache = true;
            SetStatus(Str.Pres_NotModified, true);
        }
        else if (cached != null && fetch?.Outcome != PresFetch.Outcome.Cancelled)
        {
            // The server could not be reached: the copy received before is opened instead.
            outcome = "cached";
            fromCache = true;
            sceneId = cached.SceneId;
            SetStatus(Str.Pres_OfflineCached(message), true);
        }
        else
        {
            outcome = fetch?.Outcome == PresFetch.Outcome.Cancelled ? "cancelled" : "refused";
            PackLog($"包みを落とせない：{code}・{message}");
            SetStatus(Str.Pres_Refused(message), false);
            return new PresOpenResult(outcome, code, message, sceneId, sw.ElapsedMilliseconds, fetch, null, false, false, false);
        }

        bool opened = false;
        if (open)
        {
            _uiSceneId = sceneId;
            opened = await OpenSceneAsync(sceneId) && _openSceneId == sceneId;
        }
        PackLog($"リンクの包み：{outcome}・{sceneId}・開いた {opened}・{sw.ElapsedMilliseconds} ms");
        return new PresOpenResult(outcome, code, message, sceneId, sw.ElapsedMilliseconds, fetch, install, opened, fromCache, notModified);
    }

    /// <summary>
    /// The web-link entry: only a browsing activity (<paramref name="browsingWeb"/>) whose address
    /// is ours is taken; the link is then opened as one from outside. Returns whether it was taken.
    /// </summary>
    private async Task<bool> TakePresLinkAsync(string url, bool browsingWeb)
    {
        if (!browsingWeb || !PresLink.IsForUs(url))
        {
            PackLog($"受け口は拾わない：{url}（閲覧 {browsingWeb}）");
            return false;
        }
        var (link, why) = PresLink.TryParse(url, false);
        PackLog($"受け口が拾った：{url} → {(link == null ? "使えない（" + why + "）" : link.PackUrl.AbsoluteUri)}");
        if (link != null) await OpenFromOutsideAsync(link);
        return true;
    }

    /// <summary>我々の形のリンク（確かめるホストがあればそのホストで）</summary>
    private static string PresHandoffLink(Uri packUrl, string? title)
    {
        var testHost = Environment.GetEnvironmentVariable("EVSALIA_PRES_TEST_HOST");
        return PresLink.Make(packUrl, title, testHost is { Length: > 0 } ? testHost.ToLowerInvariant() : null);
    }

    /// <summary>ms 待ってから、リンクで始まった開き直しが落ち着くまで（30 秒まで）待つ</summary>
    private async Task PresSettleAsync(int ms)
    {
        await Task.Delay(ms);
        var sw = Stopwatch.StartNew();
        while ((_restoring || PendingLink != null || !RbfxReady) && sw.ElapsedMilliseconds < 30000)
            await Task.Delay(100);
    }
}
