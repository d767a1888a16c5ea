/*
 * Sound and streaming: RtmpPublisher publishes to a small RTMP server the test runs on 127.0.0.1
 * (handshake, connect, createStream, publish, then the audio and video messages arrive), and a
 * StreamSession publishes the registered encoder's pictures and a WAV played as the microphone to it;
 * LyricSections splits lyrics into sections with their singers' marks; LineTiming shifts a song
 * line and refuses a shift that crosses its neighbour, and lyrics take the shift of a line whose
 * id the scene uses twice; the presenter keys send the arrows, space
 * and return to next or previous ahead of the system, and a command outside a presentation is
 * dropped.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using NorroRia.Audio;
using NorroRia.LiveStream;
using Xunit;

namespace NorroRia.Tests;

// The classes that encode through ffmpeg run alone, after the parallel ones, so their load slows no timed test.
[CollectionDefinition(nameof(MediaTests), DisableParallelization = true)]
public class MediaTestsCollection;

/// <summary>
/// nameof(MediaTests) must match the name given in the CollectionDefinition above; only then does
/// its DisableParallelization apply to this class.
/// </summary>
[Collection(nameof(MediaTests))]
public class MediaTests
{
    /// <summary>
    /// An RTMP server for one publisher: answers connect, createStream and publish, and keeps the
    /// commands and the audio, video and data messages until <paramref name="done"/> says so.
    /// </summary>
    internal static Task RtmpServer(TcpListener listener, List<string> commands, List<(byte Type, byte[] Body)> got, Func<List<(byte Type, byte[] Body)>, bool> done) =>
        Task.Run(async () =>
        {
            // Accepts one client only; the using closes that connection when the task returns,
            // either after done accepts the list or when a read throws.
            using var c = await listener.AcceptTcpClientAsync();
            var s = c.GetStream();
            // Loops because ReadAsync may return fewer bytes than asked for. A zero-byte read
            // means the publisher closed, and the EndOfStreamException then faults the server
            // task.
            async Task Read(byte[] b) { int o = 0; while (o < b.Length) { int n = await s.ReadAsync(b.AsMemory(o)); if (n <= 0) throw new EndOfStreamException(); o += n; } }
            async Task Reply(uint streamId, byte[] body)
            {
                // Each reply is one type-0 chunk on chunk stream 3, never split. Its header
                // carries timestamp 0, a 24-bit big-endian length, message type 20 (AMF0 command)
                // and a little-endian message stream id.
                var h = new byte[12];
                h[0] = 3;
                h[4] = (byte)(body.Length >> 16); h[5] = (byte)(body.Length >> 8); h[6] = (byte)body.Length;
                h[7] = 20;
                BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(8), streamId);
                await s.WriteAsync(h.Concat(body).ToArray());
            }
            // C0 and C1 are read together. The reply is S0 version 3, a zeroed S1, and S2 echoing
            // C1; C2 is then read and not checked.
            var c0c1 = new byte[1537];
            await Read(c0c1);
            await s.WriteAsync(new byte[] { 3 }.Concat(new byte[1536]).Concat(c0c1[1..]).ToArray());
            await Read(new byte[1536]);
            // RTMP's default chunk payload size, which holds until a Set Chunk Size message (type
            // 1) arrives.
            int chunkSize = 128;
            // Messages still being assembled, keyed by chunk stream id.
            var open = new Dictionary<int, (byte Type, uint Sid, int Len, MemoryStream Body)>();
            var one = new byte[1];
            while (true)
            {
                await Read(one);
                // Only the one-byte basic header is parsed. Any format other than 0 is read as a
                // continuation of the message open on that chunk stream, with no header bytes.
                int fmt = one[0] >> 6, cs = one[0] & 0x3F;
                if (fmt == 0)
                {
                    var mh = new byte[11];
                    await Read(mh);
                    // The 11 bytes are a 3-byte timestamp (ignored), a 3-byte big-endian length,
                    // the type byte and a 4-byte little-endian stream id. For example, length
                    // bytes 00 23 28 give 9000.
                    open[cs] = (mh[6], BinaryPrimitives.ReadUInt32LittleEndian(mh.AsSpan(7)), (mh[3] << 16) | (mh[4] << 8) | mh[5], new MemoryStream());
                }
                var m = open[cs];
                // At most one chunk is read per pass. At chunk size 128, a 9000-byte body takes 70
                // full chunks and a last chunk of 40 bytes.
                var part = new byte[Math.Min(chunkSize, m.Len - (int)m.Body.Length)];
                await Read(part);
                m.Body.Write(part);
                if (m.Body.Length < m.Len) continue;
                var body = m.Body.ToArray();
                open.Remove(cs);
                // The 4-byte big-endian size applies to every later chunk.
                if (m.Type == 1) chunkSize = (int)BinaryPrimitives.ReadUInt32BigEndian(body);
                else if (m.Type == 20)
                {
                    // v[0] is the command name and v[1] the transaction id that each _result
                    // echoes.
                    var v = Amf0Reader.ReadAll(body);
                    var name = v[0] as string;
                    lock (commands) commands.Add(name!);
                    // createStream is answered with stream id 1, and the publish status goes out
                    // on that stream. releaseStream, FCPublish and any other command are recorded
                    // but get no reply.
                    if (name == "connect")
                        await Reply(0, new Amf0Writer().String("_result").Number((double)v[1]!).Null().Object(("code", "NetConnection.Connect.Success")).ToArray());
                    else if (name == "createStream")
                        await Reply(0, new Amf0Writer().String("_result").Number((double)v[1]!).Null().Number(1).ToArray());
                    else if (name == "publish")
                        await Reply(1, new Amf0Writer().String("onStatus").Number(0).Null().Object(("level", "status"), ("code", "NetStream.Publish.Start")).ToArray());
                }
                else
                {
                    // Audio, video and data messages are kept in arrival order. The test reads the
                    // same list under this lock, and the task ends as soon as done returns true.
                    lock (got) { got.Add((m.Type, body)); if (done(got)) return; }
                }
            }
        });

    [Fact]
    public async Task Rtmp_publish_reaches_the_server_with_its_audio_and_video()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var got = new List<(byte Type, byte[] Body)>();
        var commands = new List<string>();
        // Stopping at the first video message leaves the audio first and the video second in got.
        var server = RtmpServer(listener, commands, got, g => g[^1].Type == 9);

        await using (var pub = new RtmpPublisher())
        {
            await pub.ConnectAsync($"rtmp://127.0.0.1:{port}/live2", "key-123", false, CancellationToken.None);
            pub.Send(8, 0, [0xAF, 0x01, 1, 2, 3]);
            // 9000 bytes exceed one chunk, so the length assertion checks the server's reassembly.
            pub.Send(9, 40, Enumerable.Repeat((byte)7, 9000).ToArray());
            // Throws if the server has not finished within 20 s, and rethrows any fault of the
            // server task.
            await server.WaitAsync(TimeSpan.FromSeconds(20));
        }
        listener.Stop();

        // releaseStream and FCPublish appear in this order even though the server never answers
        // them.
        Assert.Equal(["connect", "releaseStream", "FCPublish", "createStream", "publish"], commands);
        Assert.Equal(8, got[0].Type);
        Assert.Equal(new byte[] { 0xAF, 0x01, 1, 2, 3 }, got[0].Body);
        Assert.Equal(9, got[1].Type);
        Assert.Equal(9000, got[1].Body.Length);
    }

    [Fact]
    public async Task A_stream_session_publishes_encoded_pictures_and_the_file_mic_to_the_server()
    {
        VideoTests.Start();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var got = new List<(byte Type, byte[] Body)>();
        var commands = new List<string>();
        // Done once coded pictures and coded sound (not only their headers) have arrived.
        var server = RtmpServer(listener, commands, got, g => g.Count(m => m.Type == 9 && m.Body[1] == 1) >= 3 && g.Any(m => m.Type == 8 && m.Body[1] == 1));
        // One second of stereo silence: two channel arrays of 48000 zero samples each at 48000 Hz.
        var mic = Path.Combine(Directory.CreateTempSubdirectory("mic").FullName, "mic.wav");
        File.WriteAllBytes(mic, SongFile.Wav16([new float[48000], new float[48000]], 48000, out _));

        var log = new List<string>();
        var config = new StreamConfig
        {
            Url = $"rtmp://127.0.0.1:{port}/live2", Key = "key-123", Width = 320, Height = 180, Fps = 10,
            MicFactory = () => new FileMicSource(mic, true, 960), VoiceSemitones = 4, VoiceFormant = 1.12,
        };
        await using (var session = new StreamSession(config, l => { lock (log) log.Add(l); }))
        {
            // On failure the message carries FailReason and every log line gathered so far.
            Assert.True(await session.StartAsync(), session.FailReason + "\n" + string.Join("\n", log));
            Assert.Equal(StreamSession.State.On, session.Now);
            // The stream key is masked as *** in SafeUrl.
            Assert.Equal($"rtmp://127.0.0.1:{port}/live2/***", session.SafeUrl);
            // As the page does, a picture is left out while every buffer is still with the sender.
            for (int i = 0; i < 200 && !server.IsCompleted; i++)
            {
                if (session.TryRentBuffer(out var buf))
                {
                    // The fill value i*20 wraps at 256 so that successive pictures differ.
                    // Timestamps step by 100, one step per 100 ms delay.
                    Array.Fill(buf, (byte)(i * 20));
                    session.SubmitVideo(buf, [i * 100L]);
                }
                await Task.Delay(100);
            }
            await server.WaitAsync(TimeSpan.FromSeconds(20));
            await session.StopAsync();
            Assert.False(session.Running);
        }
        listener.Stop();

        // Take(5) is used because further commands may follow the publish.
        Assert.Equal(["connect", "releaseStream", "FCPublish", "createStream", "publish"], commands.Take(5));
        // The first non-command message is type 18 data; onMetaData is its second AMF0 value.
        Assert.Equal(18, got[0].Type);
        Assert.Equal("onMetaData", Amf0Reader.ReadAll(got[0].Body)[1]);
        // The picture's and the sound's decoder headers come first, then the coded key picture.
        Assert.Contains(got, m => m.Type == 9 && m.Body[0] == 0x17 && m.Body[1] == 0);
        Assert.Contains(got, m => m.Type == 8 && m.Body[1] == 0);
        // The first coded picture must be a key frame, marked by 0x17.
        Assert.Equal(0x17, got.First(m => m.Type == 9 && m.Body[1] == 1).Body[0]);
        Assert.Contains(log, l => l.Contains("file:mic.wav"));
    }

    [Fact]
    public void Lyrics_split_into_sections_and_marks_carry_to_later_lines()
    {
        var p = LyricSections.Parse("まえがき\n【Aメロ】\n〈①〉ひとつめ\nふたつめ\n【サビ 全員】\nみんなで\n〈②〉ひとりで\n");
        Assert.Equal(["verse", "chorus"], p.Sections.Select(s => s.Kind));
        // The line before the first 【】 heading is not counted, which leaves four lines.
        Assert.Equal(4, p.Lines.Count);
        // ふたつめ has no mark of its own and carries ① from the line before it as a1.
        Assert.Equal(["a1"], p.Lines[1].Actors);
        // みんなで takes all from its heading's 全員 rather than the earlier ①.
        Assert.Equal(["all"], p.Lines[2].Actors);
        Assert.Equal(["a2"], p.Lines[3].Actors);
        // Parse throws for a 【間奏】 heading followed by a line.
        Assert.Throws<FormatException>(() => LyricSections.Parse("【間奏】\nらら"));
    }

    [Fact]
    public void A_lyric_line_shifts_and_a_shift_past_its_neighbour_is_refused()
    {
        // The scene includes a // comment, so Shift and Read must accept commented JSON.
        const string scene = "{ \"song\": { \"audio\": \"v\" }, // draft\n \"audio\": [ { \"id\": \"v\", \"at\": 2,"
            + " \"script\": [ { \"id\": \"l1\", \"at\": 1.0, \"text\": \"a\" }, { \"id\": \"l2\", \"at\": 3.0, \"shift_s\": 0.25, \"text\": \"b\" } ] } ] }";
        var moved = LineTiming.Shift(scene, "l1", 0.5, 60);
        Assert.True(moved.Ok);
        var lines = LineTiming.Read(moved.Json!);
        // 3.5 is the audio's at 2, plus the line's at 1.0, plus the new shift 0.5.
        Assert.Equal(3.5, lines[0].Shifted, 6);
        // 5.25 is 2 + 3.0 + l2's unchanged shift 0.25.
        Assert.Equal(5.25, lines[1].Shifted, 6);
        Assert.Equal("order", LineTiming.Shift(scene, "l1", 2.2, 60).Refusal);
        // With a null id and a shift of -3.5, l1's at of 3.0 would land at -0.5.
        Assert.Equal("before_start", LineTiming.Shift(scene, null, -3.5, 60).Refusal);
    }

    [Fact]
    public void Lyrics_take_the_shift_of_a_line_whose_id_the_scene_uses_twice()
    {
        // Both entries share id l1 and carry the same shift_s of 0.5.
        const string scene = "{ \"song\": { \"audio\": \"v\" }, \"audio\": [ { \"id\": \"v\", \"script\": ["
            + " { \"id\": \"l1\", \"at\": 1.0, \"shift_s\": 0.5 }, { \"id\": \"l1\", \"at\": 3.0, \"shift_s\": 0.5 } ] } ] }";
        var synced = LineTiming.SyncLyrics("{ \"lines\": [ { \"id\": \"l1\", \"text\": \"a\" } ] }", scene);
        Assert.Contains("\"shift_s\": 0.5", synced);
    }

    [Fact]
    public void Presenter_keys_go_next_or_previous_and_are_dropped_outside_a_presentation()
    {
        // Maps each command's input string to its selector name; ToDictionary throws if two
        // commands share an input.
        var byInput = ApplePresenterKeys.Commands.ToDictionary(c => c.Input.ToString(), c => c.Action.Name);
        Assert.Equal("evsaliaPresenterNext:", byInput[UIKit.UIKeyCommand.RightArrow.ToString()]);
        Assert.Equal("evsaliaPresenterNext:", byInput[" "]);
        Assert.Equal("evsaliaPresenterPrevious:", byInput[UIKit.UIKeyCommand.PageUp.ToString()]);
        Assert.Equal("evsaliaPresenterPrevious:", byInput["\b"]);
        Assert.All(ApplePresenterKeys.Commands, c => Assert.True(c.WantsPriorityOverSystemBehavior));

        // With no presentation active, Raise returns false and the command goes nowhere.
        NorroRia.Media.PresenterInput.Active = false;
        Assert.False(NorroRia.Media.PresenterInput.Raise(NorroRia.Media.PresenterInput.Command.Next, "key"));
    }
}
