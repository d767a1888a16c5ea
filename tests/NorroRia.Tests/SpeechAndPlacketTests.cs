// Tests of the library members the pages call: the speech analysis and its lip groups, the
// song separation's missing-model path and the placket carried onto the collar stand.
using NorroRia.Audio;
using NorroRia.Pattern;
using Xunit;

namespace NorroRia.Tests;

/// <summary>
/// Each test builds its own input in memory. Wav turns synthetic tones or seeded noise into a 16
/// kHz mono WAV, and SpeechAnalysis.Analyze turns that into frames. The frames are checked for
/// silence, breath and vowel weights, and PlanSmoothing.CountLips counts their lip groups. Non-WAV
/// bytes and a missing separation model must throw. Stand builds a small collar-stand grid for
/// PlacketOnCollarStand.Build, which returns a patch spanning the requested pattern ranges, or null
/// when no stand columns fall in its U range.
/// </summary>
public class SpeechAndPlacketTests
{
    const int Rate = 16000;

    /// <summary>16bit モノラルの WAV（samples は −1〜1）。</summary>
    static byte[] Wav(double[] samples)
    {
        using var m = new MemoryStream();
        using var w = new BinaryWriter(m);
        // RIFF size is 36 plus the data bytes. For example, 8000 samples give 16000 data bytes and
        // a size of 16036.
        w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write((short)Math.Round(s * 32767));
        // Flush so every write is in the stream before ToArray copies it.
        w.Flush();
        return m.ToArray();
    }

    [Fact]
    public void A_vowel_after_silence_is_one_lip_group_weighted_to_a()
    {
        // 0.2 s of silence, then 0.3 s with peaks at the first and second formants of "a".
        var x = new double[(int)(0.5 * Rate)];
        for (int i = (int)(0.2 * Rate); i < x.Length; i++)
            x[i] = 0.4 * Math.Sin(2 * Math.PI * 800 * i / Rate) + 0.3 * Math.Sin(2 * Math.PI * 1200 * i / Rate);
        var frames = SpeechAnalysis.Analyze(Wav(x));

        // 0.5 s yields 50 frames, one per 10 ms. Frame 5 sits in the silence, and frame 35 sits in
        // the tone that starts at 0.2 s.
        Assert.Equal(50, frames.Count);
        Assert.True(frames[5].Silence);
        var mid = frames[35];
        Assert.False(mid.Silence);
        Assert.False(mid.Breath);
        Assert.True(mid.A > Math.Max(Math.Max(mid.I, mid.U), Math.Max(mid.E, mid.O)));
        Assert.Equal(1, PlanSmoothing.CountLips(frames));
    }

    [Fact]
    public void Noise_is_breath_without_lips()
    {
        // The fixed seed makes the noise, and so which frames count as breath, the same on every
        // run.
        var random = new Random(7);
        var x = new double[Rate / 4];
        for (int i = 0; i < x.Length; i++) x[i] = (random.NextDouble() - 0.5) * 0.6;
        var frames = SpeechAnalysis.Analyze(Wav(x));

        Assert.Contains(frames, f => f.Breath);
        // Breath frames carry no vowel weight at all, so they must add no lip group.
        Assert.All(frames.Where(f => f.Breath), f => Assert.Equal(0f, f.A + f.I + f.U + f.E + f.O));
        Assert.Equal(0, PlanSmoothing.CountLips(frames.Where(f => f.Breath).ToList()));
    }

    [Fact]
    public void Analysis_rejects_what_is_not_a_wav()
        => Assert.Throws<InvalidDataException>(() => SpeechAnalysis.Analyze("not a wav file"u8.ToArray()));

    [Fact]
    public void Separation_reports_a_missing_model()
        => Assert.Throws<FileNotFoundException>(() => new HtDemucsOnnx(Path.Combine(Path.GetTempPath(), "no_such_htdemucs.onnx")));

    /// <summary>3 行 × 5 列の台襟（U は 0〜0.4、服の頂点は格子そのまま）。</summary>
    static (WeldedGarment, SectorPanelMesh) Stand()
    {
        // Column c sits at angle c×0.3 on a 0.06 ring. U steps 0.1 per column, giving 0 to 0.4,
        // and rows rise 0.01.
        const int rows = 3, cols = 5;
        var verts = new Vec3[rows * cols];
        var u = new double[rows * cols];
        var v = new double[rows * cols];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                int i = r * cols + c;
                double a = c * 0.3;
                verts[i] = new Vec3(0.06 * Math.Sin(a), 1.45 + r * 0.01, 0.06 * Math.Cos(a));
                u[i] = c * 0.1;
                v[i] = r * 0.01;
            }
        var garment = new WeldedGarment(verts, [], [], [], [], new(), new(), []);
        return (garment, new SectorPanelMesh(PanelId.CollarStand, rows, cols, Enumerable.Range(0, rows * cols).ToArray(), u, v));
    }

    [Fact]
    public void Placket_goes_on_the_stand_columns_in_its_range()
    {
        var (garment, stand) = Stand();
        var patch = PlacketOnCollarStand.Build(garment, stand, 0.2, 0.1, 0.3, 0.55, 0.62);

        Assert.NotNull(patch);
        // U 0.1–0.3 takes columns 1–3, so 3 columns × 3 rows give 9 points, and the 2×2 cells
        // split into 8 triangles.
        Assert.Equal(9, patch!.PatternU.Length);
        Assert.Equal(8, patch.Triangles.Length);
        Assert.Equal(0.1, patch.PatternU.Min(), 9);
        Assert.Equal(0.3, patch.PatternU.Max(), 9);
        Assert.Equal(0.55, patch.PatternV.Min(), 9);
        Assert.Equal(0.62, patch.PatternV.Max(), 9);
    }

    [Fact]
    public void Placket_with_too_few_stand_columns_gives_no_patch()
    {
        var (garment, stand) = Stand();
        // Columns sit at U 0.1 and 0.2, so none falls between 0.12 and 0.17 and no patch is built.
        Assert.Null(PlacketOnCollarStand.Build(garment, stand, 0.05, 0.12, 0.17, 0.55, 0.62));
    }
}
