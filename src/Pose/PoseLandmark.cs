/*
 * Records for serializing body-landmark frames with System.Text.Json under fixed camelCase JSON
 * names; each frame carries its timing, frame size and landmark list.
 */
using System.Text.Json.Serialization;

namespace NorroRia.Pose;

/// <summary>
/// Each landmark gives its type both as a string and as TypeIndex, along with three coordinates and
/// an in-frame likelihood.
/// </summary>
public record PoseLandmarkEntry(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("typeIndex")] int TypeIndex,
    [property: JsonPropertyName("x")] float X,
    [property: JsonPropertyName("y")] float Y,
    [property: JsonPropertyName("z")] float Z,
    [property: JsonPropertyName("inFrameLikelihood")] float InFrameLikelihood);

public record PoseFrameEntry(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("sequenceIndex")] int SequenceIndex,
    [property: JsonPropertyName("elapsedMilliseconds")] long ElapsedMilliseconds,
    [property: JsonPropertyName("inferenceMilliseconds")] double InferenceMilliseconds,
    [property: JsonPropertyName("frameWidth")] int FrameWidth,
    [property: JsonPropertyName("frameHeight")] int FrameHeight,
    [property: JsonPropertyName("landmarks")] PoseLandmarkEntry[] Landmarks);
