using NorroRia.Pattern;

namespace NorroRia.Pattern;

/// <summary>
/// パンツの製図係数。単位 cm・無次元。
/// </summary>
public sealed record PantsOptions
{
    /// <summary>股上: 股ぐりからヒップ線までの高さ(cm)。</summary>
    public double HipAboveCrotchCm { get; init; } = 8.0;

    /// <summary>裾線を足首から上げる量(cm)。負で足首より下げる。</summary>
    public double HemAboveAnkleCm { get; init; } = -2.0;

    /// <summary>ヒップのゆとり(cm)。</summary>
    public double HipEaseCm { get; init; } = 4.0;

    /// <summary>太もものゆとり(cm)。</summary>
    public double ThighEaseCm { get; init; } = 4.0;

    /// <summary>ウエスト幅の倍率。</summary>
    public double WaistRatio { get; init; } = 1.0;

    /// <summary>膝幅の倍率。</summary>
    public double KneeScale { get; init; } = 1.15;

    /// <summary>裾幅の膝幅に対する比。</summary>
    public double HemToKneeRatio { get; init; } = 0.90;

    /// <summary>前後パネル間のヒップ配分のずれ(cm)。</summary>
    public double FrontBackHipShiftCm { get; init; } = 1.0;

    /// <summary>前股ぐりの出の割合(HipWidth/k)。</summary>
    public double FrontCrotchExtDivisor { get; init; } = 16.0;

    /// <summary>後股ぐりの出の割合(HipWidth/k)。</summary>
    public double BackCrotchExtDivisor { get; init; } = 10.0;

    /// <summary>股下線を股上線から下へ下げる距離(cm)。</summary>
    public double CrotchDropCm { get; init; } = 3.0;

    /// <summary>股ぐり周りのゆとり(cm)。</summary>
    public double CrotchTubeEaseCm { get; init; } = 2.0;

    /// <summary>後ろ上り: 後パネルだけ上げる量(cm)。</summary>
    public double BackRiseCm { get; init; }

    /// <summary>股ぐり曲線の分割数。</summary>
    public int CrotchCurveSegments { get; init; } = 12;
}
