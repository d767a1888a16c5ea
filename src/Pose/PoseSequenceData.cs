using System.Text.Json.Serialization;

namespace NorroRia.Pose;

/// <summary>1本の動画の骨格の動き。</summary>
public record PoseSequenceData(
    [property: JsonPropertyName("capturedAt")] string CapturedAt,
    [property: JsonPropertyName("poseModel")] string PoseModel,
    [property: JsonPropertyName("frameCount")] int FrameCount,
    [property: JsonPropertyName("frames")] PoseFrameEntry[] Frames);
