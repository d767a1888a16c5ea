/*
 * Guide meshes of the polo parts that follow the draped cloth. The collar stand becomes a strip of
 * vertex pairs around the garment's neck ring: the even vertex of each pair sits on the ring and
 * the odd one stands up by the stand's pattern height, both pushed out from the ring centre by the
 * piece's depth. The placket is laid on the front panel with its top centre on the front's top
 * centre, and every vertex follows the front vertex nearest to it in pattern UV. Each guide vertex
 * keeps the physics particle it follows and its fixed offset from that particle.
 */
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Ui;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    /// <summary>台襟を首回りの輪に沿った 2 段の帯にする。輪が取れなければ false。</summary>
    private bool BuildFoldedAndFreeStandPanel(
        PatternPiece polo,
        out RbfxVector3[] buffer,
        out int[] anchors,
        out RbfxVector3[] offsets,
        out uint[] indices,
        WeldedGarment garment,
        int[] frontPhysics,
        LscmResult frontUv,
        RbfxVector3[] worldVertices)
    {
        buffer = Array.Empty<RbfxVector3>();
        anchors = Array.Empty<int>();
        offsets = Array.Empty<RbfxVector3>();
        indices = Array.Empty<uint>();
        var ring = garment.NeckBoundaryIndices.Where(i => i >= 0 && i < worldVertices.Length).Distinct().ToArray();
        if (ring.Length < 2 || polo.V.Length == 0) return false;
        // 型紙の高さ(m) → 立つ高さ(cm)
        float standCm = (float)((polo.V.Max() - polo.V.Min()) * 100d);
        if (standCm <= 0f) return false;

        float cx = (float)ring.Average(i => worldVertices[i].X);
        float cz = (float)ring.Average(i => worldVertices[i].Z);
        // 前中心（-Z の向き）から回って並べる
        var ordered = ring.OrderBy(i =>
        {
            double a = Math.Atan2(worldVertices[i].X - cx, -(worldVertices[i].Z - cz));
            return a < 0 ? a + 2 * Math.PI : a;
        }).ToArray();
        float depth = Math.Abs(PieceDepthOffset(polo.Id));
        int columns = ordered.Length;
        buffer = new RbfxVector3[columns * 2];
        anchors = new int[columns * 2];
        offsets = new RbfxVector3[columns * 2];
        for (int c = 0; c < columns; c++)
        {
            int a = ordered[c];
            var p = worldVertices[a];
            float ox = p.X - cx, oz = p.Z - cz;
            float len = MathF.Sqrt(ox * ox + oz * oz);
            float nx = len > 1e-6f ? ox / len * depth : 0f, nz = len > 1e-6f ? oz / len * depth : 0f;
            offsets[c * 2] = new RbfxVector3 { X = nx, Y = 0f, Z = nz };
            offsets[c * 2 + 1] = new RbfxVector3 { X = nx, Y = standCm, Z = nz };
            for (int r = 0; r < 2; r++)
            {
                anchors[c * 2 + r] = a;
                var o = offsets[c * 2 + r];
                buffer[c * 2 + r] = new RbfxVector3 { X = p.X + o.X, Y = p.Y + o.Y, Z = p.Z + o.Z };
            }
        }
        // 隣り合う列の 2 段を四角形（三角形 2 枚）でつなぐ
        var list = new List<uint>((columns - 1) * 6);
        for (int c = 0; c + 1 < columns; c++)
        {
            uint a0 = (uint)(c * 2), a1 = a0 + 1, b0 = a0 + 2, b1 = a0 + 3;
            list.Add(a0); list.Add(b0); list.Add(a1);
            list.Add(a1); list.Add(b0); list.Add(b1);
        }
        indices = list.ToArray();
        return true;
    }

    /// <summary>前立てを前身頃の上端中央に合わせて置く。前身頃の UV が無ければ false。</summary>
    private bool BuildPlacketPanel(
        PatternPiece polo,
        out RbfxVector3[] buffer,
        out int[] anchors,
        out RbfxVector3[] offsets,
        WeldedGarment garment,
        int[] frontPhysics,
        LscmResult frontUv,
        RbfxVector3[] worldVertices)
    {
        buffer = Array.Empty<RbfxVector3>();
        anchors = Array.Empty<int>();
        offsets = Array.Empty<RbfxVector3>();
        int n = Math.Min(frontPhysics.Length, Math.Min(frontUv.U.Length, frontUv.V.Length));
        if (n == 0 || polo.U.Length == 0) return false;
        double frontCenterU = (frontUv.U.Take(n).Min() + frontUv.U.Take(n).Max()) / 2d;
        // 前中心のいちばん上（1 cm の幅で探す）
        double frontTopV = double.MinValue;
        for (int i = 0; i < n; i++)
            if (Math.Abs(frontUv.U[i] - frontCenterU) < 0.01 && frontUv.V[i] > frontTopV) frontTopV = frontUv.V[i];
        if (frontTopV == double.MinValue) frontTopV = frontUv.V.Take(n).Max();
        double shiftU = frontCenterU - (polo.U.Min() + polo.U.Max()) / 2d;
        double shiftV = frontTopV - polo.V.Max();
        float depth = PieceDepthOffset(polo.Id);
        buffer = new RbfxVector3[polo.U.Length];
        anchors = new int[polo.U.Length];
        offsets = new RbfxVector3[polo.U.Length];
        for (int i = 0; i < polo.U.Length; i++)
        {
            int anchor = NearestFrontPhysicsIndex(polo.U[i] + shiftU, polo.V[i] + shiftV, frontPhysics, frontUv, worldVertices);
            anchors[i] = anchor;
            var c = worldVertices[anchor];
            offsets[i] = new RbfxVector3 { X = 0f, Y = 0f, Z = depth };
            buffer[i] = new RbfxVector3 { X = c.X, Y = c.Y, Z = c.Z + depth };
        }
        return true;
    }
}
