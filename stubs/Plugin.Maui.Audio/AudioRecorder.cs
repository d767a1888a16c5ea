/*
 * Stands in for Plugin.Maui.Audio's recorder. There is no microphone here: the stand-in
 * microphone hears silence, or, when ATOI_MIC_WAV names a WAV file, plays that file into the
 * recording from its start (silence after its end). StartAsync notes the time; StopAsync writes
 * what the microphone gave over the recorded time as a mono 16-bit WAV at the asked sample rate.
 */
using System.Diagnostics;

namespace Plugin.Maui.Audio;

/// <summary>Channel layout of a recording.</summary>
public enum ChannelType
{
    Mono,
}

/// <summary>Sample format of a recording.</summary>
public enum BitDepth
{
    Pcm16bit,
}

/// <summary>File format of a recording.</summary>
public enum Encoding
{
    Wav,
}

/// <summary>How a recording is made.</summary>
public class AudioRecorderOptions
{
    public int SampleRate { get; set; } = 44100;
    public ChannelType Channels { get; set; } = ChannelType.Mono;
    public BitDepth BitDepth { get; set; } = BitDepth.Pcm16bit;
    public Encoding Encoding { get; set; } = Encoding.Wav;

    /// <summary>Throw on a sample rate the microphone cannot give, instead of using 44100 Hz.</summary>
    public bool ThrowIfNotSupported { get; set; }
}

/// <summary>Records the microphone to a file.</summary>
public interface IAudioRecorder
{
    bool CanRecordAudio { get; }
    bool IsRecording { get; }
    Task StartAsync(string filePath, AudioRecorderOptions options);
    Task StopAsync();
}

/// <summary>The stand-in recorder.</summary>
sealed class AudioRecorder : IAudioRecorder
{
    /// <summary>Sample rates the stand-in microphone gives.</summary>
    const int MinRate = 8000, MaxRate = 192000;

    readonly Stopwatch _clock = new();
    string? _path;
    int _rate;

    public bool CanRecordAudio => true;

    public bool IsRecording => _clock.IsRunning;

    public Task StartAsync(string filePath, AudioRecorderOptions options)
    {
        if (IsRecording) throw new InvalidOperationException("Already recording.");
        int rate = options.SampleRate;
        if (rate < MinRate || rate > MaxRate)
        {
            if (options.ThrowIfNotSupported) throw new NotSupportedException($"A sample rate of {rate} Hz is not supported.");
            rate = 44100;
        }
        _path = filePath;
        _rate = rate;
        _clock.Restart();
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        if (!IsRecording) throw new InvalidOperationException("Not recording.");
        _clock.Stop();
        var samples = new float[(int)Math.Round(_clock.Elapsed.TotalSeconds * _rate)];
        MicInput(samples, _rate);
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        WavData.WriteMono16(_path!, samples, _rate);
        return Task.CompletedTask;
    }

    /// <summary>Fills the buffer with what the stand-in microphone hears: the ATOI_MIC_WAV file
    /// resampled to the rate, or silence.</summary>
    static void MicInput(float[] into, int rate)
    {
        var file = Environment.GetEnvironmentVariable("ATOI_MIC_WAV");
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
        WavData wav;
        using (var s = File.OpenRead(file)) wav = WavData.Read(s);
        var mono = wav.Mono();
        if (mono.Length == 0 || wav.SampleRate <= 0) return;
        double step = (double)wav.SampleRate / rate;
        for (int i = 0; i < into.Length; i++)
        {
            double at = i * step;
            int k = (int)at;
            if (k >= mono.Length - 1) { if (k == mono.Length - 1) into[i] = mono[k]; break; }
            float t = (float)(at - k);
            into[i] = mono[k] * (1 - t) + mono[k + 1] * t;
        }
    }
}
