namespace NorroRia.Bake;

/// <summary>布の物理シミュレーションのつまみ。</summary>
public sealed record SimSettings(
    double BodyMarginCm, double Damping, double BendAlpha,
    double SelfCollisionCm, bool SelfTriangles, bool SelfOriented,
    double GravityCm);
