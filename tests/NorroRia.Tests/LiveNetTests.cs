// Tests of live capture over the LAN: a phone-side LiveSender joins a LiveReceiver on 127.0.0.1
// with the key from a LiveLink, its frames are solved into bone rotations and recorded for replay,
// and a wrong key is refused; a board sends commands and gets the desk's state; the link's version rule.
using NorroRia.LiveNet;
using NorroRia.Motion.Live;
using NorroRia.Motion.VideoFit;
using NorroRia.Presentation;
using Xunit;

namespace NorroRia.Tests;

public class LiveNetTests
{
    const string Header = """{"schema":"atoi-live-1","width":512,"height":512,"fps":30}""";

    static LiveSolveLoop Loop(VideoFitPipeline.Assets? assets = null) => new(assets ?? MotionTests.Assets(), _ => new LiveOptions());

    static async Task<bool> Until(Func<bool> done)
    {
        for (int i = 0; i < 1200 && !done(); i++) await Task.Delay(50);
        return done();
    }

    [Fact]
    public async Task SenderWithTheLinksKeyIsAcceptedAndAWrongKeyIsRefused()
    {
        using var loop = Loop();
        await using var recv = new LiveReceiver("s3cret", loop, Directory.CreateTempSubdirectory("live").FullName, "t");
        recv.Start(0);
        var (target, why, _) = LiveLink.TryParse(LiveLink.Make(["127.0.0.1"], recv.Port, "s3cret", "desk"));
        Assert.Null(why);

        await using (var good = new LiveSender(target!.Hosts, target.Port, target.Key, "phone", Header))
        {
            good.Start();
            Assert.True(await Until(() => good.Connected && recv.Connected));
            Assert.Equal(1, recv.Accepted);
        }

        await using var bad = new LiveSender("127.0.0.1", recv.Port, "wrong", "phone", Header);
        bad.Start();
        Assert.True(await Until(() => recv.Rejected > 0 && bad.LastError != null));
        Assert.False(bad.Connected);
        Assert.Equal(1, recv.Accepted);
        Assert.Contains("\"ok\":false", bad.LastError);
    }

    [Fact]
    public async Task BoardSendsACommandAndReceivesTheDesksState()
    {
        using var loop = Loop();
        await using var recv = new LiveReceiver("s3cret", loop, Directory.CreateTempSubdirectory("live").FullName, "t");
        recv.Start(0);
        var cmds = new List<LiveReceiver.BoardCmd>();
        recv.BoardCommand += c => { lock (cmds) cmds.Add(c); };
        var states = new List<System.Text.Json.Nodes.JsonObject>();
        await using var board = new LiveBoardClient(["127.0.0.1"], recv.Port, "s3cret", "wall");
        board.StateReceived += (st, _) => { lock (states) states.Add(st); };
        board.Start();
        Assert.True(await Until(() => board.Connected && recv.BoardCount == 1));

        board.Send("next");
        Assert.True(await Until(() => { lock (cmds) return cmds.Count == 1; }));
        Assert.Equal(("next", "wall"), (cmds[0].Cmd, cmds[0].Device));
        recv.PublishState("""{"page":3}""");
        Assert.True(await Until(() => { lock (states) return states.Any(st => (int?)st["page"] == 3); }));
    }

    // Answers each hello with ok and then sends and reads nothing, as a link that died without a
    // close or reset; the accepted sockets are held so that none of them closes.
    static System.Net.Sockets.TcpListener SilentServer(string ok, List<System.Net.Sockets.TcpClient> held)
    {
        var server = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        server.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var c = await server.AcceptTcpClientAsync();
                    lock (held) held.Add(c);
                    await new StreamReader(c.GetStream()).ReadLineAsync();
                    await c.GetStream().WriteAsync(System.Text.Encoding.UTF8.GetBytes(ok + "\n"));
                }
            }
            catch (Exception) { }
        });
        return server;
    }

    [Fact]
    public async Task BoardAndSenderRedialAServerThatFallsSilentWithoutClosing()
    {
        var held = new List<System.Net.Sockets.TcpClient>();
        using var boards = SilentServer(LiveWire.OkBoard, held);
        using var cameras = SilentServer(LiveWire.Ok(true), held);
        await using var board = new LiveBoardClient(["127.0.0.1"], ((System.Net.IPEndPoint)boards.LocalEndpoint).Port, "k", "wall");
        var drops = 0;
        board.ConnectionChanged += up => { if (!up) Interlocked.Increment(ref drops); };
        // One sender has nothing to send and waits on its read; the other keeps offering large
        // frames until its writes stall on the full send buffer.
        var port = ((System.Net.IPEndPoint)cameras.LocalEndpoint).Port;
        await using var quiet = new LiveSender("127.0.0.1", port, "k", "phone", Header) { CountdownSeconds = 0 };
        await using var busy = new LiveSender("127.0.0.1", port, "k", "phone", Header) { CountdownSeconds = 0 };
        var big = new LiveFrame { Image = [[0.5, 0.5, 0]], Vis = Enumerable.Repeat(0.123456, 100_000).ToArray(), World = [[0, 0, 0]] };
        board.Start(); quiet.Start(); busy.Start();
        var redialed = await Until(() =>
        {
            busy.Offer(big, new Dictionary<string, double>(), new LiveWire.NetTimes());
            return board.Connects >= 2 && quiet.Connects >= 2 && busy.Connects >= 2;
        });
        // Closing the held sockets first frees a write still stalled on them.
        lock (held) held.ForEach(c => c.Dispose());
        Assert.True(redialed, $"board {board.Connects}, quiet {quiet.Connects}, busy {busy.Connects}");
        Assert.True(drops >= 1);
    }

    [Fact]
    public async Task FramesFromTheSenderAreSolvedIntoBoneRotations()
    {
        var assets = MotionTests.Assets();
        using var loop = Loop(assets);
        await using var recv = new LiveReceiver("s3cret", loop, Directory.CreateTempSubdirectory("live").FullName, "t");
        recv.Start(0);
        await using var phone = new LiveSender("127.0.0.1", recv.Port, "s3cret", "phone", Header) { CountdownSeconds = 0 };
        phone.Start();
        Assert.True(await Until(() => phone.Connected));
        var video = MotionTests.Landmarks(assets.Rig, 60, 40);
        foreach (var f in video.Frames)
        {
            phone.Offer(new LiveFrame { T = f.T, Image = f.Image, Vis = f.Vis, World = f.World }, new Dictionary<string, double>(), new LiveWire.NetTimes());
            await Task.Delay(25);
        }
        Assert.True(await Until(() => loop.Latest?.Upper != null), loop.Error);
        Assert.Null(loop.Error);
        Assert.True(recv.Received > 0 && loop.Solved > 0);
        Assert.Contains("Upper_arm_L", loop.Latest!.Upper!.Keys);
        Assert.Contains("Lower_arm_R", loop.Latest.Upper.Keys);

        // Every frame the loop solved was recorded first (frames shed past its cap are not), and
        // the recording replays through a solver.
        loop.Dispose();
        var rec = LiveRecording.Load(Assert.Single(loop.Records));
        Assert.InRange(rec.Frames.Count, loop.Solved, recv.Received);
        var solver = new LiveSolver(assets, rec.Width, rec.Height, rec.Fps);
        var outs = rec.Frames.Select(solver.Step).ToList();
        Assert.Contains(outs, o => !o.Lost && o.Joints.Count > 0);
    }

    [Fact]
    public void LinkFromANewerVersionIsToldApartFromABrokenOne()
    {
        var link = LiveLink.Make(["192.168.1.5"], 8780, "k", "desk");
        var (_, _, tooNew) = LiveLink.TryParse(link.Replace("v=1", "v=2"));
        Assert.True(tooNew);
        var (t, why, broken) = LiveLink.TryParse(link.Replace("&k=k", ""));
        Assert.Null(t);
        Assert.False(broken);
        Assert.Contains("k", why);
        Assert.True(LiveLink.IsPrivate(System.Net.IPAddress.Parse("192.168.1.5")));
        Assert.False(LiveLink.IsPrivate(System.Net.IPAddress.Parse("8.8.8.8")));
    }
}
