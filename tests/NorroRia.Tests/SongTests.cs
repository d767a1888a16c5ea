/*
 * Songs and sound: a song file decoded to 16-bit WAV (WAV as it is, MP3 and M4A through the host's
 * decoding, which runs Debian's ffmpeg) and an unknown kind refused; a made-up song read for its
 * beat, split into lyric sections, given a mood and built into a song scene from the bundled
 * bring_song template; a scene's scripted lines spoken by VoicevoxSpeech on the VOICEVOX core
 * stand-in (48 kHz WAV, mouth shapes, line times; a withheld voice swapped); a live voice shifted in pitch after its fixed delay; a scene's audio mixed
 * down to one 48 kHz track.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using NorroRia.Audio;
using NorroRia.Media;
using NorroRia.Motion;
using Xunit;

namespace NorroRia.Tests;

[Collection(nameof(MediaTests))]
public class SongTests
{
    /// <summary>A 16-bit stereo WAV of the samples (−1 to 1) on both sides.</summary>
    static byte[] Wav(float[] x, int rate) => SongFile.Wav16([x, x], rate, out _);

    /// <summary>A click on every beat at 120 bpm (a low thump, louder on the bar's first beat) under a soft tone.</summary>
    static float[] Beats(int rate, double seconds)
    {
        var x = new float[(int)(rate * seconds)];
        for (int i = 0; i < x.Length; i++)
        {
            double t = (double)i / rate, inBeat = t % 0.5;
            int beat = (int)(t / 0.5);
            double amp = (beat % 4 == 0 ? 0.8 : 0.5) * Math.Exp(-inBeat * 30);
            x[i] = (float)(amp * Math.Sin(2 * Math.PI * 80 * inBeat) + 0.05 * Math.Sin(2 * Math.PI * 440 * t));
        }
        return x;
    }

    [Fact]
    public void Song_files_decode_to_wav_with_their_info_and_other_kinds_are_refused()
    {
        var dir = Directory.CreateTempSubdirectory("song").FullName;
        var wav = Path.Combine(dir, "s.wav");
        File.WriteAllBytes(wav, Wav(Beats(44100, 2), 44100));

        var same = SongFile.ToWav16(wav, out var info);
        Assert.Equal(File.ReadAllBytes(wav), same);
        Assert.Equal(new SongFile.Info("wav", 44100, 2, 88200, 0), info);

        foreach (var ext in new[] { "mp3", "m4a" })
        {
            var path = Path.Combine(dir, "s." + ext);
            using (var ff = Process.Start(new ProcessStartInfo("ffmpeg", ["-loglevel", "error", "-y", "-i", wav, path]))!) ff.WaitForExit();
            var decoded = SongFile.ToWav16(path, out info);
            Assert.Equal(ext, info.Kind);
            Assert.Equal((44100, 2), (info.SampleRate, info.Channels));
            // The decoders' lead-in and padding aside, the length stays about two seconds.
            Assert.InRange(info.Frames, 86000, 92000);
            Assert.Equal(44100, LyricLines.WavInfo(decoded).Rate);
        }

        File.WriteAllBytes(Path.Combine(dir, "s.ogg"), [1, 2, 3]);
        Assert.Equal("unsupported_format", Assert.Throws<SongFile.StoppedException>(() => SongFile.ToWav16(Path.Combine(dir, "s.ogg"), out _)).Reason);
        File.WriteAllBytes(Path.Combine(dir, "bad.wav"), [1, 2, 3]);
        Assert.Equal("unsupported_format", Assert.Throws<SongFile.StoppedException>(() => SongFile.ToWav16(Path.Combine(dir, "bad.wav"), out _)).Reason);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void A_song_is_read_split_into_sections_given_a_mood_and_built_into_a_scene()
    {
        const int rate = 44100;
        var x = Beats(rate, 40);
        var mix = Wav(x, rate);
        var (pcm, pcmRate, _, _) = AudioEnvelope.ReadWav(new MemoryStream(mix));
        var song = SongReader.Read(pcm, pcmRate, 0.3);
        Assert.InRange(song.Tempo, 118, 122);
        Assert.True(song.Bars >= 16, "bars " + song.Bars);

        // Two verses apart and a chorus, the lines timed on the beat grid.
        var lyrics = LyricSections.Parse("【Aメロ】\nひとつめ\nふたつめ\n【サビ】\nみんなで\nうたう\n");
        double b = 60.0 / song.Tempo, f = song.FirstBeatSeconds;
        var starts = new[] { f + 0 * b, f + 4 * b, f + 24 * b, f + 28 * b };
        var ends = starts.Select(s => s + 3 * b).ToList();
        var secs = LyricSections.FromSong(lyrics, starts, ends, song, 2);
        Assert.Equal(["a1", "a2", "all", "all"], secs.Lines.Select(l => l.Actor));
        // The gap of four bars and more between the verse and the chorus is an interlude.
        Assert.Equal(["verse", "interlude", "chorus"], secs.Sections.Select(s => s.Kind).Take(3));
        Assert.Equal(1, secs.Sections[0].Bar);

        var mood = SongMood.Read(song, secs.Lines.Select(l => (l.Text, l.Start, l.End)).ToList());
        Assert.Contains(mood.Mood, new[] { SongMood.Calm, SongMood.Mid, SongMood.Intense });
        Assert.Equal(SongMood.MoodOf(mood.Score), mood.Mood);

        var template = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "templates", "bring_song.json"));
        var scene = SongScene.Build(template, LyricSections.SongJson(secs, "song.lyrics.json"), LyricSections.LyricsJson(secs, "test", null),
            mix, mix, 1, 8, "test song", mood.Mood, SongMood.Describe(mood));
        Assert.Equal(mood.Mood, scene.ChoreoMood);
        Assert.Equal(8 * 4 * 60.0 / Math.Round(song.Tempo, 3), scene.MixSeconds, 2);
        var dir = Directory.CreateTempSubdirectory("songscene").FullName;
        SongScene.WriteTo(scene, dir);
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "scene.json")), null, new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip })!;
        Assert.NotNull(json["audio"]);
        Assert.Equal(rate, LyricLines.WavInfo(File.ReadAllBytes(Path.Combine(dir, "song.mix.wav"))).Rate);
        Assert.Equal(scene.Lines, JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "song.lyrics.json")))!["lines"]!.AsArray().Count);
        Assert.InRange(scene.Lines, 3, 4);
        Directory.Delete(dir, true);

        // More singers marked in the lyrics than are cast is refused.
        Assert.Throws<InvalidDataException>(() => LyricSections.FromSong(LyricSections.Parse("【Aメロ】\n〈③〉さん\n"), [1.0], [2.0], song, 2));
    }

    /// <summary>The period of a signal, from the first two upward crossings of zero.</summary>
    static double Period(short[] x, int from)
    {
        var ups = new List<double>();
        for (int i = from; i < x.Length - 1 && ups.Count < 12; i++)
            if (x[i] <= 0 && x[i + 1] > 0) ups.Add(i + (double)-x[i] / (x[i + 1] - x[i]));
        return (ups[^1] - ups[0]) / (ups.Count - 1);
    }

    [Fact]
    public void A_voice_shifted_up_an_octave_halves_its_period_after_the_fixed_delay()
    {
        int n = VoiceShifter.Block * 40;
        var tone = new short[n];
        for (int i = 0; i < n; i++) tone[i] = (short)(8000 * Math.Sin(2 * Math.PI * 150 * i / VoiceShifter.SampleRate));

        var neutral = new VoiceShifter(0, 1);
        var dry = (short[])tone.Clone();
        for (int o = 0; o < n; o += VoiceShifter.Block) neutral.Process(dry.AsSpan(o, VoiceShifter.Block), 1);
        Assert.True(neutral.Bypass);
        Assert.Equal(tone, dry);
        Assert.False(neutral.SetVoice(12, 1));

        var up = new VoiceShifter(12, 1);
        Assert.Equal(VoiceShifter.FixedLatency, up.LatencySamples);
        var shifted = (short[])tone.Clone();
        for (int o = 0; o < n; o += VoiceShifter.Block) up.Process(shifted.AsSpan(o, VoiceShifter.Block), 1);
        Assert.True(up.VoicedFrames > 0);
        Assert.Equal(Period(tone, 0) / 2, Period(shifted, n / 2), 0);
        // Out of range settings are held to their limits.
        Assert.Equal((12d, 1.25), (new VoiceShifter(30, 3).Semitones, new VoiceShifter(30, 3).Formant));
    }

    [Fact]
    public void A_scene_mix_adds_its_sources_at_their_times_and_notes_what_it_could_not_use()
    {
        var dir = Directory.CreateTempSubdirectory("mix").FullName;
        // A 24 kHz file at 1 s, made 48 kHz on the way in, and a second of 48 kHz samples at 0 s.
        var file = Path.Combine(dir, "v.wav");
        File.WriteAllBytes(file, SongFile.Wav16([Enumerable.Repeat(0.5f, 24000).ToArray()], 24000, out _));
        var r = AudioMixdown.Mix([
            new AudioMixdown.Source(file, 1.0),
            new AudioMixdown.Source("", 0, Enumerable.Repeat(0.5f, 48000).ToArray(), Gain: 2f),
            new AudioMixdown.Source(Path.Combine(dir, "gone.wav"), 0),
        ], 3);
        Assert.Equal(3 * 48000, r.Pcm.Length);
        Assert.Equal(2, r.SourceCount);
        // Two sources: the sum is lowered to 0.9; the doubled second is 0.9 and not clipped.
        Assert.Equal((short)Math.Round(0.9 * 32767), r.Pcm[100]);
        Assert.Equal((short)Math.Round(0.45 * 32767), r.Pcm[48000 + 100]);
        Assert.Equal(0, r.Pcm[^100]);
        Assert.Equal(0, r.ClippedSamples);
        Assert.Contains("gone.wav が無い", r.Note);
        Assert.Contains("24000Hz → 48kHz", r.Note);

        var loud = AudioMixdown.Mix([new AudioMixdown.Source("", 0, [0.5f, 1.5f, -2f])], 1);
        Assert.Equal(2, loud.ClippedSamples);
        Assert.Equal(2, loud.PeakBeforeClip, 3);
        Assert.Equal([16384, 32767, -32767], loud.Pcm[..3].Select(v => (int)v));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void A_scenes_script_is_spoken_into_a_wav_with_mouth_shapes_and_line_times()
    {
        VoicevoxCore.EnsureDefaultData();
        Assert.True(VoicevoxSpeech.IsPrepared);
        var core = VoicevoxCore.Default!;
        const string scene = """
            { "actors": [ { "id": "a1", "voice": { "engine": "voicevox", "speaker": "琴詠ニア" } } ],
              "audio": [ { "id": "talk", "speech": true, "script": [
                { "id": "s1", "actor": "a1", "text": "こんにちは、みなさん" },
                { "id": "s2", "actor": "a1", "text": "ぱぴぷぺぽ？", "pause_s": 0.5 } ] } ] }
            """;
        var dir = Directory.CreateTempSubdirectory("speech").FullName;
        var said = new List<string>();
        var written = Assert.Single(VoicevoxSpeech.SynthScene(core, scene, dir, said.Add));
        Assert.Equal(("talk", 2), (written.AudioId, written.Lines));
        // The withheld voice is spoken with the one that stands in for it.
        Assert.Contains(said, l => l.Contains("栗田まろん"));
        var wav = File.ReadAllBytes(Path.Combine(dir, written.Wav));
        var info = LyricLines.WavInfo(wav);
        Assert.Equal((48000, 1), (info.Rate, info.Channels));
        Assert.Equal(written.DurationSeconds, info.DataLen / 2 / 48000.0, 2);
        var meta = JsonNode.Parse(File.ReadAllText(written.MetaPath))!;
        var lines = meta["lines"]!.AsArray();
        Assert.Equal(0.2, (double)lines[0]!["at"]!, 2);
        Assert.Equal((double)lines[0]!["end"]! + 0.5, (double)lines[1]!["at"]!, 2);
        var visemes = Directory.GetFiles(dir, "*.visemes.json");
        Assert.Contains("\"MBP\"", File.ReadAllText(Assert.Single(visemes)));

        // Lines with a set time, or actors without a voice, are refused before anything is spoken.
        Assert.Throws<InvalidOperationException>(() => VoicevoxSpeech.SynthScene(core, scene.Replace("\"id\": \"s1\",", "\"id\": \"s1\", \"at\": 1,"), dir));
        Assert.Throws<InvalidOperationException>(() => VoicevoxSpeech.SynthScene(core, scene.Replace("\"actor\": \"a1\", \"text\": \"ぱ", "\"actor\": \"a9\", \"text\": \"ぱ"), dir));
        Assert.Throws<InvalidOperationException>(() => core.Prepare("いない人", "ノーマル"));
        Directory.Delete(dir, true);
    }
}
