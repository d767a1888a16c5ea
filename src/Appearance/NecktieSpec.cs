namespace NorroRia.Appearance;

/// <summary>
/// 넥타이 모양 — 아우터 큐브(폭 X, 높이 Y, 깊이 Z) 안에 놓이는, 가운데가 길고 아래로
/// 갈수록 좁아지는 직사각 판(쐐기). 엠보스는 rungs.svg 와 같이 사선 줄무늬를 판 전체에
/// 찍는다(<see cref="PatternAngleDeg"/>).
///
/// 두 줄을 합(양수)은 윗단을, 뺄셈(음수)은 아랫단을 기준으로 센다.
/// <see cref="TipAt"/>이 <see cref="KnotTop"/>보다 아래에 있어야 판이 만들어진다(그 아래를 잘라 냄).
/// 매직 리터럴을 두지 않는다 — 모든 수는 설정에서 들어온다.
/// 높이 방향 설정치는 밑면(아래, y=0)에서 잰 거리다.
/// </summary>
/// <param name="KnotTop">윗단 기준 — 원점으로 삼을 점.</param>
/// <param name="KnotHeightCm">윗단~좌상단(매듭) 꼭지점 높이.</param>
/// <param name="KnotTopWidthCm">윗단 너비.</param>
/// <param name="KnotBottomWidthCm">아랫단 너비.</param>
/// <param name="KnotLiftCm">아랫단과 윗단 사이 높이.</param>
/// <param name="TipAt">넥타이 크기를 정할 기준 — 원점으로 삼을 점.</param>
/// <param name="WidthCm">넥타이 크기를 정할 기준으로부터 위쪽으로, 그만큼 간 자리의 폭.</param>
/// <param name="WidenAt">줄어들기 시작할 위치.</param>
/// <param name="TipCm">넥타이 끝단 폭.</param>
/// <param name="LiftCm">넥타이 끝단과 넥타이 크기를 정할 기준 사이 높이.</param>
/// <param name="ThickCm">두께 — 큐브 밖으로 빼지면 그 면에 붙여 준다.</param>
/// <param name="StepCm">사선 줄무늬 간격(=각 80도 기준의 가로 간격).</param>
/// <param name="PatternAngleDeg">사선 기울기 — 인접 줄 사이의 각도(도). 모양은 이것으로 정해진다
/// (rungs.svg 는 80도: 인접 γ₁ 80°, γ₂ 100°).</param>
public sealed record NecktieSpec(
    HeightBound KnotTop,
    double KnotHeightCm,
    double KnotTopWidthCm,
    double KnotBottomWidthCm,
    double KnotLiftCm,
    HeightBound TipAt,
    double WidthCm,
    double WidenAt,
    double TipCm,
    double LiftCm,
    double ThickCm,
    double StepCm,
    double PatternAngleDeg);
