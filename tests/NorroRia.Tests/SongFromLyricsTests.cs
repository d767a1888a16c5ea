// A song made from known English lyrics, as a user brings it in from Home on the English UI: the
// import is locked on the free tier and, on the tier the test sets by its own call, the recogniser
// (the speech bridge stand-in on Debian's pocketsphinx) times the scene's lines where they are
// spoken; the same song brought in by the program's own bring-song check runs to its end. The song is
// spoken line by line with espeak-ng, with known pauses between the lines. Lyrics with no section
// heading have no sung line on either side that the song job joins (the timed lines and the lyric
// sections), so the song is refused for it.
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Maui.Controls;
using NorroRia.Audio;
using NorroRia.Billing;
using NorroRia.Motion;
using NorroRia.Pages;
using Xunit;

namespace NorroRia.Tests;

[Collection(nameof(TierTests))]
public class SongFromLyricsTests
{
    static readonly string[] Lines = ["Hello my friend", "Come back to me", "I love you baby", "See you tomorrow"];

    /// <summary>The lines spoken one after another (1 s before the first, 1.5 s between), as a 16-bit mono WAV; each line's span in seconds.</summary>
    static (double Start, double End)[] SpeakSong(string path)
    {
        const int rate = 22050;
        var pcm = new MemoryStream();
        void Silence(double s) => pcm.Write(new byte[(int)(s * rate) * 2]);
        var spans = new List<(double, double)>();
        Silence(1);
        foreach (var line in Lines)
        {
            var wav = Path.Combine(Path.GetDirectoryName(path)!, "line.wav");
            using (var p = Process.Start("espeak-ng", ["-v", "en-us+klatt2", "-s", "150", "-w", wav, line]))
                Assert.True(p.WaitForExit(30_000));
            var bytes = File.ReadAllBytes(wav);
            var (off, len, _, _, _) = NorroRia.Audio.LyricLines.WavInfo(bytes);
            var at = pcm.Length / 2.0 / rate;
            pcm.Write(bytes, off, len);
            spans.Add((at, pcm.Length / 2.0 / rate));
            Silence(1.5);
        }
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + (int)pcm.Length); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write((int)pcm.Length); w.Write(pcm.ToArray());
        return spans.ToArray();
    }

    /// <summary>The enabled button of that automation id on the page shown on top, if any.</summary>
    static IButtonController? Shown(string id)
    {
        var page = Application.Current!.Windows[0].Navigation.ModalStack.LastOrDefault() ?? Shell.Current.CurrentPage;
        return page.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.AutomationId == id && b.IsEnabled);
    }

    /// <summary>Taps that button once it is shown.</summary>
    static async Task Tap(string id)
    {
        await OnHost.Until(() => Shown(id) != null);
        Shown(id)!.SendClicked();
    }

    [Fact]
    public void LyricsWithoutAHeadingLeaveNoSungLineToTime()
    {
        var dir = Directory.CreateTempSubdirectory("unheaded").FullName;
        var song = Path.Combine(dir, "song.wav");
        SpeakSong(song);
        var lyrics = Path.Combine(dir, "lyrics.txt");
        File.WriteAllText(lyrics, string.Join("\n", Lines));
        // As the song job joins them: the lines timed on the recording, then the lyric sections.
        var timed = SpeechLines.RunApple(song, lyrics, Path.Combine(dir, ".cut"));
        Assert.Null(timed.Stopped);
        var (pcm, rate, _, _) = AudioEnvelope.ReadWav(new MemoryStream(File.ReadAllBytes(song)));
        var refused = Assert.Throws<InvalidDataException>(() => LyricSections.FromSong(LyricSections.Parse(File.ReadAllText(lyrics)),
            timed.Lines.Select(l => l.Start).ToList(), timed.Lines.Select(l => l.End).ToList(), SongReader.Read(pcm, rate, 0.3)));
        Assert.Equal("歌う行の無い段落がある", refused.Message);
    }

    [Fact]
    public void ASpokenSongBroughtInFromHomeGetsItsLinesTimedWhereTheyAreSung()
    {
        var dir = Directory.CreateTempSubdirectory("sung").FullName;
        var song = Path.Combine(dir, "song.wav");
        var spans = SpeakSong(song);
        var lyrics = Path.Combine(dir, "lyrics.txt");
        File.WriteAllText(lyrics, $"【Aメロ】\n{Lines[0]}\n{Lines[1]}\n【サビ】\n{Lines[2]}\n{Lines[3]}\n");
        var locked = false;
        var scene = "";
        var lines = OnHost.RunProgram(null, "[SongFromLyricsTests] made", async () =>
        {
            var shown = TierLock.ShownCount;
            await Tap("home_import");
            await Tap("import_song");
            await OnHost.Until(() => TierLock.ShownCount > shown && TierLock.LastShown == Feature.BringSong);
            await Tap("tier_lock_close");
            locked = true;
            FeatureTiers.DefaultOverride = new Plan(Tier.Creator, 4, 0);
            FeatureTiers.Refresh();
            await Tap("home_import");
            await Tap("import_song");
            await Tap("bring_pick_make");
            var scenes = Path.GetDirectoryName(Path.GetDirectoryName(DemoPage.ScenePathForCheck("x")))!;
            await OnHost.Until(() => Directory.Exists(scenes) && Directory.GetDirectories(scenes, "bring_*").FirstOrDefault(d => File.Exists(Path.Combine(d, "song.lyrics.json"))) is { } made
                && DemoPage.Instance?.SceneReadyForCheck(scene = Path.GetFileName(made)) == true);
        }, ("EVSALIA_UI_LANG", "en"), ("ATOI_PICK_FILES", song + Path.PathSeparator + lyrics));
        Assert.True(locked, string.Join("\n", lines.TakeLast(40)));
        Assert.Contains(lines, l => l.StartsWith("[Import] 錠 BringSong"));
        Assert.True(lines.Any(l => l.StartsWith($"[BringSongUI] 場面「{scene}」を作った")), string.Join("\n", lines.TakeLast(40)));

        // The scene's lines start where their words start and end where they end (times from the cut's start).
        var made = JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(DemoPage.ScenePathForCheck(scene))!, "song.lyrics.json")))!;
        var cut = made["cut_from_s"]!.GetValue<double>();
        var timed = made["lines"]!.AsArray();
        Assert.Equal(Lines, timed.Select(l => l!["text"]!.GetValue<string>()));
        for (var i = 0; i < Lines.Length; i++)
        {
            var (start, end) = (timed[i]!["start"]!.GetValue<double>() + cut, timed[i]!["end"]!.GetValue<double>() + cut);
            Assert.InRange(start, spans[i].Start - 0.2, spans[i].Start + 0.4);
            Assert.InRange(end, spans[i].End - 0.6, spans[i].End + 0.3);
        }
    }

    [Fact]
    public void TheBringSongCheckBuildsTheSpokenSongsSceneToItsEnd()
    {
        var dir = Directory.CreateTempSubdirectory("sung").FullName;
        var song = Path.Combine(dir, "song.wav");
        SpeakSong(song);
        var lyrics = Path.Combine(dir, "lyrics.txt");
        File.WriteAllText(lyrics, $"【Aメロ】\n{Lines[0]}\n{Lines[1]}\n【サビ】\n{Lines[2]}\n{Lines[3]}\n");
        using var run = new AppRun(("EVSALIA_AUTORUN", "demo-bring-song"), ("ATOI_AUTORUN", "demo-bring-song"), ("ATOI_SONG", song), ("ATOI_LYRICS", lyrics));
        run.WaitFor("[BringSong] ===== 終わり", 180);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[BringSong] OK 場面 bring_song_check"));
    }
}
