/*
 * Decides whether the clothing shown covers the chest and the groin. CoverSignature folds every
 * garment, shell and the separation flag into one number. When it changes, MeasureCover gathers
 * the drawn garment points and maps them into each part's rest frame. A part counts as covered
 * when at least 95% of it is covered.
 */
using System.Numerics;
using NorroRia.Motion;
using RbfxMauiHost.Native;
using System.Globalization;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>model が見せているか（表示の重なりが読めて 0 でない）。</summary>
    private static bool ModelDrawn(ulong model, bool animated = false) =>
        model != 0 && (animated ? RbfxBridge.AnimatedModelGetViewMask(model, out var m) : RbfxBridge.StaticModelGetViewMask(model, out m)) == 0 && m != 0;

    /// <summary>mesh がこの体のもので、しかも見せているか。</summary>
    private bool MeshCounts(ulong mesh) => mesh != 0 && _modelOfMesh.TryGetValue(mesh, out var mdl) && _writtenMeshes.Contains(mesh) && ModelDrawn(mdl);

    /// <summary>服の見た目が変わったら測り直すための印：服の mesh とそれを見せているか／骨で動かす服の model／殻／服が体から離れたか。</summary>
    private long CoverSignature()
    {
        // Each value is folded in by XOR and then a multiply, so both the handles and their drawn
        // flags change the result.
        long h = 1469598103934665603L; void Mix(ulong v) => h = (h ^ (long)v) * 0x100000001B3L;
        foreach (var g in _liveGarments) { Mix(g.Mesh); Mix(MeshCounts(g.Mesh) ? 1UL : 0UL); }
        foreach (var g in _bakedGarments) { Mix(g.Mesh); Mix(MeshCounts(g.Mesh) ? 1UL : 0UL); }
        Mix(_garmentMesh); Mix(MeshCounts(_garmentMesh) ? 1UL : 0UL);
        // The bone-driven garment model counts only when there is no vertex garment mesh, matching
        // the else-if in MeasureCover.
        Mix(GarmentModel); Mix(_garmentMesh == 0 && ModelDrawn(GarmentModel, true) ? 1UL : 0UL);
        foreach (var s in _shells) { Mix(s.Model); Mix(s.Opaque && ModelDrawn(s.Model) ? 1UL : 0UL); }
        Mix(ClothAwayFromBody() ? 1UL : 0UL);
        return h;
    }

    /// <summary>服の節（生きた布、焼いた布、なければ服の節）が体から 3cm 以上離れているか。位置が読めないときは離れたとみなす。</summary>
    private bool ClothAwayFromBody()
    {
        // Prefers the first live garment, then the first baked one, then GarmentNode; an invalid
        // handle counts as not away, while a failed position read counts as away.
        var g = _liveGarments.FirstOrDefault()?.Node ?? _bakedGarments.FirstOrDefault()?.Node ?? GarmentNode;
        if (!RbfxSceneUtilities.IsHandleValid(g)) return false;
        if (RbfxBridge.NodeGetWorldPosition(BodyNode, out var bp) != 0 || RbfxBridge.NodeGetWorldPosition(g, out var gp) != 0) return true;
        // Straight-line distance against 3.0: an offset of (3, 4, 0) gives 5 and counts as away.
        return Math.Sqrt((double)((bp.X - gp.X) * (bp.X - gp.X) + (bp.Y - gp.Y) * (bp.Y - gp.Y) + (bp.Z - gp.Z) * (bp.Z - gp.Z))) * 100.0 / 100.0 >= 3.0;
    }

    /// <summary>見せている服（生きた布・焼いた布・服・不透明な殻）の点を集め、胸と股間をどれだけ覆っているかを測る。体から離れた服は数えない。</summary>
    private void MeasureCover()
    {
        var cover = _cover;
        if (cover == null) { _coverChest = _coverGroin = false; return; }
        var pts = new List<Vector3>(32768);
        double Frac(ModestyCover.Part part)
        {
            // No points or no rest-frame transform give 0, so that part counts as uncovered and
            // the plate shows.
            if (pts.Count == 0) return 0;
            var toRest = cover.ToRestFrame(part);
            if (toRest == null) return 0;
            var rest = new Vector3[pts.Count];
            for (int i = 0; i < rest.Length; i++) rest[i] = toRest(pts[i]);
            return ModestyCover.CoveredFraction(cover.Layout[part], rest);
        }
        var sources = new List<string>();
        if (!ClothAwayFromBody())   // 分かれているときは、もう渡していない分だけ見てしまうので、見ない（記録も）
        {
            foreach (var g in _liveGarments) if (MeshCounts(g.Mesh)) { foreach (var v in g.Buffer) pts.Add(new Vector3(v.X, v.Y, v.Z)); sources.Add(g.Id); }
            foreach (var g in _bakedGarments) if (MeshCounts(g.Mesh)) { foreach (var v in g.Buffer) pts.Add(new Vector3(v.X, v.Y, v.Z)); sources.Add(g.Id.Length > 0 ? g.Id : "焼いた布"); }
            if (MeshCounts(_garmentMesh)) { foreach (var v in _garmentBuffer) pts.Add(new Vector3(v.X, v.Y, v.Z)); sources.Add("服（頂点を書く）"); }
            else if (_garmentMesh == 0 && ModelDrawn(GarmentModel, true) && GarmentPose is { } gp0) { foreach (var v in gp0.Evaluate()) pts.Add(new Vector3(-v.X, v.Y, v.Z)); sources.Add("服（骨で動かす）"); }
            // Scratch is read as x, y, z triples; a trailing incomplete triple is ignored.
            foreach (var s in _shells) if (s.Opaque && ModelDrawn(s.Model)) { for (int i = 0; i + 2 < s.Scratch.Length; i += 3) pts.Add(new Vector3(s.Scratch[i], s.Scratch[i + 1], s.Scratch[i + 2])); sources.Add("殻 " + s.ItemId); }
        }
        var fc = Frac(ModestyCover.Part.Chest); var fg = Frac(ModestyCover.Part.Groin);
        // A fraction of 0.94 leaves the part uncovered, and the note marks it with →板.
        _coverChest = fc >= 0.95; _coverGroin = fg >= 0.95;
        var ci = CultureInfo.InvariantCulture;
        CoverNote = string.Create(ci, $"服 {(sources.Count == 0 ? "なし" : string.Join("+", sources))}（点 {pts.Count}）・胸 {fc:0.00}{(_coverChest ? "" : "→板")}・股間 {fg:0.00}{(_coverGroin ? "" : "→板")}");
        _log($"[Modesty] {_name}：{CoverNote}");
    }
}
