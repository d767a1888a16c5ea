/*
 * The remote board's and the stream's view of the live slide video: LiveVideoCommand plays,
 * pauses, steps back ten seconds or goes to the head of the page's video and says what it did;
 * LiveVideoState is the video part of the board's state (null while no video page is shown); and
 * LiveVideoStreamFrame hands the stream the video's frame for the moment it is at, in place of the
 * stage, while a video page covers the actor.
 */
using System.Text.Json.Nodes;
using NorroRia.LiveStream;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // 板から動画を操る：toggle・back10・head。した事を返す
    private string LiveVideoCommand(string cmd, string via)
    {
        if (_lvPlayer is not { } p) return "動画なし";
        string did;
        switch (cmd)
        {
            case "toggle":
                if (p.Playing) { p.Pause(); did = "止めた"; }
                else { p.Play(); _lvEnded = false; did = "流した"; }
                break;
            case "back10":
                p.Seek(Math.Max(0, p.Position - 10));
                _lvEnded = false;
                did = string.Create(Inv, $"10 秒戻した（{p.Position:0.0} 秒）");
                break;
            case "head":
                p.Seek(0);
                _lvEnded = false;
                did = "頭へ";
                break;
            default:
                return "知らない動画の操作 " + cmd;
        }
        Log(LVD + $"{_lvPage} 頁の動画：{did}（{via}）");
        return did;
    }

    // 板へ送る動画の様子。動画の頁でなければ null
    private JsonObject? LiveVideoState()
    {
        if (_lvPlayer is not { } p) return null;
        return new JsonObject
        {
            ["page"] = _lvPage,
            ["playing"] = p.Playing,
            ["ended"] = p.Ended,
            ["pos"] = Math.Round(p.Position, 1),
            ["dur"] = Math.Round(p.Duration, 1),
        };
    }

    // 動画の頁の間は、配信の画を舞台でなく動画のコマにする。できたら true
    private bool LiveVideoStreamFrame(StreamSession s, long slot, byte[] buf)
    {
        // The player is opened at the stream's size, so its frames drop straight into the buffer.
        if (_lvPlayer is not { Ready: true } p || p.Width != s.Width || p.Height != s.Height) return false;
        return p.TryGetFrame(p.Position, buf, out _);
    }
}
