/*
 * Lays out pattern pieces row by row on a shared sheet by shifting each piece's UVs and reindexing
 * its triangles. Its front guide rolls, outlines, lapel triangles and buttons get the same shift,
 * and each lapel triangle is checked against the placed piece. Smaller helper classes carry the
 * inputs and diagnostics for building the draped garment. They also solve panel UVs on the thread
 * pool, look up sleeve UVs by physics vertex index, and project 3D points back to pattern UV. Much
 * of the state lives on the outer page, so results such as `_pieceLayout` and `_lastBuiltPanels`
 * are shared through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Ui;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    // 型紙シート上に1行ぶんのピースを中央寄せで並べ、UV・三角形・ガイド線・ボタン位置を集める。
    private sealed partial class RowLayout
    {
        /// <summary>
        /// Places the pieces of one row at height baseV, left to right, so each row must be
        /// appended separately with its own baseV.
        /// </summary>
        internal void AppendRow(IReadOnlyList<PatternPiece> row, double baseV)
        {
            // Starts half of the spare width in from the left, which centres the row; e.g.
            // totalWidth 2.0 and rowWidth(row) 1.2 gives offsetU 0.4.
            double offsetU = (totalWidth - rowWidth(row)) / 2d;
            foreach (PatternPiece piece in row)
            {
                // A piece with no U values is skipped entirely: no layout entry, no triangles, and
                // offsetU does not advance.
                if (piece.U.Length == 0)
                {
                    continue;
                }

                var bounds = pieceBounds(piece);
                // Points already appended belong to earlier pieces, so this piece's local triangle
                // indices must be raised by this count.
                int baseIndex = u.Count;

                (double, double) Place((double, double) pt) =>
                    (pt.Item1 - bounds.Item1 + offsetU, pt.Item2 - bounds.Item2 + baseV);

                // Every point is moved by (offsetU - bounds.Item1, baseV - bounds.Item2), the same
                // shift that Place applies to the guide geometry.
                u.AddRange(piece.U.Select(value => value - bounds.Item1 + offsetU));
                v.AddRange(piece.V.Select(value => value - bounds.Item2 + baseV));
                // Stores the shift per piece id so later code can move that piece's own
                // coordinates onto the sheet; a duplicate id overwrites the earlier entry.
                page._pieceLayout[piece.Id] = (offsetU - bounds.Item1, baseV - bounds.Item2);
                // Each triangle is copied with its indices shifted by baseIndex so it points into
                // the combined point list.
                triangles.AddRange(piece.Triangles.Select(triangle => triangle.Select(index => index + baseIndex).ToArray()));

                if (piece.UvAnchors != null)
                {
                    foreach ((double, double) anchor in piece.UvAnchors.Values)
                    {
                        markers.Add(Place(anchor));
                    }
                }

                if (page._frontGuideRoll.TryGetValue(piece.Id, out var rolls))
                {
                    foreach ((double, double)[] roll in rolls)
                    {
                        rollOnPattern.Add(roll.Select(Place).ToArray());
                    }
                }

                if (page._frontGuideOutline.TryGetValue(piece.Id, out var outlines))
                {
                    foreach ((double, double)[] outline in outlines)
                    {
                        outlineOnPattern.Add(outline.Select(Place).ToArray());
                    }
                }

                if (page._frontGuideLapel.TryGetValue(piece.Id, out var lapels))
                {
                    foreach ((double, double)[] lapel in lapels)
                    {
                        (double, double)[] lapelTri = lapel.Select(Place).ToArray();
                        // The placed piece is rebuilt for each lapel so the check sees outline and
                        // lapel triangle in the same sheet coordinates.
                        lapelTriOnPattern.Add(lapelTri);
                        (double, double)[] placedPiece = piece.U
                            .Select((uu, i) => (uu - bounds.Item1 + offsetU, piece.V[i] - bounds.Item2 + baseV))
                            .ToArray();
                        // Only "front_left" maps to FrontLeft; any other id with lapel guides is
                        // measured as FrontRight, and a missing UV-per-metre value is passed as 0.
                        string check = LapelGuideCheck.Measure(
                            piece.Id == "front_left" ? PanelId.FrontLeft : PanelId.FrontRight,
                            piece.Triangles,
                            placedPiece.Select(q => q.Item1).ToArray(),
                            placedPiece.Select(q => q.Item2).ToArray(),
                            lapelTri,
                            page._frontGuideUvPerM.GetValueOrDefault(piece.Id, 0d),
                            out _);
                        drawnLapelChecks.Add(check);
                    }
                }

                if (page._frontGuideButtons.TryGetValue(piece.Id, out var buttons))
                {
                    foreach ((double, double) button in buttons)
                    {
                        buttonsOnPattern.Add(Place(button));
                    }
                }

                // Advances past this piece using bounds.Item3 plus a fixed 0.04 gap before the
                // next piece.
                offsetU += bounds.Item3 + 0.04;
            }
        }
    }

    // 前身頃の元UVをシート上の位置へ移す。
    private sealed class FrontUvOffset
    {
        public (double, double, double, double) FrontBounds;
        public double FrontOffsetU;
        public RowLayout Layout;

        /// <summary>
        /// Same shift AppendRow uses, so Layout and FrontOffsetU must be set before mapping.
        /// </summary>
        internal double MapU(double sourceU) => sourceU - FrontBounds.Item1 + FrontOffsetU;

        internal double MapV(double sourceV) => sourceV - FrontBounds.Item2 + Layout.topBaseV;
    }

    // ドレープ構築時の診断値と、マーカー近傍の体表頂点の調査。
    private sealed class DrapeDiagnostics
    {
        public ClothingDesignPage Page;
        public double NeckEdgeXDiag;
        public double NeckEdgeZDiag;
        public double PStartYDiag;
        public CollarSpec CollarSpec;
        public List<RbfxVector3> BodyVerts;
        public WeldedGarment Garment;

        /// <summary>
        /// Returns null when the torso, its BaseEmpties, or either named entry is missing.
        /// </summary>
        internal Vec3? SleeveAxis(string shoulderName, string elbowName)
        {
            Dictionary<string, double[]>? empties = Page._runtimeCanonicalTorso?.BaseEmpties;
            if (empties == null
                || !empties.TryGetValue(shoulderName, out double[]? shoulder)
                || !empties.TryGetValue(elbowName, out double[]? elbow))
            {
                return null;
            }

            // Takes elbow minus shoulder with Y negated; e.g. shoulder (0,10,0) and elbow (0,4,2)
            // give (0,6,2).
            return new Vec3(elbow[0] - shoulder[0], -(elbow[1] - shoulder[1]), elbow[2] - shoulder[2]);
        }

        internal string DescribeMarkerDepth(string labelJp, RbfxVector3 marker)
        {
            // The window is a ±3 square in X and Y, not a sphere; Z plays no part in selection.
            const float radius = 3f;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            int count = 0;
            foreach (RbfxVector3 vert in BodyVerts)
            {
                if (Math.Abs(vert.X - marker.X) <= radius && Math.Abs(vert.Y - marker.Y) <= radius)
                {
                    if (vert.Z < minZ)
                    {
                        minZ = vert.Z;
                    }
                    if (vert.Z > maxZ)
                    {
                        maxZ = vert.Z;
                    }
                    count++;
                }
            }

            // Without matches minZ and maxZ still hold their sentinel values, so a separate
            // message is returned instead.
            if (count == 0)
            {
                return $"{labelJp}: 近傍±{radius}cmに実頂点なし";
            }

            // Positive when the marker's Z is below the smallest nearby vertex Z; e.g. minZ 5.00
            // and marker Z 3.50 give 1.50.
            float protrusion = minZ - marker.Z;
            return $"{labelJp}: 近傍頂点{count}個 実体Z範囲=[{minZ:F2},{maxZ:F2}] 球Z={marker.Z:F2} → 実体最前面より前に出ている量={protrusion:F2}cm";
        }
    }

    // ドレープ用の衣装を組み立てるための入力一式。
    private sealed class DrapeBuildContext
    {
        public BasicTorsoFile Torso;
        public (Vec3[], int[][], int[], PanelId[], string) Inner;
        public BuiltPanels Stage1Built;
        public PatternParams? Pp;
        public ResolvedParameters Parameters;
        public Vec3? PositiveXSleeveAxis;
        public Vec3? NegativeXSleeveAxis;
        public DrapeDiagnostics Diagnostics;

        /// <summary>
        /// Throws if the torso has no "waist" landmark.
        /// </summary>
        internal double DistanceFromWaist(CrossSection cs) => Math.Abs(cs.T - Torso.Landmarks["waist"].T);

        /// <summary>
        /// Indices below the inner vertex count address Inner.Item1; higher ones do not.
        /// </summary>
        internal bool IsInnerIndex(int i) => i < Inner.Item1.Length;

        internal Vec3 InnerVertex(int i) => Inner.Item1[i];

        /// <summary>
        /// Squared distance in the XZ plane only, ignoring Y.
        /// </summary>
        internal double NeckEdgeDistanceSq(Vec3 v) =>
            (v.X - Stage1Built.NeckEdgeX) * (v.X - Stage1Built.NeckEdgeX)
            + (v.Z - Stage1Built.NeckEdgeZ) * (v.Z - Stage1Built.NeckEdgeZ);

        internal WeldedGarment BuildGarment()
        {
            ClothingDesignPage page = Diagnostics.Page;
            // Without pattern parameters the garment is built with no sleeve axes and no collar
            // spec, and no diagnostics are updated.
            if (Pp is null)
            {
                // Falls back to "tshirt" when there is no recipe.
                return page._recipeRunner.BuildForDrape(page._viewModel.Recipe?.Id ?? "tshirt", Torso, Parameters, null, null, null);
            }

            BuiltPanels built = PanelMeshBuilder.Build(Torso, Pp);
            // Kept on the page so other code can reuse the panels built here.
            page._lastBuiltPanels = built;
            Diagnostics.NeckEdgeXDiag = built.NeckEdgeX;
            Diagnostics.NeckEdgeZDiag = built.NeckEdgeZ;
            // Records the Y of the front vertex nearest the neck edge in XZ; First throws if
            // FrontVertices is empty.
            Diagnostics.PStartYDiag = built.FrontVertices
                .OrderBy(v => (v.X - built.NeckEdgeX) * (v.X - built.NeckEdgeX) + (v.Z - built.NeckEdgeZ) * (v.Z - built.NeckEdgeZ))
                .First().Y;
            return page._recipeRunner.BuildForDrape(page._viewModel.Recipe?.Id ?? "tshirt", Torso, Parameters,
                PositiveXSleeveAxis, NegativeXSleeveAxis, Diagnostics.CollarSpec);
        }
    }

    // パネルごとの UV をバックグラウンドで解く。
    private sealed class PanelUvSolveContext
    {
        public PatternParams CurrentPatternParams;
        public DrapeDiagnostics Diagnostics;

        /// <summary>
        /// Runs on the thread pool and reads Diagnostics.Garment when the task executes, so Garment
        /// must already be set.
        /// </summary>
        internal Task<CachedPanelUv> SolveAsync(GarmentPanelGeometry panel) =>
            Task.Run(() => new CachedPanelUv(
                panel.Id,
                panel.LocalToPhysics,
                panel.Triangles,
                PanelUvSource.Solve(
                    Diagnostics.Garment,
                    panel.Id,
                    panel.Vertices,
                    panel.Triangles,
                    panel.LocalToPhysics,
                    FrontOpeningCutter.PinPlaneX(panel.Id, CurrentPatternParams.FrontOpeningWidthM, CurrentPatternParams.FrontOpeningLapM),
                    out _)));
    }

    // 袖の物理頂点番号から UV を引く。
    private sealed class SleeveUvLookup
    {
        public Dictionary<int, (double, double)> SleeveUvs;
        public SleeveCapCurve CapCurve;

        /// <summary>
        /// Throws KeyNotFoundException when the index has no sleeve UV.
        /// </summary>
        internal double U(int physicsIndex) => SleeveUvs[physicsIndex].Item1;

        internal double V(int physicsIndex) => SleeveUvs[physicsIndex].Item2;
    }

    // 袖山パラメータと袖山曲線への写像。
    private sealed class SleeveCapLookup
    {
        public Dictionary<int, (double, double)> CapParams;
        public SleeveUvLookup Sleeve;

        internal double CapU(int i) => CapParams[i].Item1;

        internal double CapV(int i) => CapParams[i].Item2;

        /// <summary>
        /// Passes the stored cap parameters through the cap curve of the linked sleeve lookup.
        /// </summary>
        internal (double, double) MapToCap(int i) => Sleeve.CapCurve.Map(CapParams[i].Item1, CapParams[i].Item2);
    }

    // 3D 頂点・三角形から型紙 UV への逆引き。
    private sealed class PanelUvProjector
    {
        /// <summary>
        /// Pu and Pv are indexed by the same vertex numbers as Verts3 and the entries of Tris3d.
        /// </summary>
        public double[] Pu;
        public double[] Pv;
        public int[][] Tris3d;
        public Vec3[] Verts3;

        internal (double, double) UvAt(int i) => (Pu[i], Pv[i]);

        /// <summary>
        /// Returns the UV, interpolated with the triangle's weights, at the nearest approximate
        /// foot point over all triangles; with no usable triangle the result is (0,0).
        /// </summary>
        internal (double, double) ProjectToUv(Vec3 q)
        {
            double bestDist = double.MaxValue;
            double bestU = 0d;
            double bestV = 0d;
            foreach (int[] tri in Tris3d)
            {
                Vec3 p0 = Verts3[tri[0]];
                Vec3 p1 = Verts3[tri[1]];
                Vec3 p2 = Verts3[tri[2]];
                Vec3 e1 = p1 - p0;
                Vec3 e2 = p2 - p0;
                Vec3 d = q - p0;
                double e1e1 = e1.X * e1.X + e1.Y * e1.Y + e1.Z * e1.Z;
                double e1e2 = e1.X * e2.X + e1.Y * e2.Y + e1.Z * e2.Z;
                double e2e2 = e2.X * e2.X + e2.Y * e2.Y + e2.Z * e2.Z;
                double de1 = d.X * e1.X + d.Y * e1.Y + d.Z * e1.Z;
                double de2 = d.X * e2.X + d.Y * e2.Y + d.Z * e2.Z;
                // This is the Gram determinant of the two edges; near zero means a degenerate
                // triangle, which is skipped.
                double det = e1e1 * e2e2 - e1e2 * e1e2;
                if (Math.Abs(det) < 1e-18)
                {
                    continue;
                }

                // Solves for the in-plane coordinates of q and clamps each one to [0,1].
                double s = Math.Clamp((e2e2 * de1 - e1e2 * de2) / det, 0d, 1d);
                double t = Math.Clamp((e1e1 * de2 - e1e2 * de1) / det, 0d, 1d);
                // If the point lies past the far edge, both weights are scaled onto it; e.g. s 0.8
                // and t 0.6 become about 0.571 and 0.429, giving w 0.
                if (s + t > 1d)
                {
                    double sum = s + t;
                    s /= sum;
                    t /= sum;
                }

                double w = 1d - s - t;
                Vec3 closest = new Vec3(p0.X + e1.X * s + e2.X * t, p0.Y + e1.Y * s + e2.Y * t, p0.Z + e1.Z * s + e2.Z * t);
                double dist = (closest - q).Length();
                // Ties keep the earlier triangle.
                if (dist >= bestDist)
                {
                    continue;
                }

                bestDist = dist;
                bestU = Pu[tri[0]] * w + Pu[tri[1]] * s + Pu[tri[2]] * t;
                bestV = Pv[tri[0]] * w + Pv[tri[1]] * s + Pv[tri[2]] * t;
            }

            return (bestU, bestV);
        }

        /// <summary>
        /// Nearest vertex by XZ distance only, so Y is ignored; ties keep the lower index, and an
        /// empty Verts3 yields (0,0).
        /// </summary>
        internal (double, double) NearestUvXZ(double x, double z)
        {
            int nearest = -1;
            double nearestDistSq = double.MaxValue;
            for (int i = 0; i < Verts3.Length; i++)
            {
                double distSq = (Verts3[i].X - x) * (Verts3[i].X - x) + (Verts3[i].Z - z) * (Verts3[i].Z - z);
                if (distSq < nearestDistSq)
                {
                    nearestDistSq = distSq;
                    nearest = i;
                }
            }

            return nearest >= 0 ? (Pu[nearest], Pv[nearest]) : (0d, 0d);
        }
    }
}
