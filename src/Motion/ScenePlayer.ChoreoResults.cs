using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorroRia.Motion;

// MOTION STUDIO v2.0 — THE SCENE PLAYER.

public sealed partial class ScenePlayer
{
    /// <summary>
    /// One choreographed move for an actor: rule, event, timing, position
    /// and optional travel.
    /// </summary>
    public sealed record ChoreoMove
        ( string ActorId
        , int Rule
        , string Event              // explicit choreography name
        , double At
        , int? Bar
        , int? Beat
        , float XM
        , float ZM
        , double Beats
        , bool UseTravel = false
        , bool BeatsGiven = false
        , string Travel = null
        , string TravelSide = null
        );
    /// <summary>A Scene + what the casting engine said.</summary>
    public sealed record ChoreoResult
        ( Scene Scene
        , IReadOnlyList<ChoreoBlock> Blocks
        , IReadOnlyList<string> Problems
        , IReadOnlyList<string> Notes
        , IReadOnlyList<ChoreoMove> Moves = null
        , IReadOnlyList<ChoreoExclusion> Excluded = null
        , IReadOnlyDictionary<int, int> PoolSizes = null
        );
    /// <summary>A motion the choreographer left out, with its reason.</summary>
    public sealed record ChoreoExclusion(int Rule, string Event, string Motion, string Why);

    private sealed partial record ExpandMemoEntry
        ( IReadOnlyList<MotionLibrary.Info> Library
        , IReadOnlyDictionary<string, AudioEnvelope> Envelopes
        , MotionPoseTable Poses
        , IReadOnlyList<Actor> Actors
        , Song Song
        , IReadOnlyDictionary<string, double> Markers
        , double Length
        , ChoreoResult Result
        );
}
