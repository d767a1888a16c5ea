/*
 * Stores a welded garment mesh as one immutable record: Vertices holds the points, and every
 * index-bearing member (Triangles, OrientedTriangles, NeckBoundaryIndices, LapelVertices,
 * ButtonVertices, LapPairs, and the inner keys of the per-panel dictionaries) points into that one
 * array. TrianglePanels gives the panel of each triangle, so it must stay the same length and
 * order as Triangles. Panels share vertex indices at seams, so any reindexing or vertex removal
 * must be applied to every one of these members together, or seams and lookups will silently point
 * at the wrong points. The positional parameters are required. The init-only extras default to
 * empty arrays, dictionaries or an empty string, so consumers can iterate over them without null
 * checks. RingAxisM is the exception: it stays null until set, and the roll-line endpoints default
 * to (0, 0). Record equality compares these array and dictionary members by reference, not by
 * contents.
 */
using System.Collections.Generic;

namespace NorroRia.Pattern;

/// <summary>
/// Unified animation-ready garment mesh.
///
/// Output of <see cref="SectorPipeline.Build"/>.  Every triangle is in a known
/// <see cref="PanelId"/>; body capsules live next to the vertices so a downstream
/// cloth simulator can collide against them without re-running the body-
/// composition pipeline.
///
/// Sleeve panels (<see cref="PanelId.LeftSleeveInseam"/> /
/// <see cref="PanelId.LeftSleeveTip"/> / mirrored right) additionally carry
/// stable per-edge / per-cap UV coordinates so textures survive remesh.
///
/// The mesh is intentionally shared and welded: neighbouring panels reference
/// the same vertex indices at every seam (Neck, Front↔Yoke, Back↔Yoke,
/// Side↔Hem, Sleeve↔SleeveTip, …).
/// </summary>
public sealed record WeldedGarment(
    Vec3[] Vertices,
    int[][] Triangles,
    int[] NeckBoundaryIndices,
    (Vec3 HeadP0, Vec3 HeadP1, double Radius)[] BodyCapsules,
    PanelId[] TrianglePanels,
    Dictionary<PanelId, Dictionary<int, (double U, double V)>> SleeveUvByPhysicsVertex,
    Dictionary<PanelId, Dictionary<int, (double RingParamNorm, double SeamKind)>> SleeveCapParamByPhysicsVertex,
    SectorPanelMesh[] SectorPanels)
{
    /// <summary>
    /// sector graph → orient で fix した triangle 面法線が panel 外向きに
    /// なることを保証した indices。pattern preview と
    /// SleeveInsetStitchSolver が共有する canonical な winding。
    /// </summary>
    public int[][] OrientedTriangles { get; init; } = [];

    /// <summary>
    /// Auto-detected lapel apex vertex indices (one per lapel column on the
    /// 3D mannequin).  These vertices were generated with panel = Lapel
    /// (NOT folded into PanelMembership) so the pattern preview renders
    /// the lapel as a独立 curve on the existing Front panel, and lifts the
    /// lapel apex assuming a 15° fold-over into the chest plane.
    /// </summary>
    public int[] LapelVertices { get; init; } = [];

    /// <summary>
    /// Lapel shape parameters derived from the annotated 2D image.  Index 0 = left,
    /// 1 = right.  Each carries the resampled inner+outer polylines in
    /// panel-local (U, V) so the pattern preview can render the lapel.
    /// </summary>
    public LapelShape[] Lapels { get; init; } = [];

    /// <summary>
    /// Per-panel (U, V) lookup for the lapel apex (and future lapel-grid)
    /// vertices.  Stored separately from
    /// <see cref="SectorPanels"/> because lapel apexes live in
    /// <see cref="PanelId.Lapel"/> (cloth3d panel ⑫) rather than in
    /// <see cref="PanelId.Front"/>, so the standard per-panel mesh
    /// rendering must NOT see them — it needs an extra
    /// overlay step that paints the lapel curves on top of the existing
    /// Front panel UV.
    /// </summary>
    public Dictionary<PanelId, Dictionary<int, (double U, double V)>> LapelPanelUv { get; init; } = [];

    /// <summary>
    /// Collar-derived structural metadata: stud / gorge / notch positions
    /// and per-frame diagnostics.  Empty when no collar was detected or
    /// when the autodetect path didn't run.
    /// </summary>
    public string CollarDiagnostics { get; init; } = string.Empty;

    /// <summary>
    /// A jagged array like Triangles, but nothing here fixes the length or meaning of each inner
    /// array. Like the other extras, it is init-only and defaults to an empty array, so a garment
    /// built without it yields no dart lines rather than null. Any indices it holds must follow the
    /// same welded-vertex reindexing as the other members.
    /// </summary>
    public int[][] BustDartLines { get; init; } = [];

    /// <summary>
    /// Sector pipeline S0 healed positions — the morphological reset target
    /// replacing the per-stage last-known-good snapshot. Stored
    /// in the welded-vertex index space so downstream renderers can
    /// access the reset positions without crossing a private boundary.
    /// </summary>
    public Vec3[] StartVertices { get; init; } = [];

    /// <summary>
    /// Ring axis position (U, V) in metres — collar base centre in panel-local
    /// coordinates, set when the collar branch fires.  <c>null</c> when no
    /// collar was detected.
    /// </summary>
    public (double U, double V)? RingAxisM { get; init; }

    /// <summary>
    /// Body-attachment anchors maintained by the silhouette-convergence
    /// path so the renderer doesn't have to re-detect the gorgeLines from
    /// the dominant triangle of a Delaunay retriangulation after the fit.
    /// </summary>
    public CollarGorgeAnchor[] CollarGorgeAnchors { get; init; } = [];

    /// <summary>
    /// Roll-line endpoints (U, V) in metres, panel-local.  Top = neckFront
    /// MBR edge, bottom = button line.  When both are non-zero the
    /// pattern preview draws the polyline [Top → Apex → Bottom] for each
    /// lapel column independently — guaranteeing the rendered polyline
    /// passes through the detected lapel apex regardless of MBR orientation.
    /// </summary>
    public (double U, double V) RollTopLeftM { get; init; }

    /// <summary>Roll-line endpoint at the bottom of the button column.</summary>
    public (double U, double V) RollBottomLeftM { get; init; }

    /// <summary>
    /// Welded vertex indices of the button column (one per button site,
    /// top to bottom).  Empty when no button column is present.
    /// </summary>
    public int[] ButtonVertices { get; init; } = [];

    /// <summary>
    /// Lap pairs: (U_index, V_index) of the welded vertex IDs where
    /// LapPair-flagged tension was applied.  Persisted so the renderer can
    /// paint a small UI marker at V-side lap contact points without
    /// re-running the geometry solver.
    /// Empty when no lap pair fires.
    /// </summary>
    public (int U, int V)[] LapPairs { get; init; } = [];
}
