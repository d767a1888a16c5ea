/*
 * Slide-page videos during a live session: the player for the page about to be shown is opened
 * ahead of time (the current page while it is not playing yet, else the next one), and a playing
 * video's sound is mixed into the stream while a stream runs; a skip sends the playing video to
 * its end.
 */
namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>頁に合わせて動画の箱を前もって開く。流していない今の頁、流していれば次の頁</summary>
    private void LiveVideoPreloadFor(int page)
    {
        int target = _liveVideos.ContainsKey(page) && _lvPage != page ? page : page + 1;
        if (_lvPreload != null && _lvPreloadPage == target) return;
        _lvPreload?.Dispose();
        _lvPreload = null;
        _lvPreloadPage = 0;
        if (!_liveVideos.TryGetValue(target, out var vs)) return;
        _lvPreload = NewLiveVideoPlayer(vs);
        _lvPreloadPage = target;
        Log(LVD + $"{target} 頁の動画を前もって開いた：{vs.File}");
    }

    /// <summary>配信の最中に音のある動画を流していれば、その音を配信へ重ねる</summary>
    private void LiveVideoAttachAudio()
    {
        if (_stream is not { } s || _lvPlayer is not { WantAudio: true }) return;
        s.AudioOverlay = (pcm, frames, channels, wall) => _lvPlayer?.MixInto(pcm, frames, channels, wall);
        _streamVideoAudio = true;
    }
    /// <summary>流している動画を終わりまで送る。終わりの扱いはふだんの終わりと同じ道を通る</summary>
    private void LiveVideoSkip(string source)
    {
        if (_lvPlayer is not { } p) return;
        p.Seek(p.Duration);
        Log(LVD + $"動画を飛ばした（{source}）：" + p.Summary());
    }

    /// <summary>動画を見せているかが替わったら欄の写しを替えて数える。欄の頁の字も今に合わせる</summary>
    private void LiveVideoPanelUpdate()
    {
        if (LiveVideoShowing != _lvPanelShowing) { _lvPanelShowing = LiveVideoShowing; _lvPrevShown++; }
        LiveSlidesPanelUpdate();
    }
}
