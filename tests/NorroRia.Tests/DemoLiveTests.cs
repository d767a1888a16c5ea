// The Create screen's second half as the program runs it: the remote board (LiveBoardPage and its
// client) against a desk on 127.0.0.1, the stream key's store, and the page's own self-checks.
using NorroRia.LiveNet;
using NorroRia.Motion.Live;
using NorroRia.Presentation;
using Xunit;

namespace NorroRia.Tests;

public class DemoLiveTests
{
    [Fact]
    public async Task TheRemoteBoardTurnsSlidesAndStopsTheDeskWithALongHold()
    {
        // The desk: a live receiver whose state follows the board's commands.
        using var loop = new LiveSolveLoop(MotionTests.Assets(), _ => new LiveOptions());
        await using var desk = new LiveReceiver("k3y", loop, Directory.CreateTempSubdirectory("desk").FullName, "t");
        desk.Start(0);
        int slide = 1, rev = 1;
        var cmds = new List<string>();
        void Publish(string live) => desk.PublishState($$"""{"live":"{{live}}","slides":true,"slide":{{slide}},"rev":{{rev++}},"stoppedBy":"board"}""");
        desk.BoardChanged += (_, _, on) => { if (on) Publish("live"); };
        desk.BoardCommand += c =>
        {
            lock (cmds) cmds.Add(c.Cmd);
            if (c.Cmd == "next") slide++;
            if (c.Cmd == "prev") slide--;
            Publish(c.Cmd == "stop" ? "stopped" : "live");
        };

        using var run = new AppRun(("EVSALIA_AUTORUN", "demo-live-board"), ("ATOI_AUTORUN", "demo-live-board"),
            ("EVSALIA_LIVE_LINK", LiveLink.Make(["127.0.0.1"], desk.Port, "k3y", "desk")),
            ("ATOI_BOARD_STEPS", "2"), ("ATOI_BOARD_SHORT", "2"), ("ATOI_BOARD_LONG", "1"), ("ATOI_BOARD_WAIT", "20"));
        var result = run.WaitFor("[LiveBoard] 結果", 80);
        run.Quit();

        Assert.Contains("長い押しで止まった 1/1", result);
        Assert.Contains(run.Lines, l => l.StartsWith("[LiveBoard] ① めくり 7 回：効いた 7"));
        lock (cmds)
        {
            Assert.Equal(2, cmds.Count(c => c == "next"));
            Assert.Equal(2, cmds.Count(c => c == "prev"));
            Assert.Equal(3, cmds.Count(c => c == "view"));
            Assert.Contains("stop", cmds);
        }
    }
}
