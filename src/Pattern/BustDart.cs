/*
 * Immutable records carry bust dart input and output: Resolve builds the spec from parameters, and
 * each cut pairs its mouth and apex with original and duplicated side chains.
 */
using System.Collections.Generic;

namespace NorroRia.Pattern;

/// <summary>
/// Bust dart parameters. Lengths are metres.
/// </summary>
public sealed record BustDartSpec(
    double ApexBelowUnderarmM,
    double ApexFromCenterM,
    double MouthBelowUnderarmM)
{
    /// <summary>
    /// Returns null rather than a spec when the flag is missing or false, so callers must treat
    /// null as no dart.
    /// </summary>
    public static BustDartSpec? Resolve(ResolvedParameters parameters)
    {
        if (!parameters.GetBool("bustDart.enabled", false)) return null;
        // Inputs are centimetres, so dividing by 100 gives metres; for example, 24 becomes 0.24.
        return new BustDartSpec(
            parameters.GetNumber("bustDart.apexBelowUnderarm") / 100.0,
            parameters.GetNumber("bustDart.apexFromCenter") / 100.0,
            parameters.GetNumber("bustDart.mouthBelowUnderarm") / 100.0);
    }
}

/// <summary>One resolved bust-dart inner cut and its duplicated side chain.</summary>
public sealed record BustDartCut(
    int MouthLocalIndex,
    int ApexLocalIndex,
    Vec3 MouthPosition,
    Vec3 ApexPosition,
    int PathVertexCount,
    double PathLengthM,
    int[] OriginalSideChain,
    int[] DuplicateSideChain);

/// <summary>Result of processing a garment shell through BustDart.</summary>
public sealed record BustDartResult(
    GarmentPanelGeometry Panel,
    IReadOnlyList<BustDartCut> Cuts,
    string Diagnostics);
