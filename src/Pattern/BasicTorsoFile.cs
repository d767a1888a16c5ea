/*
 * Maps a body-measurement JSON file onto typed records with System.Text.Json, binding each
 * property to its snake_case key. Heights along the body are stored as a fraction t of the
 * ankle-to-neck span, and they become absolute heights only through the values in WarpAnchors, as
 * CrossSection.ZMeters does. Members marked required must be present in the JSON or
 * deserialization fails. The leg landmark and leg section collections are optional and stay null
 * when absent.
 */
using System.Text.Json.Serialization;

namespace NorroRia.Pattern;

public sealed class BasicTorsoFile
{
    [JsonPropertyName("warp_anchors_cm")]
    public required WarpAnchors WarpAnchors { get; init; }

    [JsonPropertyName("landmarks")]
    public required Dictionary<string, Landmark> Landmarks { get; init; }

    [JsonPropertyName("cross_sections")]
    public required List<CrossSection> CrossSections { get; init; }

    [JsonPropertyName("leg_landmarks")]
    public Dictionary<string, Landmark>? LegLandmarks { get; init; }

    [JsonPropertyName("leg_cross_sections")]
    public List<LegCrossSection>? LegCrossSections { get; init; }
}

/// <summary>
/// Leg sections use the same t parameter as the torso sections, so one set of anchors places both.
/// </summary>
public sealed class LegCrossSection
{
    [JsonPropertyName("t_in_ankle_neck_span")]
    public required double T { get; init; }

    [JsonPropertyName("side")]
    public required string Side { get; init; }

    [JsonPropertyName("circumference_cm")]
    public required double CircumferenceCm { get; init; }

    [JsonPropertyName("width_cm")]
    public required double WidthCm { get; init; }

    [JsonPropertyName("depth_cm")]
    public required double DepthCm { get; init; }

    [JsonPropertyName("loop_pts_cm")]
    public required double[][] LoopPtsCm { get; init; }
}

public sealed class WarpAnchors
{
    [JsonPropertyName("ankle_y")]
    public required double AnkleYCm { get; init; }

    [JsonPropertyName("neck_y")]
    public required double NeckYCm { get; init; }

    [JsonPropertyName("head_top_y")]
    public required double HeadTopYCm { get; init; }
}

public sealed class Landmark
{
    /// <summary>0 = ankle, 1 = neck span anchor, >1 = above the neck into the head.</summary>
    [JsonPropertyName("t")]
    public required double T { get; init; }

    [JsonPropertyName("circumference_cm")]
    public required double CircumferenceCm { get; init; }
}

/// <summary>
/// Example for ZMeters: ankle at 8 cm, neck at 145 cm and T = 0.5 give 8 + 0.5 × 137 = 76.5 cm,
/// returned as 0.765 m.
/// </summary>
public sealed class CrossSection
{
    [JsonPropertyName("t_in_ankle_neck_span")]
    public required double T { get; init; }

    [JsonPropertyName("loop_pts_cm")]
    public required double[][] LoopPtsCm { get; init; }

    [JsonPropertyName("convex_hull_pts_cm")]
    public required double[][] ConvexHullPtsCm { get; init; }

    /// <summary>Height in meters, linearly interpolated between the ankle and neck anchors (given in cm).</summary>
    public double ZMeters(WarpAnchors anchors) =>
        (anchors.AnkleYCm + T * (anchors.NeckYCm - anchors.AnkleYCm)) / 100.0;
}
