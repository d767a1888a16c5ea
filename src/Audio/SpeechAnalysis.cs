/*
 * Reads a 16-bit PCM WAV (mono, or the channels averaged) and cuts it into 10 ms frames. Each
 * frame gets its time, its loudness on a 0–1 scale below the loudest frame, a speaking amount, the
 * five Japanese vowel weights and two flags. The vowel weights come from the strongest spectral
 * peaks in the first and second formant bands of a Hann-windowed 32 ms window, compared with each
 * vowel's typical formants. A quiet frame is silence; a frame that is not silent but whose spectrum
 * is flat like noise is breath. Neither carries vowel weights.
 */
using System.Text;

namespace NorroRia.Audio;

/// <summary>喋り声の WAV を 10ms ごとの口の形にする。</summary>
public static class SpeechAnalysis
{
    const double Hop = 0.01;         // 組の間隔（秒）
    const double Window = 0.032;     // 周波数を見る幅（秒）
    const double RangeDb = 40;       // いちばん大きい組から、これより下は 0
    const float SilenceLevel = 0.15f;
    const double BreathFlatness = 0.5;

    /// <summary>1 組：時刻、大きさ、喋っている量、母音の重み、無音と息。</summary>
    public sealed record Frame(float Time, float Level, float Speaking, float A, float I, float U, float E, float O, bool Silence, bool Breath);

    /// <summary>母音ごとの典型的な第 1・第 2 フォルマント（Hz）。</summary>
    static readonly (double F1, double F2)[] Vowels = [(800, 1200), (300, 2300), (350, 1400), (500, 1900), (500, 900)];

    public static List<Frame> Analyze(byte[] wav)
    {
        var (x, rate) = ReadPcm(wav);
        var frames = new List<Frame>();
        if (rate <= 0 || x.Length == 0) return frames;
        int hop = Math.Max(1, (int)Math.Round(rate * Hop));
        int n = 1;
        while (n < rate * Window) n <<= 1;
        var fft = new Fft(n);
        int count = (x.Length + hop - 1) / hop;
        var db = new double[count];
        double peak = double.MinValue;
        for (int f = 0; f < count; f++)
        {
            int a = f * hop, b = Math.Min(x.Length, a + hop);
            double sum = 0;
            for (int i = a; i < b; i++) sum += x[i] * x[i];
            double rms = Math.Sqrt(sum / Math.Max(1, b - a));
            db[f] = rms > 1e-6 ? 20 * Math.Log10(rms) : -120;
            peak = Math.Max(peak, db[f]);
        }
        var re = new double[n];
        var im = new double[n];
        for (int f = 0; f < count; f++)
        {
            float level = (float)Math.Clamp((db[f] - (peak - RangeDb)) / RangeDb, 0, 1);
            bool silence = level < SilenceLevel;
            float speaking = silence ? 0 : (float)Math.Clamp((level - SilenceLevel) / (1 - SilenceLevel), 0, 1);
            var w = new float[5];
            bool breath = false;
            if (!silence)
            {
                // The window is centred on the frame; samples outside the sound count as zero.
                int start = f * hop + hop / 2 - n / 2;
                for (int i = 0; i < n; i++)
                {
                    int k = start + i;
                    re[i] = k >= 0 && k < x.Length ? x[k] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1))) : 0;
                    im[i] = 0;
                }
                fft.Transform(re, im, inverse: false);
                var mag = new double[n / 2];
                for (int i = 0; i < mag.Length; i++) mag[i] = re[i] * re[i] + im[i] * im[i];
                breath = Flatness(mag, rate, n) > BreathFlatness;
                if (!breath)
                {
                    double f1 = PeakHz(mag, rate, n, 250, 900);
                    double f2 = PeakHz(mag, rate, n, Math.Max(f1 + 200, 700), 2600);
                    // Closer vowels weigh more; the weights sum to the speaking amount.
                    var near = new double[5];
                    for (int v = 0; v < 5; v++)
                    {
                        double d1 = (f1 - Vowels[v].F1) / 150, d2 = (f2 - Vowels[v].F2) / 400;
                        near[v] = Math.Exp(-(d1 * d1 + d2 * d2));
                    }
                    double total = near.Sum();
                    for (int v = 0; v < 5; v++) w[v] = total > 1e-12 ? (float)(near[v] / total * speaking) : 0;
                }
            }
            frames.Add(new Frame((float)(f * Hop), level, speaking, w[0], w[1], w[2], w[3], w[4], silence, breath));
        }
        return frames;
    }

    /// <summary>帯の中でいちばん強い周波数（Hz）。</summary>
    static double PeakHz(double[] mag, int rate, int n, double lo, double hi)
    {
        int a = Math.Max(1, (int)(lo * n / rate)), b = Math.Min(mag.Length - 1, (int)(hi * n / rate));
        int best = a;
        for (int i = a; i <= b; i++) if (mag[i] > mag[best]) best = i;
        return best * (double)rate / n;
    }

    /// <summary>100Hz〜4kHz のスペクトルの平らさ（幾何平均÷算術平均。雑音ほど 1 に近い）。</summary>
    static double Flatness(double[] mag, int rate, int n)
    {
        int a = Math.Max(1, 100 * n / rate), b = Math.Min(mag.Length - 1, 4000 * n / rate);
        double logSum = 0, sum = 0;
        for (int i = a; i <= b; i++) { logSum += Math.Log(mag[i] + 1e-12); sum += mag[i]; }
        int m = b - a + 1;
        return m <= 0 || sum <= 0 ? 0 : Math.Exp(logSum / m) / (sum / m);
    }

    /// <summary>16bit PCM の WAV を −1〜1 のモノラルにする（2ch 以上は平均）。</summary>
    static (double[] Samples, int Rate) ReadPcm(byte[] b)
    {
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
            throw new InvalidDataException("WAV が RIFF/WAVE でない");
        int pos = 12, format = 0, channels = 0, rate = 0, bits = 0;
        while (pos + 8 <= b.Length)
        {
            var id = Encoding.ASCII.GetString(b, pos, 4);
            var size = BitConverter.ToInt32(b, pos + 4);
            if (id == "fmt ") { format = BitConverter.ToInt16(b, pos + 8); channels = BitConverter.ToInt16(b, pos + 10); rate = BitConverter.ToInt32(b, pos + 12); bits = BitConverter.ToInt16(b, pos + 22); }
            else if (id == "data")
            {
                if (format != 1 || bits != 16 || channels < 1) throw new InvalidDataException($"16bit PCM でない WAV（形式 {format}・{bits}bit・{channels}ch）");
                int frames = Math.Min(size, b.Length - pos - 8) / 2 / channels;
                var x = new double[frames];
                for (int i = 0; i < frames; i++)
                {
                    double s = 0;
                    for (int c = 0; c < channels; c++) s += BitConverter.ToInt16(b, pos + 8 + (i * channels + c) * 2);
                    x[i] = s / channels / 32768.0;
                }
                return (x, rate);
            }
            pos += 8 + size + (size & 1);
        }
        throw new InvalidDataException("WAV に data が無い");
    }
}
