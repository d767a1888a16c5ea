// Tests of the bundled sample scenes and templates, run from the start on the host and engine
// stand-ins: the narrated sample poses the actor at the times its scene check names, the scenes the
// open-notice check names open with their actors moving, the Male chorus sample opens from Home's
// song card, its four-singer sample's first singer wears sample A1's face, and a scene made from each
// template opens with its trial take.
using System.Text;
using Xunit;

namespace NorroRia.Tests;

public class BundledScenesTests
{
    private static AppRun Run(string mode, params (string, string)[] env) =>
        new([("EVSALIA_AUTORUN", mode), ("ATOI_AUTORUN", mode), .. env]);

    /// <summary>The rotation (3×3 of each bone's skin matrix) of every bone at each 1/60 s frame of a pose file.</summary>
    private static Func<double, string, float[]> ReadPoses(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        Assert.Equal("ATPOSE1\0", Encoding.ASCII.GetString(r.ReadBytes(8)));
        int total = r.ReadInt32(), leadIn = r.ReadInt32(), bones = r.ReadInt32();
        r.ReadSingle();
        var names = Enumerable.Range(0, bones).Select(_ => Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()))).ToList();
        var m = new float[total * bones * 12];
        for (int i = 0; i < m.Length; i++) m[i] = r.ReadSingle();
        return (t, bone) => m.AsSpan(((leadIn + (int)Math.Round(t * 60)) * bones + names.IndexOf(bone)) * 12, 9).ToArray();
    }

    /// <summary>Degrees between a bone's rotations at two scene times.</summary>
    private static double Turn(Func<double, string, float[]> pose, string bone, double from, double to)
    {
        var (a, b) = (pose(from, bone), pose(to, bone));
        var trace = Enumerable.Range(0, 9).Sum(i => (double)a[i] * b[i]);
        return Math.Acos(Math.Clamp((trace - 1) / 2, -1, 1)) * 180 / Math.PI;
    }

    [Fact]
    public void TheNarratedSampleRaisesAnArmNodsAndBowsAtTheTimesItsSceneCheckNames()
    {
        using var run = Run("demo-posetrack", ("ATOI_POSE_LEADIN", "1"));
        var written = run.WaitFor("[PoseTrack] /", 120);
        run.Quit();
        Assert.Contains("場面 1801 フレーム", written);
        var pose = ReadPoses(written["[PoseTrack] ".Length..written.IndexOf('：')]);
        double Arm(double t) => new[] { "Upper_arm_L", "Upper_arm_R" }.Max(b => Turn(pose, b, 0.5, t));
        // The self-introduction gesture at 2.0, pointing to the chest at 8.5 and touching the hair
        // at 17.5, all against the waiting pose at 0.5; the arm is down again at the close.
        Assert.All(new[] { 2.0, 8.5, 17.5 }, t => Assert.True(Arm(t) > 10, $"arm at {t} s: {Arm(t):0.0}°"));
        Assert.True(Arm(29.5) < 1, $"arm at the close: {Arm(29.5):0.0}°");
        Assert.True(Turn(pose, "Head", 3.0, 4.0) > 5, "no nod at 4.0 s");
        Assert.True(Turn(pose, "Spine1", 25.0, 26.2) > 10, "no bow at 26.2 s");
    }

    [Fact]
    public void TheScenesTheOpenNoticeCheckNamesOpenWithTheirActorsMoving()
    {
        using var run = Run("demo-open-notice");
        run.WaitFor("[OpenNotice] pres_sample_en：開いた", 180);
        run.Quit();
        foreach (var id in new[] { "demo_narrated", "garment_test", "idol_quartet", "pres_sample_en" })
        {
            Assert.Contains(run.Lines, l => l.StartsWith($"[OpenNotice] {id}：開いた True"));
            var census = run.Lines.Last(l => l.StartsWith($"[Demo] 数え：作品「{id}」"));
            Assert.DoesNotContain("動き 0 本", census);
        }
    }

    [Fact]
    public void TheMaleChorusSampleOpensFromTheSongCard()
    {
        using var run = Run("studio-entry");
        var after = run.WaitFor("[Studio] 頼み「song:sample:male_chorus」の後", 180);
        run.Quit();
        Assert.Contains("：開いた male_chorus", after);
        Assert.DoesNotContain("動き 0 本", run.Lines.Last(l => l.StartsWith("[Demo] 数え：作品「male_chorus」")));
    }

    [Fact]
    public void TheFourSingerSampleOpensWithItsFirstSingerInSampleA1sFace()
    {
        using var run = new AppRun(("ATOI_DL_BASE", DemoEditTests.NoStore()));
        run.WaitFor("[Studio] カード 5 枚", 60);
        run.Send("tap Song");
        run.Send("tap sheet_song_sample_idol_chorus");
        var built = run.WaitFor("[Demo] 数え：組み立てた：", 120);
        run.Quit();
        Assert.Contains("／顔 A1／", built);
    }

    [Fact]
    public void ASceneFromEachTemplateOpensWithItsTrialTake()
    {
        using var run = Run("demo-template");
        run.WaitFor("[Template] ===== ひな形の確認 終わり", 180);
        run.Quit();
        Assert.Equal(2, run.Lines.Count(l => l.StartsWith("[Template] 開いた ")));
        Assert.Contains(run.Lines, l => l.StartsWith("[Template]   caption narration/s2       3.00〜"));
    }
}
