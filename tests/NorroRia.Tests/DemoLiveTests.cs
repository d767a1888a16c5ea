// The Create screen's second half as the program runs it: the remote board (LiveBoardPage and its
// client) against a desk on 127.0.0.1, the live avatar driven by a phone sender on 127.0.0.1, the
// stream to an RTMP server the test runs, and the page's self-checks of the preparation guide, the
// free-tier export settings and the standing-spot limits.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using NorroRia.LiveNet;
using NorroRia.LiveStream;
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

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public async Task APhoneSendersFramesDriveTheLiveAvatar()
    {
        int port = FreePort();
        using var run = new AppRun(("EVSALIA_AUTORUN", "demo-live-recv"), ("ATOI_AUTORUN", "demo-live-recv"),
            ("EVSALIA_SCENE", "demo_narrated"), ("ATOI_LIVE_RECV_KEY", "k3y"), ("ATOI_LIVE_RECV_PORT", port.ToString()),
            ("ATOI_LIVE_SECONDS", "12"), ("EVSALIA_LIVE_PREP", "0"));
        run.WaitFor("[L3] 受け口を開いた", 60);

        var assets = MotionTests.Assets();
        var video = MotionTests.Landmarks(assets.Rig, 60, 120);
        await using (var phone = new LiveSender("127.0.0.1", port, "k3y", "phone",
            """{"schema":"atoi-live-1","width":512,"height":512,"fps":30}""") { CountdownSeconds = 0 })
        {
            phone.Start();
            foreach (var f in video.Frames)
            {
                phone.Offer(new LiveFrame { T = f.T, Image = f.Image, Vis = f.Vis, World = f.World }, new Dictionary<string, double>(), new LiveWire.NetTimes());
                await Task.Delay(30);
            }
        }
        run.WaitFor("[L3] F 板", 60);
        run.Quit();
        // The solved pose reached the avatar once the loop had calibrated.
        Assert.Contains(run.Lines, l => l.StartsWith("[L3] 校正が終わった：当てに入る"));
        var got = run.Lines.First(l => l.StartsWith("[LiveL3] A 受けた"));
        var n = System.Text.RegularExpressions.Regex.Match(got, @"受けた (\d+)・当てた (\d+)");
        Assert.True(int.Parse(n.Groups[1].Value) > 0 && int.Parse(n.Groups[2].Value) > 0, got);
    }

    /// <summary>A small RTMP ingest on 127.0.0.1: answers connect, createStream and publish, and counts the media messages (8 audio, 9 video).</summary>
    static Task RtmpServer(TcpListener listener, Dictionary<int, int> media) => Task.Run(async () =>
    {
        using var c = await listener.AcceptTcpClientAsync();
        var s = c.GetStream();
        async Task Read(byte[] b) { int o = 0; while (o < b.Length) { int n = await s.ReadAsync(b.AsMemory(o)); if (n <= 0) throw new EndOfStreamException(); o += n; } }
        async Task Reply(uint streamId, byte[] body)
        {
            var h = new byte[12];
            h[0] = 3; h[4] = (byte)(body.Length >> 16); h[5] = (byte)(body.Length >> 8); h[6] = (byte)body.Length; h[7] = 20;
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(8), streamId);
            await s.WriteAsync(h.Concat(body).ToArray());
        }
        var c0c1 = new byte[1537];
        await Read(c0c1);
        await s.WriteAsync(new byte[] { 3 }.Concat(new byte[1536]).Concat(c0c1[1..]).ToArray());
        await Read(new byte[1536]);
        int chunkSize = 128;
        var open = new Dictionary<int, (byte Type, int Len, MemoryStream Body)>();
        var one = new byte[1];
        try
        {
            while (true)
            {
                await Read(one);
                int cs = one[0] & 0x3F;
                if (one[0] >> 6 == 0)
                {
                    var mh = new byte[11];
                    await Read(mh);
                    open[cs] = (mh[6], (mh[3] << 16) | (mh[4] << 8) | mh[5], new MemoryStream());
                }
                var m = open[cs];
                var part = new byte[Math.Min(chunkSize, m.Len - (int)m.Body.Length)];
                await Read(part);
                m.Body.Write(part);
                if (m.Body.Length < m.Len) continue;
                var body = m.Body.ToArray();
                open.Remove(cs);
                if (m.Type == 1) chunkSize = (int)BinaryPrimitives.ReadUInt32BigEndian(body);
                else if (m.Type == 20)
                {
                    var v = Amf0Reader.ReadAll(body);
                    if (v[0] as string == "connect")
                        await Reply(0, new Amf0Writer().String("_result").Number((double)v[1]!).Null().Object(("code", "NetConnection.Connect.Success")).ToArray());
                    else if (v[0] as string == "createStream")
                        await Reply(0, new Amf0Writer().String("_result").Number((double)v[1]!).Null().Number(1).ToArray());
                    else if (v[0] as string == "publish")
                        await Reply(1, new Amf0Writer().String("onStatus").Number(0).Null().Object(("level", "status"), ("code", "NetStream.Publish.Start")).ToArray());
                }
                else lock (media) media[m.Type] = media.GetValueOrDefault(m.Type) + 1;
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException) { }
    });

    [Fact]
    public async Task TheLiveAvatarStreamsToAnRtmpServerAndStopsOnTheHold()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var media = new Dictionary<int, int>();
        var server = RtmpServer(listener, media);
        using var run = new AppRun(("EVSALIA_AUTORUN", "demo-live-stream"), ("ATOI_AUTORUN", "demo-live-stream"),
            ("EVSALIA_SCENE", "demo_narrated"), ("ATOI_STREAM_URL", $"rtmp://127.0.0.1:{port}/live2/k3y"), ("ATOI_STREAM_SECONDS", "4"));
        run.WaitFor("[Stream] ===== F-4 配信 終了", 80);
        run.Quit();
        await server.WaitAsync(TimeSpan.FromSeconds(10));
        listener.Stop();

        Assert.Contains(run.Lines, l => l.StartsWith("[LiveStream] 配信は終わった"));
        lock (media) Assert.True(media.GetValueOrDefault(9) > 0 && media.GetValueOrDefault(8) > 0, string.Join(",", media));
    }

    [Fact]
    public void TheNarrationPanelSplitsAGivenTakeIntoItsScriptLines()
    {
        // The bundled scene demo_record stands in the data folder as the page keeps its scenes.
        var data = Directory.CreateTempSubdirectory("rec").FullName;
        var dir = Directory.CreateDirectory(Path.Combine(data, "NorroRia", "scenes", "demo_record")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "scenes", "demo_record.scene.json"), Path.Combine(dir, "scene.json"));
        using var run = new AppRun(("EVSALIA_AUTORUN", "demo-record"), ("ATOI_AUTORUN", "demo-record"), ("XDG_DATA_HOME", data),
            ("EVSALIA_RECORD_WAV", Path.Combine(AppContext.BaseDirectory, "scenes", "demo_narrated.narration.wav")));
        run.WaitFor("[Record] ===== 録音の確認 終わり", 80);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[Record] 録音アプリを開いた（scene_id=demo_record・narration.wav・2 文）"));
        Assert.Contains(run.Lines, l => l.StartsWith("[Record]   caption narration/s2"));
        Assert.True(File.Exists(Path.Combine(dir, "narration.wav")));
    }

    /// <summary>The page's own self-checks of a job, each from the start on its ATOI_AUTORUN switch.</summary>
    [Theory]
    // The live preparation guide: every banner fits its band (the live stage scene behind it).
    [InlineData("demo-live-prep-text", "[PrepText] まとめ：", "NG 0")]
    // The export settings held to the free tier: 720p and the watermark, whatever was chosen.
    [InlineData("demo-export-ui", "[ExportUI] 確認画面：", "Fast 720p・Length: all (2.5 s)・Audio: on・Watermark: on")]
    // The standing-spot limits: the actor's spot of the narrated scene can be stood on.
    [InlineData("demo-set", "[Place] h165_muscular：立ち位置", "判定 立てる")]
    // Slide playback: the slide shown while playing is the one its time gives.
    [InlineData("demo-slides", "[Slides] 再生の道：", "OK")]
    public void ASelfCheckOfTheCreatePageRunsItsJob(string mode, string line, string expected)
    {
        using var run = new AppRun(("EVSALIA_AUTORUN", mode), ("ATOI_AUTORUN", mode));
        var got = run.WaitFor(line, 80);
        run.Quit();
        Assert.Contains(expected, got);
    }
}
