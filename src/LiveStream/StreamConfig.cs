/*
 * Plain mutable settings holder whose properties start at defaults, such as a 1280 by 720 picture
 * at 30 fps, with no check or link between values here.
 */
namespace NorroRia.LiveStream {
  /// <summary>Live stream configuration.
  /// Includes AcceptAnyCert (RTMPS certificate handling) and VoiceSemitones (voice pitch shift).</summary>
  public sealed class StreamConfig {
    public string Url { get; set; } = "rtmps://a.rtmps.youtube.com/live2";
    public string Key { get; set; } = "";
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public int Fps { get; set; } = 30;
    public int VideoBitrate { get; set; } = 4000000;
    public int AudioBitrate { get; set; } = 128000;
    public int SampleRate { get; set; } = 48000;
    public int Channels { get; set; } = 2;
    public bool MicOn { get; set; } = true;        // include the microphone source
    public bool OpenMic { get; set; } = true;
    public double MicDelaySeconds { get; set; } = 0.1;
    public double VoiceFormant { get; set; } = 1.0;
    public string VoiceDesc { get; set; } = "none";
    /// <summary>
    /// With no initializer this starts at the language default of 0, while VoiceFormant starts at
    /// 1.0.
    /// </summary>
    public double VoiceSemitones { get; set; }
    public int VoiceExtraWait { get; set; } = 0;
    public bool AcceptAnyCert { get; set; } = false;
    /// <summary>
    /// Nothing here requires this interval to be shorter than RetryForSeconds.
    /// </summary>
    public double RetryEverySeconds { get; set; } = 2.0;
    public double RetryForSeconds { get; set; } = 60.0;
    public double MaxQueueSeconds { get; set; } = 2.0;
    /// <summary>
    /// MicFactory, FlvPath and BeforeSendAsync are nullable and stay null until a caller sets them.
    /// </summary>
    public System.Func<Media.IMicSource>? MicFactory { get; set; }
    public string? FlvPath { get; set; }
    public System.Func<System.Threading.Tasks.Task>? BeforeSendAsync { get; set; }
  }
}
