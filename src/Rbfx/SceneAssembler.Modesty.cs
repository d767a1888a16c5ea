/*
 * Owns the modesty cover plate on the body node and feeds it state. ModestyState reports whether
 * the body is drawn, its view mask, and whether chest and groin are covered, remeasuring only when
 * the clothing signature changes.
 */
using System.Buffers.Binary;
using System.Numerics;
using NorroRia.Motion;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>板金（服の変形がどうであれ、体の前面を覆う堅い板）。null 以外で「板金あり」。</summary>
    public ModestyCover? Cover => _cover;

    /// <summary>付ける： 体の中身（骨の「体原点」）に付ける。板の図は体から見た位置なので、体の向きや立ち幅に乗る。</summary>
    private void AttachModestyCover(ModestyCover.Plan? plan)
    {
        // Always detaches first, so a null plan or a missing body leaves no cover at all.
        DetachModestyCover();
        if (plan == null || Abandoned || !HasBody) return;
        _cover = ModestyCover.Attach(BodyNode, plan, ModestyState, _log, _name, true, 1f);
    }

    /// <summary>
    /// Resetting the signature to long.MinValue forces the next ModestyState to remeasure.
    /// </summary>
    private void DetachModestyCover() { _cover?.Destroy(false); _cover = null; _coverSig = long.MinValue; }

    /// <summary>まもる身が取る状態：体の見えどき（表示の重なり）と、その瞬間の服。</summary>
    private ModestyCover.GuardState ModestyState()
    {
        if (Abandoned || !HasBody) return default;
        if (RbfxBridge.AnimatedModelGetViewMask(BodyModel, out var mask) != 0 || mask == 0)
            return new ModestyCover.GuardState(false, 0, true, true, _name);   // 「見せない」を読めないときは、逃がさない
        var sig = CoverSignature();
        if (sig != _coverSig) { _coverSig = sig; MeasureCover(); }            // 読んだものが目で分かるところは、その瞬間のを測る
        return new ModestyCover.GuardState(true, mask, _coverChest, _coverGroin, _name);
    }
}
