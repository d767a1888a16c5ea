/*
 * Declares the data records nested in ScenePlayer that describe one character in a scene. Actor is
 * the root: it pairs an id with an Appearance, a map from track name to ordered Entry lists,
 * GarmentMotion settings, and optional floor Place, timed PlaceMove list, gaze cues and seating
 * value. Place is a value type whose origin test uses small tolerances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Pattern.Fabric;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    /// <summary>パレ（脚本）の 1 演出要素。</summary>
    public sealed partial record Entry;

    /// <summary>
    /// 1 キャラの身に着いた見た目（パレ・施工ド 27）。
    /// </summary>
    public sealed record Appearance(
        string Body, string Face, string Wig, string Makeup,
        IReadOnlyList<string> Garments, IReadOnlyList<JsonNode> Items,
        IReadOnlyDictionary<string, (float R, float G, float B)>? GarmentColors = null,
        (float R, float G, float B)? HairColor = null,
        float WigPitchDeg = 0f,
        IReadOnlyDictionary<string, string>? GarmentSteps = null,
        IReadOnlyDictionary<string, FabricChoice>? GarmentFabrics = null,
        (float Cx, float Cy, float Scale)? WigOffset = null);

    public sealed record GarmentMotion(string Mode, bool HasSegments);

    /// <summary>
    /// ゆかうえ（パレ・施工ド 35）。
    /// </summary>
    public readonly record struct Place(float XM, float ZM, float YawDeg)
    {
        /// <summary>
        /// All three fields are zero, so IsOrigin is true for this value.
        /// </summary>
        public static readonly Place Origin = new(0f, 0f, 0f);
        /// <summary>
        /// Compares against tolerances rather than Origin, so float noise still counts as origin:
        /// (0.00005, 0, 0.0005) gives true, but XM 0.0002 gives false.
        /// </summary>
        public bool IsOrigin => Math.Abs(XM) < 1e-4f && Math.Abs(ZM) < 1e-4f && Math.Abs(YawDeg) < 1e-3f;
        /// <summary>
        /// InvariantCulture keeps '.' as the decimal mark on any locale. The sign sections force an
        /// explicit sign, so zero prints as "+0.00": (1.5, -0.256, 90) gives "x +1.50m・z -0.26m・向き
        /// +90°".
        /// </summary>
        public override string ToString() =>
            string.Create(CultureInfo.InvariantCulture, $"x {XM:+0.00;-0.00}m・z {ZM:+0.00;-0.00}m・向き {YawDeg:+0;-0}°");
    }

    /// <summary>
    /// パレ（脚本）の場所置き（パレ・施工ド 35）。<see cref="Actor.Moves"/> は順に届き、
    /// 移動の幅は beats か seconds のどちらかで与える。
    /// </summary>
    public sealed record PlaceMove(At At, float XM, float ZM, double? Beats, double? Seconds, string? Travel = null);

    /// <summary>
    /// 1 キャラの演出。Tracks はトラック名 → 要素列、GarmentMotion は装い見るトラックの設定。
    /// Place はゆかうえ（パレ・施工ド 35）、Moves はパレに置かれた行き来。
    /// </summary>
    public sealed partial record Actor(string Id, Appearance Appearance,
        IReadOnlyDictionary<string, IReadOnlyList<Entry>> Tracks, GarmentMotion GarmentMotion,
        Place? Place = null, IReadOnlyList<PlaceMove>? Moves = null, IReadOnlyList<GazeEntry>? Gaze = null,
        string? Sit = null);
}
