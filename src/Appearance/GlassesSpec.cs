namespace NorroRia.Appearance;

/// <summary>
/// Parameter set for a single pair of glasses: wire rims on the lenses, an
/// arched bridge, temples that hook around the ear, and hinges that let the
/// temples fold in.
/// </summary>
public sealed record GlassesSpec(
    double LensWidthCm,        // horizontal span of one lens ring
    double LensHeightCm,       // vertical span
    double Squareness,         // how square the lens outline is
    double ClearanceCm,        // gap between face and lens ring
    double CenterDownCm,       // how far the lens centres sit below the reference point
    double TiltDeg,            // tilt of the front
    ShellMaterial LensMaterial, // material of the lens rims (and regular frame pieces)
    // — wire rim (lens border) —
    double RimRadiusMm,         // rim thickness
    int RimSegments,
    // — bridge (arched bend across the nose) —
    double BridgeRadiusMm,
    double BridgeUpCm,         // rise of the bridge
    double BridgeBowCm,        // curve amplitude of the bridge (0 = straight bridge)
    double MinBridgeCm,        // smallest bridge allowed
    // — temples (the arms that hook around the ear) —
    double TempleRadiusMm,
    double TempleClearanceCm,  // temple inner surface gap from the face
    double HingeAngleDeg,      // fold-in angle of the temple at the hinge
    double HingeBackCm,        // hinge depth
    double EarRestUpCm,        // height of the temple's ear rest
    double DropCm,             // the temple runs down behind the ear
    double BeyondEarCm,        // and curls around behind it
    int TubeSides,
    NosePadSpec NosePads = null,
    // taper of the tubes along the curve (0 = no taper = one radius everywhere)
    double Taper = 0.0,
    // front corners lift (cm) — 0 = level front
    double CornerLiftCm = 0.0,
    // Display mode: only the top rim of each ring is drawn, joined with the
    // bridge into one continuous outline.
    bool RimTopOnly = false,
    // scale of the top-rim-only outline
    double RimTopScale = 1.0);
