/*
 * Separates a stereo song into sources with an HTDemucs model exported to ONNX without its
 * spectrogram steps. The song is normalised by the mean and deviation of its mono mix, padded by
 * half a second on both sides and read from a chosen offset (the shift), then cut into overlapping
 * segments of the model's length. For each segment the app computes the model's spectrogram input
 * (reflect padding, Hann window, n_fft 4096, hop 1024, normalised, real and imaginary per channel),
 * runs the graph, turns the spectral output back into sound by the inverse transform and adds the
 * time-branch output. Segments are blended with triangular weights, and the requested sources are
 * returned denormalised, each as one planar stereo array (left then right).
 */
using System.Diagnostics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace NorroRia.Audio;

/// <summary>HTDemucs（ONNX）で曲を音源ごとに分ける。音源の番は drums・bass・other・vocals。</summary>
public sealed class HtDemucsOnnx : IDisposable
{
    const int NFft = 4096;
    const int HopLength = NFft / 4;
    const int Sources = 4;
    const int Channels = 2;
    const int Bins = NFft / 2;
    const int MaxShift = 22050;        // ずらしの最大（0.5 秒）
    const double Overlap = 0.25;

    /// <summary>1 回の分けの数え：区切りの数、グラフと外と正規化の時間、曲の平均と標準偏差。</summary>
    public sealed class Stats
    {
        public int Chunks { get; set; }
        public double GraphMs { get; set; }
        public double OtherMs { get; set; }
        public double NormalizeMs { get; set; }
        public double Mean { get; set; }
        public double Std { get; set; }
    }

    readonly InferenceSession _session;
    readonly string _waveInput, _specInput;
    readonly double[] _window = new double[NFft];
    readonly Fft _fft = new(NFft);

    /// <summary>モデルが 1 度に読む長さ（サンプル）。</summary>
    public int Segment { get; }
    /// <summary>1 区切りのスペクトルの列の数。</summary>
    public int Frames { get; }
    /// <summary>段ごとの知らせ（区切りの中の流れを記録に出す）。</summary>
    public Action<string>? Step { get; set; }

    public HtDemucsOnnx(string modelPath, SessionOptions? options = null)
    {
        if (!File.Exists(modelPath)) throw new FileNotFoundException($"歌声を分けるモデル {modelPath} が無い", modelPath);
        _session = options is null ? new InferenceSession(modelPath) : new InferenceSession(modelPath, options);
        // The waveform input has three axes (batch, channel, time), the spectrogram input four.
        _waveInput = _session.InputMetadata.First(kv => kv.Value.Dimensions.Length == 3).Key;
        _specInput = _session.InputMetadata.First(kv => kv.Value.Dimensions.Length == 4).Key;
        var seg = _session.InputMetadata[_waveInput].Dimensions[2];
        Segment = seg > 0 ? seg : 343980;
        Frames = (Segment + HopLength - 1) / HopLength;
        for (int i = 0; i < NFft; i++) _window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / NFft);
    }

    /// <summary>
    /// 曲（ch[0] 左・ch[1] 右）を分けて、sources の番の音源を 1 つずつ planar のステレオで返す。
    /// onChunk には区切りの番、その区切りの時間、うちグラフの時間を渡す。
    /// </summary>
    public float[][] Separate(float[][] pcm, int offset, int[] sources, Stats stats, Action<int, double, double>? onChunk = null)
    {
        int n = pcm[0].Length;
        offset = Math.Clamp(offset, 0, MaxShift);
        var sw = Stopwatch.StartNew();
        // Normalised by the mono mix: mean and unbiased standard deviation.
        double mean = 0;
        for (int i = 0; i < n; i++) mean += (pcm[0][i] + pcm[1][i]) * 0.5;
        mean /= Math.Max(1, n);
        double sq = 0;
        for (int i = 0; i < n; i++) { double d = (pcm[0][i] + pcm[1][i]) * 0.5 - mean; sq += d * d; }
        double std = Math.Sqrt(sq / Math.Max(1, n - 1));
        double scale = std > 1e-8 ? std : 1;
        int padded = n + 2 * MaxShift;
        var mix = new float[Channels][];
        for (int c = 0; c < Channels; c++)
        {
            mix[c] = new float[padded];
            for (int i = 0; i < n; i++) mix[c][MaxShift + i] = (float)((pcm[c][i] - mean) / scale);
        }
        stats.Mean = mean;
        stats.Std = std;
        stats.NormalizeMs += sw.Elapsed.TotalMilliseconds;
        Step?.Invoke("正規化");

        // The shifted view starts at offset inside the padded mix and runs n + MaxShift − offset.
        int shLen = n + MaxShift - offset;
        int stride = (int)((1 - Overlap) * Segment);
        var weight = new float[Segment];
        for (int i = 0; i < Segment / 2; i++) weight[i] = i + 1;
        for (int i = Segment / 2; i < Segment; i++) weight[i] = Segment - i;
        float wMax = weight.Max();
        for (int i = 0; i < Segment; i++) weight[i] /= wMax;
        var acc = sources.Select(_ => new float[Channels * shLen]).ToArray();
        var sumWeight = new float[shLen];

        var chunk = new float[Channels * Segment];
        int index = 0;
        for (int start = 0; start < shLen; start += stride, index++)
        {
            var cs = Stopwatch.StartNew();
            int length = Math.Min(Segment, shLen - start);
            // A short last chunk is centred in a full segment, read from the padded mix around it.
            int delta = Segment - length;
            int from = offset + start - delta / 2;
            for (int c = 0; c < Channels; c++)
                for (int i = 0; i < Segment; i++)
                {
                    int k = from + i;
                    chunk[c * Segment + i] = k >= 0 && k < padded ? mix[c][k] : 0f;
                }
            Step?.Invoke("スペクトル");
            var spec = Spectrogram(chunk);
            Step?.Invoke("推論");
            var g = Stopwatch.StartNew();
            using var results = _session.Run(new[]
            {
                NamedOnnxValue.CreateFromTensor(_waveInput, new DenseTensor<float>(chunk, new[] { 1, Channels, Segment })),
                NamedOnnxValue.CreateFromTensor(_specInput, new DenseTensor<float>(spec, new[] { 1, Channels * 2, Bins, Frames })),
            });
            double graphMs = g.Elapsed.TotalMilliseconds;
            var specOut = results.First(r => r.AsTensor<float>().Dimensions.Length == 5).AsTensor<float>().ToArray();
            var waveOut = results.First(r => r.AsTensor<float>().Dimensions.Length == 4).AsTensor<float>().ToArray();
            Step?.Invoke("逆変換");
            for (int s = 0; s < sources.Length; s++)
            {
                int src = sources[s];
                for (int c = 0; c < Channels; c++)
                {
                    var sound = InverseSpectrogram(specOut, src, c);
                    int wave = (src * Channels + c) * Segment;
                    // The centred padding is trimmed off again before the chunk is added in.
                    for (int i = 0; i < length; i++)
                    {
                        int j = delta / 2 + i;
                        acc[s][c * shLen + start + i] += weight[i] * (float)(sound[j] + waveOut[wave + j]);
                    }
                }
            }
            for (int i = 0; i < length; i++) sumWeight[start + i] += weight[i];
            stats.Chunks++;
            stats.GraphMs += graphMs;
            double ms = cs.Elapsed.TotalMilliseconds;
            stats.OtherMs += ms - graphMs;
            onChunk?.Invoke(index, ms, graphMs);
        }

        // The shift is undone by skipping MaxShift − offset samples; the result is denormalised.
        var outputs = new float[sources.Length][];
        int skip = MaxShift - offset;
        for (int s = 0; s < sources.Length; s++)
        {
            var o = new float[Channels * n];
            for (int c = 0; c < Channels; c++)
                for (int i = 0; i < n; i++)
                {
                    int k = skip + i;
                    o[c * n + i] = (float)(acc[s][c * shLen + k] / sumWeight[k] * scale + mean);
                }
            outputs[s] = o;
        }
        return outputs;
    }

    /// <summary>ONNX Runtime のプロファイルを閉じて、書いたファイルの名前を返す。</summary>
    public string EndProfiling() => _session.EndProfiling();

    public void Dispose() => _session.Dispose();

    /// <summary>区切り（チャンネルごとに Segment）から、モデルが読む (Channels×2, Bins, Frames) を作る。</summary>
    float[] Spectrogram(float[] chunk)
    {
        // Reflect padding of 1536 on the left and up to Frames × hop on the right, then the
        // transform's own centring pad of n_fft / 2 on both sides.
        int pad = HopLength / 2 * 3;
        int len1 = Frames * HopLength + 2 * pad;
        int len2 = len1 + NFft;
        int total = 1 + (len2 - NFft) / HopLength;
        var spec = new float[Channels * 2 * Bins * Frames];
        var x = new double[len2];
        var re = new double[NFft];
        var im = new double[NFft];
        double norm = 1 / Math.Sqrt(NFft);
        for (int c = 0; c < Channels; c++)
        {
            for (int i = 0; i < len2; i++)
            {
                int k = Reflect(i - NFft / 2, len1);
                x[i] = chunk[c * Segment + Reflect(k - pad, Segment)];
            }
            // Only frames 2 … 2 + Frames are kept, as the model was trained.
            for (int t = 2; t < Math.Min(total, 2 + Frames); t++)
            {
                for (int i = 0; i < NFft; i++) { re[i] = x[t * HopLength + i] * _window[i]; im[i] = 0; }
                _fft.Transform(re, im, inverse: false);
                for (int f = 0; f < Bins; f++)
                {
                    spec[((c * 2) * Bins + f) * Frames + t - 2] = (float)(re[f] * norm);
                    spec[((c * 2 + 1) * Bins + f) * Frames + t - 2] = (float)(im[f] * norm);
                }
            }
        }
        return spec;
    }

    /// <summary>モデルのスペクトルの出力から、音源 src・チャンネル c の音（Segment 長）を作る。</summary>
    double[] InverseSpectrogram(float[] specOut, int src, int c)
    {
        // Two empty frames on each side and an empty top bin, as the model's own inverse pads.
        int frames = Frames + 4;
        int full = NFft + HopLength * (frames - 1);
        var ola = new double[full];
        var env = new double[full];
        var re = new double[NFft];
        var im = new double[NFft];
        double norm = Math.Sqrt(NFft) / NFft;
        int baseRe = ((src * Channels + c) * 2) * Bins * Frames;
        int baseIm = ((src * Channels + c) * 2 + 1) * Bins * Frames;
        for (int t = 0; t < frames; t++)
        {
            int at = t * HopLength;
            for (int i = 0; i < NFft; i++) env[at + i] += _window[i] * _window[i];
            int ft = t - 2;
            if (ft < 0 || ft >= Frames) continue;
            Array.Clear(re); Array.Clear(im);
            for (int f = 0; f < Bins; f++)
            {
                re[f] = specOut[baseRe + f * Frames + ft];
                im[f] = specOut[baseIm + f * Frames + ft];
                // The mirrored half holds the conjugates, so the inverse is real.
                if (f > 0) { re[NFft - f] = re[f]; im[NFft - f] = -im[f]; }
            }
            _fft.Transform(re, im, inverse: true);
            for (int i = 0; i < NFft; i++) ola[at + i] += re[i] * norm * _window[i];
        }
        // Centring removes n_fft / 2, and the reflect pad of 1536 is skipped before the segment.
        var y = new double[Segment];
        int skip = NFft / 2 + HopLength / 2 * 3;
        for (int i = 0; i < Segment; i++)
        {
            int k = skip + i;
            y[i] = env[k] > 1e-11 ? ola[k] / env[k] : 0;
        }
        return y;
    }

    /// <summary>端で折り返す添字（端の値は繰り返さない）。</summary>
    static int Reflect(int i, int n)
    {
        if (n == 1) return 0;
        int period = 2 * (n - 1);
        i %= period;
        if (i < 0) i += period;
        return i < n ? i : period - i;
    }
}
