/*
 * A microphone stand-in that plays a WAV file as the mic: the 16-bit PCM is turned into 48 kHz
 * stereo and handed out in blocks of the given frame count at real-time pace, once or looped.
 * Selected by EVSALIA_STREAM_MIC=file:path for unattended stream runs.
 */
using NorroRia.Audio;
using NorroRia.Media;

namespace NorroRia.LiveStream;

/// <summary>WAV をマイクの代わりに流す（48 kHz・2 チャンネル）。</summary>
public sealed class FileMicSource : IMicSource
{
    private const int Rate = 48000;
    private readonly string _path;
    private readonly bool _loop;
    private readonly int _chunk;
    private short[] _pcm = [];
    private CancellationTokenSource? _cts;
    private Task? _pump;

    public FileMicSource(string wavPath, bool loop, int chunk)
    {
        _path = wavPath;
        _loop = loop;
        _chunk = Math.Clamp(chunk, 64, 48000);
    }

    public string Name => "file:" + Path.GetFileName(_path);
    public event Action<short[]>? Samples;
    public Action<string>? Log { get; set; }

    public Task<(bool Ok, string Message)> StartAsync()
    {
        try
        {
            var (l, r, rate) = LyricLines.ReadStereo16(File.ReadAllBytes(_path));
            _pcm = ToStereo48k(l, r, rate);
        }
        catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException)
        {
            return Task.FromResult((false, "WAV を読めない：" + ex.Message));
        }
        if (_pcm.Length == 0) return Task.FromResult((false, "WAV に音が無い"));
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _pump = Task.Run(() => PumpAsync(ct));
        Log?.Invoke($"[Mic] {Name}：{_pcm.Length / 2 / (double)Rate:0.0} 秒・{_chunk} 標本ずつ{(_loop ? "・繰り返す" : "")}");
        return Task.FromResult((true, Name));
    }

    private async Task PumpAsync(CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long sent = 0;   // frames handed out
        int at = 0;      // frame position in the file
        int frames = _pcm.Length / 2;
        while (!ct.IsCancellationRequested)
        {
            // Blocks follow the wall clock, so a late wake-up sends the missed blocks at once.
            while (sent * 1000.0 / Rate <= sw.Elapsed.TotalMilliseconds && !ct.IsCancellationRequested)
            {
                if (at >= frames)
                {
                    if (!_loop) return;
                    at = 0;
                }
                int n = Math.Min(_chunk, frames - at);
                var block = new short[n * 2];
                Array.Copy(_pcm, at * 2, block, 0, n * 2);
                at += n;
                sent += n;
                Samples?.Invoke(block);
            }
            try { await Task.Delay(5, ct); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>左右を 48 kHz へ線形補間で直し、交互に並べる。</summary>
    private static short[] ToStereo48k(float[] l, float[] r, int rate)
    {
        if (l.Length == 0 || rate <= 0) return [];
        long n = (long)Math.Floor((long)l.Length * (double)Rate / rate);
        var o = new short[n * 2];
        for (long i = 0; i < n; i++)
        {
            double x = i * (double)rate / Rate;
            int a = (int)x;
            int b = Math.Min(a + 1, l.Length - 1);
            double f = x - a;
            o[i * 2] = ToShort(l[a] + (l[b] - l[a]) * f);
            o[i * 2 + 1] = ToShort(r[a] + (r[b] - r[a]) * f);
        }
        return o;
    }

    private static short ToShort(double v) => (short)Math.Clamp(Math.Round(v * 32768), short.MinValue, short.MaxValue);

    public void Stop()
    {
        _cts?.Cancel();
        try { _pump?.Wait(1000); } catch (AggregateException) { }
    }

    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
    }
}
