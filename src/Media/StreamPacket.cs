namespace NorroRia.Media;

/// <summary>Stream の 1 つ（映像または音声）。</summary>
public sealed record StreamPacket(bool Video, bool Key, long PtsMs, byte[] Data);
