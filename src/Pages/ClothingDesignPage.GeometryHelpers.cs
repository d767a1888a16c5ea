/*
 * Provides helpers for the clothing design page: button lookup by automation id, export image
 * paths, pattern piece measurement, tuple vector maths, and slicing a mesh or polygon along the X
 * = 0 midline. PieceBounds feeds RowWidth, which adds 0.04 between neighbouring pieces. Three
 * pieces 0.3 wide give 0.9 + 2 × 0.04 = 0.98, and an empty row gives 0. ToEngineVector turns
 * pattern metres with Z up into engine centimetres with Y up, so (1, 2, 3) becomes (100, 300,
 * -200).
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Services;
using Microsoft.Maui.Controls;
using RbfxMauiHost.Native;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, NorroRia.Ui.IChromePage {
    // ---- automation-id lookups ----
    Button? FindAutomationButton(string aid) => _tabScroll.Content?.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.AutomationId == aid);
    /// <summary>
    /// Searches only the visual tree under _tabScroll's content and returns the first matching
    /// button, or null when that content is unset or nothing matches.
    /// </summary>
    Button? FindTabButton(string aid) => _tabScroll.Content?.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.AutomationId == aid);

    /// <summary>
    /// For the name "front" this gives front_export.png inside _shots.
    /// </summary>
    internal static string ExportImagePath(string n) => Path.Combine(_shots, n + "_export.png");
    /// <summary>
    /// Adding 0.5 before truncating rounds to the nearest step, so 0.5 gives 128; the clamp sends
    /// inputs above 1 to 255 and negatives to 0.
    /// </summary>
    internal static byte ChannelToByte(float v) => (byte)Math.Clamp((int)(v * 255f + 0.5f), 0, 255);

    /// Bounding box of a pattern piece in UV space: (min U, min V, width, height).
    internal static (double U, double V, double W, double H) PieceBounds(PatternPiece piece) {
        // An empty U or V makes Min and Max throw, so a piece needs at least one point.
        double uMin = piece.U.Min();
        double uMax = piece.U.Max();
        double vMin = piece.V.Min();
        double vMax = piece.V.Max();
        return (uMin, vMin, uMax - uMin, vMax - vMin);
    }

    /// Total width of a row of pieces, including the gaps between them.
    internal static double RowWidth(IReadOnlyList<PatternPiece> row) =>
        row.Sum(piece => PieceBounds(piece).W) + Math.Max(0, row.Count - 1) * 0.04;

    internal static void LogGarmentSave(string m) => Console.WriteLine("[GarmentSave] " + m);

    /// <summary>
    /// These helpers treat tuples as vectors component by component, and Distance builds on Sub and
    /// Dot.
    /// </summary>
    internal static (double, double, double) Sub((double, double, double) u, (double, double, double) v) =>
        (u.Item1 - v.Item1, u.Item2 - v.Item2, u.Item3 - v.Item3);
    internal static (double, double, double) Add((double, double, double) u, (double, double, double) v) =>
        (u.Item1 + v.Item1, u.Item2 + v.Item2, u.Item3 + v.Item3);
    internal static (double, double, double) Scale((double, double, double) u, double s) =>
        (u.Item1 * s, u.Item2 * s, u.Item3 * s);
    internal static double Dot((double, double, double) u, (double, double, double) v) =>
        u.Item1 * v.Item1 + u.Item2 * v.Item2 + u.Item3 * v.Item3;
    internal static double Distance((double, double, double) u, (double, double, double) v) {
        var d = Sub(u, v);
        // This is the Euclidean length of u − v, so (0,0,0) to (3,4,0) gives 5.
        return Math.Sqrt(Dot(d, d));
    }

    /// Slices the mesh at height y and returns the min / max Z where the slice crosses X = 0.
    internal static (double?, double?) MidlineDepthAtHeight(IReadOnlyList<RbfxVector3> vertices, IReadOnlyList<uint> indices, double y) {
        var depths = new List<double>();
        // Indices are read as triangles; one or two trailing indices that don't complete a
        // triangle are ignored.
        for (int i = 0; i + 2 < indices.Count; i += 3) {
            var p0 = vertices[(int)indices[i]];
            var p1 = vertices[(int)indices[i + 1]];
            var p2 = vertices[(int)indices[i + 2]];
            var crossings = new List<RbfxVector3>(2);

            void AddCrossing(RbfxVector3 p, RbfxVector3 q) {
                double dp = p.Y - y;
                double dq = q.Y - y;
                // An endpoint exactly at y counts as below, so an edge crosses only when one end
                // is strictly above. For p.Y = 0, q.Y = 2 and y = 1, t = −1 / (−1 − 1) = 0.5, the
                // edge midpoint.
                if (dp > 0d == dq > 0d) return;
                double t = dp / (dp - dq);
                crossings.Add(new RbfxVector3 { X = (float)(p.X + t * (q.X - p.X)), Y = (float)y, Z = (float)(p.Z + t * (q.Z - p.Z)) });
            }

            AddCrossing(p0, p1);
            AddCrossing(p1, p2);
            AddCrossing(p2, p0);
            // Triangles lying wholly above or wholly below y give no crossings and are skipped.
            if (crossings.Count != 2) continue;
            var a = crossings[0];
            var b = crossings[1];
            // The segment must straddle X = 0, and the width check guards the division. Z is then
            // interpolated at the X = 0 point.
            if (a.X > 0f != b.X > 0f && !(Math.Abs(b.X - a.X) < 1e-09)) {
                double t = -a.X / (b.X - a.X);
                depths.Add(a.Z + t * (b.Z - a.Z));
            }
        }
        // When no triangle's slice crosses the midline, both depths are null.
        if (depths.Count <= 0) return (null, null);
        return (depths.Min(), depths.Max());
    }

    /// <summary>
    /// A null axis passes through unchanged.
    /// </summary>
    internal static Vec3? MirrorAxisX(Vec3? axis) =>
        axis is { } a ? new Vec3(-a.X, a.Y, a.Z) : null;

    /// Vertical span (min / max Y) where the closed polygon crosses X = 0; NaN when it does not.
    internal static (double, double) SpanAtZeroX((double, double)[] poly) {
        var ys = new List<double>();
        for (int i = 0; i < poly.Length; i++) {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Length];
            // The tests are inclusive, so a vertex exactly on X = 0 is found by both adjacent
            // edges; that doesn't change the min or max.
            if ((a.Item1 <= 0d && b.Item1 >= 0d) || (a.Item1 >= 0d && b.Item1 <= 0d)) {
                // Edges lying along X = 0 are skipped.
                if (Math.Abs(b.Item1 - a.Item1) < 1e-12) continue;
                double t = (0d - a.Item1) / (b.Item1 - a.Item1);
                ys.Add(a.Item2 + t * (b.Item2 - a.Item2));
            }
        }
        // An empty polygon, or one that doesn't straddle X = 0, gives NaN for both values.
        if (ys.Count < 2) return (double.NaN, double.NaN);
        return (ys.Min(), ys.Max());
    }

    /// Pattern space (metres, Z up) to engine space (centimetres, Y up).
    internal static RbfxVector3 ToEngineVector(Vec3 v) =>
        new RbfxVector3 { X = (float)v.X * 100f, Y = (float)v.Z * 100f, Z = -(float)v.Y * 100f };

    void AddHeldLayerNode(ulong node, ulong mesh, ulong comp = 0UL, string mat = "") {
        // A zero node handle is never recorded.
        if (node != 0ul) _heldLayerNodes.Add((node, mesh, comp, mat));
    }

    /// <summary>
    /// Ids are matched exactly and case-sensitively; any other id gets −0.06.
    /// </summary>
    internal static float PieceDepthOffset(string pieceId) => pieceId switch {
        "collar_stand" or "collar_fall" or "collar_fall_right" => -0.12f,
        "placket" => -0.08f,
        _ => -0.06f,
    };

    /// <summary>
    /// For a = (0,0), b = (1,0), c = (0,1) this gives 1. The result is zero when the points are
    /// collinear, and its sign flips with the turn direction.
    /// </summary>
    internal static float Cross2(float ax, float ay, float bx, float by, float cx, float cy) =>
        (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);

    private sealed record FabricDone(string Key, string MatPath, string TexPath, int W, int H, Rgba32[] Px);

    public sealed partial record ActorTarget(string Name, string BodyId, IReadOnlyList<string> Garments);
}
